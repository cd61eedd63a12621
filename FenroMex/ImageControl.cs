/*
 * Shows one page of a content item in a LEADTOOLS ImageViewer and drives it from a toolbar with
 * pan/select modes, rotation, magnifier windows and zoom. ShowContent loads the page, hooks the
 * image's Changed event and passes the image to every open magnifier. UpdateState then syncs the
 * toolbar's enabled and checked states with the viewer. The Mode setter switches the viewer's
 * interactive mode and merges any floating image back into the page. Save writes the page back to
 * its file and tells the host through OnUpdateContentInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.WinForms;
using Leadtools.ImageProcessing;
using System.IO;
using System.Runtime.InteropServices;

namespace FenroMex
{
  [ComVisible(false)]
  public partial class ImageControl : UserControl, IContentControl
  {
    /// <summary>
    /// In Floater mode the viewer moves a floating image. Leaving that mode through Pan or Select,
    /// or clicking outside the floater, merges it into the page.
    /// </summary>
    public enum ModeEnum { Pan, Select, Floater }

    public event OnStatusDelegate OnStatus; 
    public event OnUpdateContentInfoDelegate OnUpdateContentInfo;
    public event OnUpdateStateDelegate OnUpdateState;
    /// <summary>
    /// True while UpdateState runs. cbZoomPercent_SelectedIndexChanged checks it so that changes
    /// made to the zoom box during a refresh are not taken as a user's zoom choice.
    /// </summary>
    public bool Updating { get; set; }

    /// <summary>
    /// Owns the open magnifier windows. Each one is removed and disposed in magnifier_OnClose, so
    /// Dispose closes them from the end of the list backwards.
    /// </summary>
    private List<ImageControlMagnifier> _MagnifierList = new List<ImageControlMagnifier>();
    /// <summary>
    /// LastMode holds the mode before the latest assignment, so a click outside the floater can
    /// return to it.
    /// </summary>
    private ModeEnum LastMode, mode;
    /// <summary>
    /// Last mouse position in image coordinates, updated on each move. MouseDown tests the floater
    /// against this value, not against the press location.
    /// </summary>
    private Point _MousePoint;
    // The pan cursors, loaded once from the embedded resources.
    private Cursor _HandOpenCursor = new Cursor(typeof(ImageControl).Assembly.GetManifestResourceStream("FenroMex.HandOpenCursor.cur"));
    private Cursor _HandGrabCursor = new Cursor(typeof(ImageControl).Assembly.GetManifestResourceStream("FenroMex.HandGrabCursor.cur"));

    /// <summary>
    /// Created in code by the constructor and placed in panMain, not by the designer.
    /// </summary>
    private ImageViewer Viewer { get; set; }

    public ZoomModeEnum ZoomMode
    {
      get { return Viewer.ZoomMode; }
      set { Viewer.ZoomMode = value; }
    }

    /// <summary>
    /// Any failure is shown in a message box rather than thrown, so the control can exist half
    /// built.
    /// </summary>
    public ImageControl()
    {
      try
      {
        InitializeComponent();

        Viewer = new ImageViewer();
        panMain.Controls.Add(Viewer);
        Viewer.DoubleBuffer = true;
        Viewer.Dock = DockStyle.Fill;
        Viewer.BorderStyle = BorderStyle.None;
        Viewer.SizeMode = Leadtools.RasterPaintSizeMode.Normal;
        // Scroll position is not reset automatically, because ShowContent restores it itself after
        // each load.
        Viewer.AutoResetScrollPosition = false;
        Viewer.AutoDisposeImages = true;
        Viewer.ScaleFactorChanged += new EventHandler(Viewer_ScaleFactorChanged);
        Viewer.ImageChanged += new EventHandler(Viewer_ImageChanged);
        Viewer.Resize += new EventHandler(Viewer_Resize);
        Viewer.MouseUp += new System.Windows.Forms.MouseEventHandler(Viewer_MouseUp);
        Viewer.MouseDown += new System.Windows.Forms.MouseEventHandler(Viewer_MouseDown);
        Viewer.MouseMove += new System.Windows.Forms.MouseEventHandler(Viewer_MouseMove);

        // Zoom starts at 1.0, but FitPage then sizes the page to the viewer.
        Viewer.Zoom = 1.0;
        Viewer.ZoomMode = ZoomModeEnum.FitPage;
        Viewer.CenterMode = CenterModeEnum.None;
        RasterPaintProperties paintProps = RasterPaintProperties.Default;
        paintProps.PaintDisplayMode |= RasterPaintDisplayModeFlags.ScaleToGray;
        Viewer.PaintProperties = paintProps;

        Viewer.BringToFront();
        // Assigned only after Viewer exists, because the setter uses it. This sets the pan cursor
        // and interactive mode.
        Mode = ModeEnum.Pan;

        TabStop = false;
      }
      catch (Exception ex)
      {
        MessageBox.Show("FenroMex.ImageControl.Constructor - " + ex.Message);
      }
    }

    /// <summary>
    /// The setter runs even when the value is unchanged, and LastMode is always overwritten. Pan
    /// clears the region and merges the floater. Select merges the floater but keeps the region.
    /// Only Pan and Select raise OnUpdateState.
    /// </summary>
    private ModeEnum Mode
    {
      get { return mode; }
      set
      {
        LastMode = mode;
        mode = value;
        switch( mode )
        {
          case ModeEnum.Pan:
            if (Viewer.IsImageAvailable) Viewer.Image.MakeRegionEmpty();
            if ((Viewer.IsImageAvailable) && (Viewer.FloaterImage != null))
            {
              // The floater is combined before FloaterImage is cleared; in the reverse order its
              // pixels would be dropped.
              CombineFloater();
              Viewer.FloaterImage = null;
            }
            Viewer.InteractiveMode = RasterViewerInteractiveMode.Pan;
            Viewer.Cursor = _HandOpenCursor;
            if (OnUpdateState != null) OnUpdateState();
            break;

          case ModeEnum.Select:
            if (Viewer.FloaterImage != null)
            {
              CombineFloater();
              Viewer.FloaterImage = null;
            }
            Viewer.InteractiveMode = RasterViewerInteractiveMode.Region;
            Viewer.Cursor = Cursors.Default;
            if (OnUpdateState != null) OnUpdateState();
            break;

          case ModeEnum.Floater:
            if (Viewer.IsImageAvailable) Viewer.Image.MakeRegionEmpty();
            Viewer.InteractiveMode = RasterViewerInteractiveMode.Floater;
            Viewer.Cursor = Cursors.Default;
            break;
        }
      }
    }

    public double Zoom
    {
      get { return Viewer.Zoom; }
      set
      {
        Viewer.Zoom = value;
        // Refreshes the toolbar so the 1:1 button and percent box match the new zoom.
        UpdateState();
      }
    }

    public bool ShowToolbar
    {
      get { return toolBar.Visible; }
      set { toolBar.Visible = value; }
    }

    public void Find()
    {
      // Not Used. 
    }

    public bool FindIsReady()
    {
      // Not Used. 
      return false;
    }

    /// <summary>
    /// Chooses a format when the original is unknown: CCITT Group 4 for 1-bit pages, otherwise
    /// JPEG. The page is written at CurrentContent.PageNo in insert mode. Nothing happens without
    /// an image and a content item, and errors are only logged.
    /// </summary>
    public void Save(string filename)
    {
      try
      {
        if (Viewer.IsImageAvailable && (CurrentContent != null))
        {
          RasterImageFormat rasterFormat = Viewer.Image.OriginalFormat;
          if (rasterFormat == RasterImageFormat.Unknown)
          {
            if (Viewer.Image.BitsPerPixel == 1)
              rasterFormat = RasterImageFormat.CcittGroup4;
            else
              rasterFormat = RasterImageFormat.Jpeg;
          }
          // A TIFF, which holds pages, is kept: the page is inserted among those already there.
          if (File.Exists(filename) && rasterFormat != RasterImageFormat.Tif && rasterFormat != RasterImageFormat.CcittGroup4) File.Delete(filename);
          LEADUtils.Codecs.Save(Viewer.Image, filename, rasterFormat, Viewer.Image.BitsPerPixel, 1, 1, CurrentContent.PageNo, CodecsSavePageMode.Insert);
          if (OnUpdateContentInfo != null) OnUpdateContentInfo(CurrentContent);
        }
      }
      catch (Exception ex)
      {
        Log.Add("ImageControl.Save - " + ex.Message);
      }
    }

    public bool SaveIsReady()
    {
      return Viewer.IsImageAvailable;
    }

    public bool PrintIsReady()
    {
      return Viewer.IsImageAvailable;
    }

    public Point ScrollPosition { get; set; }

    /// <summary>
    /// Returns true when the page loads or when content is null, and false when loading fails. The
    /// tail still runs on failure, so zoom, scroll position and toolbar are reapplied either way.
    /// </summary>
    public bool ShowContent(Content content)
    {
      bool result = false;

      if (Viewer.Image != null)
      {
        // Unhooked before the image is replaced so the old image no longer calls Image_Changed.
        Viewer.Image.Changed -= new EventHandler<RasterImageChangedEventArgs>(Image_Changed);
      }
      CurrentContent = null;
      if (Viewer.FloaterImage != null)
      {
        Viewer.FloaterImage.Dispose();
        Viewer.FloaterImage = null;
      }
      // Kept only when an image is showing and applied again at the end, so switching pages keeps
      // the view in place.
      if (Viewer.Image != null)
        ScrollPosition = Viewer.ScrollPosition;

      if (content == null)
      {
        Clear();
        return true;
      }

      try
      {
        int pageNo = content.PageNo;
        // Page 0 is treated as the first page, so PageNo 0 loads page 1.
        if (pageNo == 0) pageNo = 1;
        try
        {

          string file = string.Empty;

          // Filename wins over TempFilename. If neither is set, the exception lands in the outer
          // catch and CurrentContent stays null.
          if (!string.IsNullOrEmpty(content.Filename))
            file = content.Filename;

          if (string.IsNullOrEmpty(file) && !string.IsNullOrEmpty(content.TempFilename))
            file = content.TempFilename;

          // Loads exactly one page, with pageNo used as both first and last page.
          if (!string.IsNullOrEmpty(file))
            Viewer.Image = LEADUtils.Codecs.Load(file, 0, CodecsLoadByteOrder.BgrOrGray, pageNo, pageNo);
          else
            throw new Exception("No filename specified to load image!");
        }
        catch (Exception)
        {
          throw;
        }

        CurrentContent = content;
        foreach (ImageControlMagnifier magnifier in _MagnifierList) {
          magnifier.SetImage(Viewer.Image);
        }

        // Hooked only after a successful load, so edits to this image refresh the toolbar and
        // notify the host.
        Viewer.Image.Changed += new EventHandler<RasterImageChangedEventArgs>(Image_Changed);
        
        result = true;
      }
      catch
      {
      }
      // Assigning Zoom its own value pushes the current zoom to the viewer again after the image
      // swap.
      Viewer.Zoom = Viewer.Zoom;
      Viewer.ScrollPosition = ScrollPosition;
      UpdateState();
      return result;
    }

    /// <summary>
    /// The Updating flag makes nested calls return at once, and the finally block clears it even on
    /// error. Magnifier and zoom-to-selection also need a region on the image.
    /// </summary>
    public void UpdateState()
    {
      if (Updating) return;
      Updating = true;
      try
      {
        tbPan.Enabled = Viewer.IsImageAvailable;
        tbPan.Checked = Mode == ModeEnum.Pan;
        tbSelect.Enabled = Viewer.IsImageAvailable;
        tbSelect.Checked = Mode == ModeEnum.Select;
        tbRotate180.Enabled = Viewer.IsImageAvailable;
        tbRotateCCW.Enabled = Viewer.IsImageAvailable;
        tbRotateCW.Enabled = Viewer.IsImageAvailable;
        tbMagnifier.Enabled = Viewer.IsImageAvailable && Viewer.Image.HasRegion;
        tbZoomIn.Enabled = Viewer.IsImageAvailable;
        tbZoomOut.Enabled = Viewer.IsImageAvailable;
        // INDNET-136 Determine whether zoom modes checked
        tbZoomWidth.Enabled = Viewer.IsImageAvailable;
        tbZoomWidth.Checked = Viewer.ZoomMode == ZoomModeEnum.FitWidth;
        tbZoomAll.Enabled = Viewer.IsImageAvailable;
        tbZoomAll.Checked = Viewer.ZoomMode == ZoomModeEnum.FitPage;
        tbZoom11.Enabled = Viewer.IsImageAvailable;
        // Checked only in Normal mode with zoom strictly between 0.99 and 1.01; for example, 1.005
        // counts as 1:1.
        tbZoom11.Checked = (Viewer.ZoomMode == ZoomModeEnum.Normal) && (Zoom > .99f) && (Zoom < 1.01f);
        tbZoomSelection.Enabled = Viewer.IsImageAvailable && Viewer.Image.HasRegion;
        tbZoom.Enabled = Viewer.IsImageAvailable;
        // Uses ScaleFactor, so fit modes show their real scale too: 0.5 shows "50 %".
        tbZoom.Text = (100d * Viewer.ScaleFactor).ToString("0") + " %";
      }
      finally
      {
        Updating = false;
      }
    }

    /// <summary>
    /// Disposes the image but leaves CurrentContent as it is.
    /// </summary>
    public void Clear()
    {
      if (Viewer.Image != null)
      {
        Viewer.Image.Dispose();
        Viewer.Image = null;
      }
    }

    public Content CurrentContent { get; set; }

    /// <summary>
    /// Pastes the floater onto the page at FloaterPosition with the floater's full size, starting
    /// from its top-left pixel. The combine flags depend on whether the page is 1-bit.
    /// </summary>
    private void CombineFloater()
    {
      if (Viewer.IsImageAvailable && (Viewer.FloaterImage != null))
      {
        CombineFastCommand cmd = new CombineFastCommand();
        cmd.DestinationImage = Viewer.Image;
        cmd.DestinationRectangle = new Rectangle(Viewer.FloaterPosition.X, Viewer.FloaterPosition.Y, Viewer.FloaterImage.ImageWidth, Viewer.FloaterImage.ImageHeight);
        cmd.SourcePoint = new Point(0, 0);
        if (Viewer.Image.BitsPerPixel == 1)
          cmd.Flags = CombineFastCommandFlags.OperationAdd;
        else
          cmd.Flags = CombineFastCommandFlags.OperationAdd | CombineFastCommandFlags.Destination0;
        cmd.Run(Viewer.FloaterImage);
      }
    }

    void Viewer_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      // Reports image coordinates as "XxY", for example "120x45".
      _MousePoint = Viewer.CoordToImagePoint(e.Location);
      if (OnStatus != null) { 
        String xy = _MousePoint.X.ToString() + "x" + _MousePoint.Y.ToString();
        OnStatus(xy);
      }
    }

    void Viewer_MouseUp( object sender, System.Windows.Forms.MouseEventArgs e )
    {
      if (Mode == ModeEnum.Pan) Viewer.Cursor = _HandOpenCursor;
      UpdateState();
    }

    /// <summary>
    /// In Pan mode this shows the grabbing hand until MouseUp. A press outside the floater merges
    /// it and restores the previous mode. Each press also clears any region, so a new selection
    /// starts empty.
    /// </summary>
    void Viewer_MouseDown( object sender, System.Windows.Forms.MouseEventArgs e )
    {
      if (Mode == ModeEnum.Pan) Viewer.Cursor = _HandGrabCursor;
      if (Viewer.IsImageAvailable && (Viewer.FloaterImage != null))
      {
        Rectangle floaterRect = new Rectangle(Viewer.FloaterPosition.X, Viewer.FloaterPosition.Y, Viewer.FloaterImage.ImageWidth, Viewer.FloaterImage.ImageHeight);
        if (!floaterRect.Contains(_MousePoint))
        {
          CombineFloater();
          Viewer.FloaterImage = null;
          Mode = LastMode;
        }
      }
      if (Viewer.IsImageAvailable && Viewer.Image.HasRegion)
        Viewer.Image.MakeRegionEmpty();
    }

    private void Viewer_Resize( object sender, EventArgs e )
    {
      UpdateState();
    }

    private void Viewer_ImageChanged(object sender, EventArgs e)
    {
      UpdateState();
    }

    private void Viewer_ScaleFactorChanged(object sender, EventArgs e)
    {
      UpdateState();
    }

    private void cbZoomPercent_KeyPress( object sender, KeyPressEventArgs e )
    {
      e.Handled = true;
    }

    /// <summary>
    /// Refreshes this toolbar and then tells the host that state may have changed.
    /// </summary>
    private void Image_Changed(object sender, RasterImageChangedEventArgs e)
    {
      UpdateState();
      if (OnUpdateState != null) OnUpdateState();
    }

    /// <summary>
    /// Each item is tested on its own. The rotate buttons are enabled only with an image, and they
    /// change the view perspective rather than the stored pixels.
    /// </summary>
    private void toolBar_ItemClicked( object sender, ToolStripItemClickedEventArgs e )
    {
      if (e.ClickedItem == tbPan)
        Mode = ModeEnum.Pan;
      if (e.ClickedItem == tbSelect)
        Mode = ModeEnum.Select;
      if (e.ClickedItem == tbRotate180)
        Viewer.Image.RotateViewPerspective(180);
      if (e.ClickedItem == tbRotateCCW)
        Viewer.Image.RotateViewPerspective(-90);
      if (e.ClickedItem == tbRotateCW)
        Viewer.Image.RotateViewPerspective(90);
      if (e.ClickedItem == tbZoomIn)
        Viewer.ZoomIn();
      if (e.ClickedItem == tbZoomOut)
        Viewer.ZoomOut();
      // Normal is set before Zoom so a fit mode does not override the 1.0 zoom.
      if (e.ClickedItem == tbZoom11) {
        Viewer.ZoomMode = ZoomModeEnum.Normal;
        Viewer.Zoom = 1.0;
      }
      if (e.ClickedItem == tbZoomWidth)
        Viewer.ZoomMode = ZoomModeEnum.FitWidth;
      if (e.ClickedItem == tbZoomAll)
        Viewer.ZoomMode = ZoomModeEnum.FitPage;
                                                                  // INDNET-136 Check whether image has a selection to zoom to
      if ((e.ClickedItem == tbZoomSelection) && Viewer.IsImageAvailable && Viewer.Image.HasRegion) {
        Viewer.ZoomMode = ZoomModeEnum.Normal;
        Point point = new Point();
        if (Viewer.PhysicalViewRectangle.X > 0) point.X = Viewer.PhysicalViewRectangle.X;
        if (Viewer.PhysicalViewRectangle.Y > 0) point.Y = Viewer.PhysicalViewRectangle.Y;
        RasterRegionXForm xForm = new RasterRegionXForm();
        xForm.XOffset = Viewer.ScrollPosition.X + point.X;
        xForm.YOffset = Viewer.ScrollPosition.Y + point.Y;
        xForm.XScalarNumerator = (int)(100 * Viewer.CurrentXScaleFactor);
        xForm.XScalarDenominator = 100;
        xForm.YScalarNumerator = (int)(100 * Viewer.CurrentYScaleFactor);
        xForm.YScalarDenominator = 100;
        xForm.ViewPerspective = RasterViewPerspective.TopLeft;
        Rectangle rect = Viewer.Image.GetRegionBounds(xForm);
        Viewer.ZoomToRectangle(rect);
      }
      // An identity transform (offset 0, scale 100/100) gives the region bounds in image pixels.
      // The magnifier joins the list before it is shown so Dispose can close it.
      if (e.ClickedItem == tbMagnifier)
      {
        ImageControlMagnifier magnifier = new ImageControlMagnifier();
        magnifier.OnClose += new FenroMex.ImageControlMagnifier.OnCloseDelegate(magnifier_OnClose);
        RasterRegionXForm xForm = new RasterRegionXForm();
        xForm.XOffset = 0;
        xForm.YOffset = 0;
        xForm.XScalarNumerator = 100;
        xForm.XScalarDenominator = 100;
        xForm.YScalarNumerator = 100;
        xForm.YScalarDenominator = 100;
        xForm.ViewPerspective = RasterViewPerspective.TopLeft;
        magnifier.Rectangle = Viewer.Image.GetRegionBounds(xForm);
        // INDNET-136 Create list for magnifiers
        _MagnifierList.Add(magnifier);
        magnifier.Show(this);
        magnifier.SetImage(Viewer.Image);
      }
      UpdateState();
    }

    /// <summary>
    /// Keeps _MagnifierList limited to windows that are still open.
    /// </summary>
    void magnifier_OnClose(ImageControlMagnifier magnifier)
    {
      // INDNET-136 Remove magnifier from list
      _MagnifierList.Remove(magnifier);
      magnifier.Dispose();
    }

    /// <summary>
    /// On Enter, spaces and percent signs are trimmed before parsing: " 150 %" becomes 150, so zoom
    /// is 1.5. Values above 10 up to 1000 are accepted, so 10 itself is rejected. Anything else is
    /// ignored silently.
    /// </summary>
    private void tbZoom_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyData == Keys.Return)
      {
        if (!Viewer.IsImageAvailable) return;
        double percent;
        if (double.TryParse(tbZoom.Text.Trim(' ', '%'), out percent))
        {
          if ((percent > 10) && (percent <= 1000))
          {
            Viewer.ZoomMode = ZoomModeEnum.Normal;
            Viewer.Zoom = percent / 100.0;
            UpdateState();
          }
        }
      }
    }

    /// <summary>
    /// Parses the text before the first space, so "200 %" becomes 200 and zoom becomes 2.0. If
    /// parsing fails, percent stays 0 and the zoom is left alone, but the toolbar still refreshes.
    /// </summary>
    private void cbZoomPercent_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (Updating) return;
      int percent;
      int.TryParse(tbZoom.SelectedItem.ToString().Substring(0, tbZoom.SelectedItem.ToString().IndexOf(' ')), out percent);
      if (percent > 0)
      {
        Viewer.ZoomMode = ZoomModeEnum.Normal;
        Viewer.Zoom = percent / 100f;
      }
      UpdateState();
    }

  }
}
