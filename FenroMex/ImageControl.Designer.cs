namespace FenroMex
{
  partial class ImageControl
  {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Panel panMain;
    private System.Windows.Forms.ToolStripContainer toolStripContainer;
    private System.Windows.Forms.ToolStrip toolBar;
    private System.Windows.Forms.ToolStripButton tbPan;
    private System.Windows.Forms.ToolStripButton tbSelect;
    private System.Windows.Forms.ToolStripSeparator tbSep1;
    private System.Windows.Forms.ToolStripButton tbRotateCCW;
    private System.Windows.Forms.ToolStripButton tbRotateCW;
    private System.Windows.Forms.ToolStripButton tbRotate180;
    private System.Windows.Forms.ToolStripSeparator tbSep2;
    private System.Windows.Forms.ToolStripButton tbMagnifier;
    private System.Windows.Forms.ToolStripSeparator tbSep3;
    private System.Windows.Forms.ToolStripButton tbZoomIn;
    private System.Windows.Forms.ToolStripButton tbZoomOut;
    private System.Windows.Forms.ToolStripButton tbZoomSelection;
    private System.Windows.Forms.ToolStripButton tbZoomWidth;
    private System.Windows.Forms.ToolStripButton tbZoomAll;
    private System.Windows.Forms.ToolStripButton tbZoom11;
    private System.Windows.Forms.ToolStripSeparator tbSep4;
    private System.Windows.Forms.ToolStripComboBox tbZoom;
    private System.Windows.Forms.ToolStripSeparator tbSep5;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (_MagnifierList != null)
        {
          for (int i = _MagnifierList.Count - 1; i >= 0; i--)
          {
            _MagnifierList[i].Close();
          }
        }
        if (Viewer != null)
        {
          if (Viewer.FloaterImage != null)
          {
            Viewer.FloaterImage.Dispose();
            Viewer.FloaterImage = null;
          }
          if (Viewer.Image != null)
          {
            Viewer.Image.Dispose();
            Viewer.Image = null;
          }
        }
        if (disposing && (components != null))
        {
          components.Dispose();
        }
      }
      catch
      {
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ImageControl));
      this.panMain = new System.Windows.Forms.Panel();
      this.toolStripContainer = new System.Windows.Forms.ToolStripContainer();
      this.toolBar = new System.Windows.Forms.ToolStrip();
      this.tbPan = new System.Windows.Forms.ToolStripButton();
      this.tbSelect = new System.Windows.Forms.ToolStripButton();
      this.tbSep1 = new System.Windows.Forms.ToolStripSeparator();
      this.tbRotateCCW = new System.Windows.Forms.ToolStripButton();
      this.tbRotateCW = new System.Windows.Forms.ToolStripButton();
      this.tbRotate180 = new System.Windows.Forms.ToolStripButton();
      this.tbSep2 = new System.Windows.Forms.ToolStripSeparator();
      this.tbMagnifier = new System.Windows.Forms.ToolStripButton();
      this.tbSep3 = new System.Windows.Forms.ToolStripSeparator();
      this.tbZoomIn = new System.Windows.Forms.ToolStripButton();
      this.tbZoomOut = new System.Windows.Forms.ToolStripButton();
      this.tbZoomSelection = new System.Windows.Forms.ToolStripButton();
      this.tbZoomWidth = new System.Windows.Forms.ToolStripButton();
      this.tbZoomAll = new System.Windows.Forms.ToolStripButton();
      this.tbZoom11 = new System.Windows.Forms.ToolStripButton();
      this.tbSep4 = new System.Windows.Forms.ToolStripSeparator();
      this.tbZoom = new System.Windows.Forms.ToolStripComboBox();
      this.tbSep5 = new System.Windows.Forms.ToolStripSeparator();
      this.toolStripContainer.ContentPanel.SuspendLayout();
      this.toolStripContainer.TopToolStripPanel.SuspendLayout();
      this.toolStripContainer.SuspendLayout();
      this.toolBar.SuspendLayout();
      this.SuspendLayout();
      // 
      // panMain
      // 
      this.panMain.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panMain.Location = new System.Drawing.Point(0, 0);
      this.panMain.Name = "panMain";
      this.panMain.Size = new System.Drawing.Size(715, 349);
      this.panMain.TabIndex = 0;
      // 
      // toolStripContainer
      // 
      // 
      // toolStripContainer.ContentPanel
      // 
      this.toolStripContainer.ContentPanel.Controls.Add(this.panMain);
      this.toolStripContainer.ContentPanel.Size = new System.Drawing.Size(715, 349);
      this.toolStripContainer.Dock = System.Windows.Forms.DockStyle.Fill;
      this.toolStripContainer.Location = new System.Drawing.Point(0, 0);
      this.toolStripContainer.Name = "toolStripContainer";
      this.toolStripContainer.Size = new System.Drawing.Size(715, 374);
      this.toolStripContainer.TabIndex = 1;
      this.toolStripContainer.TabStop = false;
      this.toolStripContainer.Text = "toolStripContainer1";
      // 
      // toolStripContainer.TopToolStripPanel
      // 
      this.toolStripContainer.TopToolStripPanel.Controls.Add(this.toolBar);
      // 
      // toolBar
      // 
      this.toolBar.Dock = System.Windows.Forms.DockStyle.None;
      this.toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbPan,
            this.tbSelect,
            this.tbSep1,
            this.tbRotateCCW,
            this.tbRotateCW,
            this.tbRotate180,
            this.tbSep2,
            this.tbMagnifier,
            this.tbSep3,
            this.tbZoomIn,
            this.tbZoomOut,
            this.tbZoomSelection,
            this.tbZoomWidth,
            this.tbZoomAll,
            this.tbZoom11,
            this.tbSep4,
            this.tbZoom,
            this.tbSep5});
      this.toolBar.Location = new System.Drawing.Point(3, 0);
      this.toolBar.Name = "toolBar";
      this.toolBar.Size = new System.Drawing.Size(395, 25);
      this.toolBar.TabIndex = 0;
      this.toolBar.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolBar_ItemClicked);
      // 
      // tbPan
      // 
      this.tbPan.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbPan.Image = ((System.Drawing.Image)(resources.GetObject("tbPan.Image")));
      this.tbPan.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbPan.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbPan.Name = "tbPan";
      this.tbPan.Size = new System.Drawing.Size(23, 22);
      // 
      // tbSelect
      // 
      this.tbSelect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbSelect.Image = ((System.Drawing.Image)(resources.GetObject("tbSelect.Image")));
      this.tbSelect.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbSelect.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbSelect.Name = "tbSelect";
      this.tbSelect.Size = new System.Drawing.Size(23, 22);
      // 
      // tbSep1
      // 
      this.tbSep1.Name = "tbSep1";
      this.tbSep1.Size = new System.Drawing.Size(6, 25);
      // 
      // tbRotateCCW
      // 
      this.tbRotateCCW.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbRotateCCW.Image = ((System.Drawing.Image)(resources.GetObject("tbRotateCCW.Image")));
      this.tbRotateCCW.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbRotateCCW.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbRotateCCW.Name = "tbRotateCCW";
      this.tbRotateCCW.Size = new System.Drawing.Size(23, 22);
      // 
      // tbRotateCW
      // 
      this.tbRotateCW.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbRotateCW.Image = ((System.Drawing.Image)(resources.GetObject("tbRotateCW.Image")));
      this.tbRotateCW.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbRotateCW.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbRotateCW.Name = "tbRotateCW";
      this.tbRotateCW.Size = new System.Drawing.Size(23, 22);
      // 
      // tbRotate180
      // 
      this.tbRotate180.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbRotate180.Image = ((System.Drawing.Image)(resources.GetObject("tbRotate180.Image")));
      this.tbRotate180.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbRotate180.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbRotate180.Name = "tbRotate180";
      this.tbRotate180.Size = new System.Drawing.Size(23, 22);
      // 
      // tbSep2
      // 
      this.tbSep2.Name = "tbSep2";
      this.tbSep2.Size = new System.Drawing.Size(6, 25);
      // 
      // tbMagnifier
      // 
      this.tbMagnifier.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbMagnifier.Image = ((System.Drawing.Image)(resources.GetObject("tbMagnifier.Image")));
      this.tbMagnifier.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbMagnifier.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbMagnifier.Name = "tbMagnifier";
      this.tbMagnifier.Size = new System.Drawing.Size(23, 22);
      // 
      // tbSep3
      // 
      this.tbSep3.Name = "tbSep3";
      this.tbSep3.Size = new System.Drawing.Size(6, 25);
      // 
      // tbZoomIn
      // 
      this.tbZoomIn.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbZoomIn.Image = ((System.Drawing.Image)(resources.GetObject("tbZoomIn.Image")));
      this.tbZoomIn.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbZoomIn.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbZoomIn.Name = "tbZoomIn";
      this.tbZoomIn.Size = new System.Drawing.Size(23, 22);
      // 
      // tbZoomOut
      // 
      this.tbZoomOut.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbZoomOut.Image = ((System.Drawing.Image)(resources.GetObject("tbZoomOut.Image")));
      this.tbZoomOut.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbZoomOut.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbZoomOut.Name = "tbZoomOut";
      this.tbZoomOut.Size = new System.Drawing.Size(23, 22);
      // 
      // tbZoomSelection
      // 
      this.tbZoomSelection.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbZoomSelection.Image = ((System.Drawing.Image)(resources.GetObject("tbZoomSelection.Image")));
      this.tbZoomSelection.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbZoomSelection.Name = "tbZoomSelection";
      this.tbZoomSelection.Size = new System.Drawing.Size(23, 22);
      // 
      // tbZoomWidth
      // 
      this.tbZoomWidth.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbZoomWidth.Image = ((System.Drawing.Image)(resources.GetObject("tbZoomWidth.Image")));
      this.tbZoomWidth.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbZoomWidth.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbZoomWidth.Name = "tbZoomWidth";
      this.tbZoomWidth.Size = new System.Drawing.Size(23, 22);
      // 
      // tbZoomAll
      // 
      this.tbZoomAll.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbZoomAll.Image = ((System.Drawing.Image)(resources.GetObject("tbZoomAll.Image")));
      this.tbZoomAll.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbZoomAll.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbZoomAll.Name = "tbZoomAll";
      this.tbZoomAll.Size = new System.Drawing.Size(23, 22);
      // 
      // tbZoom11
      // 
      this.tbZoom11.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.tbZoom11.Image = ((System.Drawing.Image)(resources.GetObject("tbZoom11.Image")));
      this.tbZoom11.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
      this.tbZoom11.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.tbZoom11.Name = "tbZoom11";
      this.tbZoom11.Size = new System.Drawing.Size(23, 22);
      // 
      // tbSep4
      // 
      this.tbSep4.Name = "tbSep4";
      this.tbSep4.Size = new System.Drawing.Size(6, 25);
      // 
      // tbZoom
      // 
      this.tbZoom.Items.AddRange(new object[] {
            "25 %",
            "50 %",
            "75 %",
            "100 %",
            "200 %",
            "400 %"});
      this.tbZoom.Name = "tbZoom";
      this.tbZoom.Size = new System.Drawing.Size(75, 25);
      this.tbZoom.SelectedIndexChanged += new System.EventHandler(this.cbZoomPercent_SelectedIndexChanged);
      this.tbZoom.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbZoom_KeyDown);
      // 
      // tbSep5
      // 
      this.tbSep5.Name = "tbSep5";
      this.tbSep5.Size = new System.Drawing.Size(6, 25);
      // 
      // ImageControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.toolStripContainer);
      this.Name = "ImageControl";
      this.Size = new System.Drawing.Size(715, 374);
      this.toolStripContainer.ContentPanel.ResumeLayout(false);
      this.toolStripContainer.TopToolStripPanel.ResumeLayout(false);
      this.toolStripContainer.TopToolStripPanel.PerformLayout();
      this.toolStripContainer.ResumeLayout(false);
      this.toolStripContainer.PerformLayout();
      this.toolBar.ResumeLayout(false);
      this.toolBar.PerformLayout();
      this.ResumeLayout(false);

    }

    #endregion
  }
}
