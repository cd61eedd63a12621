/*
 * A modal WinForms dialog where the user picks which files to include (all or selected) and how to
 * package them (uncompressed, ZIP or an EvveDex cabinet). The constructor builds the controls and
 * then replaces the designer captions with text from the parent's GetLanguageValue lookup. A
 * caller sets ContentRange and ContentSaveAs before ShowDialog and reads them back after it
 * returns. Both properties map straight onto the Checked state of the radio buttons, so the dialog
 * keeps no copy of the choices.
 */
using FenroMex.Services;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FenroMex
{
    /// <summary>
    /// The OK and Cancel buttons set DialogResult, so ShowDialog closes with that result. Escape
    /// acts as Cancel.
    /// </summary>
    public class SaveSettingsDialog : Form
    {
        /// <summary>
        /// InitializeComponent never assigns this, so it stays null and the null check in Dispose
        /// skips it.
        /// </summary>
        private IContainer components = null;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        /// <summary>
        /// Protected, unlike the buttons, so a derived form can reach the two group boxes.
        /// </summary>
        protected System.Windows.Forms.GroupBox groupBoxRange;
        /// <summary>
        /// Radio buttons in the same group box exclude each other, so checking one in a setter
        /// clears the others in that box.
        /// </summary>
        private System.Windows.Forms.RadioButton radioButtonRangeSelectedFiles;
        private System.Windows.Forms.RadioButton radioButtonRangeAllFiles;
        protected System.Windows.Forms.GroupBox groupBoxSaveAs;
        private System.Windows.Forms.RadioButton radioButtonSendAsDefault;
        private System.Windows.Forms.RadioButton radioButtonSendAsZip;
        private System.Windows.Forms.RadioButton radioButtonSendAsCab;

        public SaveSettingsDialog(EvveDexVWControl parent, SaveSettingsDialogOptions options)
        {
            // Must run first, because the controls captioned below are only created here.
            this.InitializeComponent();
            // The caption key is built from the name of the options value, so renaming a
            // SaveSettingsDialogOptions member changes which caption is looked up.
            this.Text = parent.GetLanguageValue(string.Format("lblSaveDialogCaption_{0}", options));
            this.groupBoxRange.Text = parent.GetLanguageValue("gbRange");
            this.groupBoxSaveAs.Text = parent.GetLanguageValue("gbSaveAs");
            this.radioButtonRangeAllFiles.Text = parent.GetLanguageValue("rbRangeAllFiles");
            this.radioButtonRangeSelectedFiles.Text = parent.GetLanguageValue("rbRangeSelectedFiles");
            this.radioButtonSendAsDefault.Text = parent.GetLanguageValue("rbSendAsDefault");
            this.radioButtonSendAsZip.Text = parent.GetLanguageValue("rbSendAsZip");
            this.radioButtonSendAsCab.Text = parent.GetLanguageValue("rbSendAsCab");
            this.buttonOK.Text = parent.GetLanguageValue("btOK");
            this.buttonCancel.Text = parent.GetLanguageValue("btCancel");
        }

        /// <summary>
        /// Reflects whichever range radio button is checked at the moment it is read, including
        /// after the dialog closes.
        /// </summary>
        public ContentRangeType ContentRange
        {
            get
            {
                if (this.radioButtonRangeAllFiles.Checked)
                    return ContentRangeType.All;
                // Any state where "all files" is not checked is reported as Selection.
                return ContentRangeType.Selection;
            }
            set
            {
                // A value not listed leaves the current choice unchanged. The designer default is
                // All.
                switch (value)
                {
                    case ContentRangeType.All:
                        this.radioButtonRangeAllFiles.Checked = true;
                        break;
                    case ContentRangeType.Selection:
                        this.radioButtonRangeSelectedFiles.Checked = true;
                        break;
                }
            }
        }

        /// <summary>
        /// If only the cabinet button is checked, both tests below are false and the getter falls
        /// through to EvveDexCab.
        /// </summary>
        public ContentSaveAsType ContentSaveAs
        {
            get
            {
                if (this.radioButtonSendAsDefault.Checked)
                    return ContentSaveAsType.Uncompressed;
                if (this.radioButtonSendAsZip.Checked)
                    return ContentSaveAsType.Zip;
                // Reached whenever neither uncompressed nor ZIP is checked.
                return ContentSaveAsType.EvveDexCab;
            }
            set
            {
                // A value not listed leaves the current choice unchanged. The designer default is
                // ZIP.
                switch (value)
                {
                    case ContentSaveAsType.Uncompressed:
                        this.radioButtonSendAsDefault.Checked = true;
                        break;
                    case ContentSaveAsType.Zip:
                        this.radioButtonSendAsZip.Checked = true;
                        break;
                    case ContentSaveAsType.EvveDexCab:
                        this.radioButtonSendAsCab.Checked = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Calls base.Dispose in every case, so the form's own controls are released whether or not
        /// components exists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the controls are set up. Both group boxes dock to the top, and
        /// groupBoxRange, added to Controls later, docks first. That puts it at y 0 with a height
        /// of 80, and groupBoxSaveAs at y 80, ending at 180 just above the buttons at y 189.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.groupBoxRange = new System.Windows.Forms.GroupBox();
            this.radioButtonRangeSelectedFiles = new System.Windows.Forms.RadioButton();
            this.radioButtonRangeAllFiles = new System.Windows.Forms.RadioButton();
            this.groupBoxSaveAs = new System.Windows.Forms.GroupBox();
            this.radioButtonSendAsDefault = new System.Windows.Forms.RadioButton();
            this.radioButtonSendAsZip = new System.Windows.Forms.RadioButton();
            this.radioButtonSendAsCab = new System.Windows.Forms.RadioButton();
            this.groupBoxRange.SuspendLayout();
            this.groupBoxSaveAs.SuspendLayout();
            this.SuspendLayout();
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(206, 189);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(287, 189);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Prekliči";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.groupBoxRange.Controls.Add(this.radioButtonRangeSelectedFiles);
            this.groupBoxRange.Controls.Add(this.radioButtonRangeAllFiles);
            this.groupBoxRange.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBoxRange.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.groupBoxRange.Location = new System.Drawing.Point(0, 0);
            this.groupBoxRange.Name = "groupBoxRange";
            this.groupBoxRange.Size = new System.Drawing.Size(374, 80);
            this.groupBoxRange.TabIndex = 3;
            this.groupBoxRange.TabStop = false;
            this.groupBoxRange.Text = "Izbor vsebine";
            this.radioButtonRangeSelectedFiles.AutoSize = true;
            this.radioButtonRangeSelectedFiles.Location = new System.Drawing.Point(15, 42);
            this.radioButtonRangeSelectedFiles.Name = "radioButtonRangeSelectedFiles";
            this.radioButtonRangeSelectedFiles.Size = new System.Drawing.Size(105, 17);
            this.radioButtonRangeSelectedFiles.TabIndex = 1;
            this.radioButtonRangeSelectedFiles.Text = "Izbrane datoteke";
            this.radioButtonRangeSelectedFiles.UseVisualStyleBackColor = true;
            this.radioButtonRangeAllFiles.AutoSize = true;
            this.radioButtonRangeAllFiles.Checked = true;
            this.radioButtonRangeAllFiles.Location = new System.Drawing.Point(15, 19);
            this.radioButtonRangeAllFiles.Name = "radioButtonRangeAllFiles";
            this.radioButtonRangeAllFiles.Size = new System.Drawing.Size(88, 17);
            this.radioButtonRangeAllFiles.TabIndex = 0;
            this.radioButtonRangeAllFiles.TabStop = true;
            this.radioButtonRangeAllFiles.Text = "Vse datoteke";
            this.radioButtonRangeAllFiles.UseVisualStyleBackColor = true;
            this.groupBoxSaveAs.Controls.Add(this.radioButtonSendAsDefault);
            this.groupBoxSaveAs.Controls.Add(this.radioButtonSendAsZip);
            this.groupBoxSaveAs.Controls.Add(this.radioButtonSendAsCab);
            this.groupBoxSaveAs.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBoxSaveAs.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.groupBoxSaveAs.Location = new System.Drawing.Point(0, 80);
            this.groupBoxSaveAs.Name = "groupBoxSaveAs";
            this.groupBoxSaveAs.Size = new System.Drawing.Size(374, 100);
            this.groupBoxSaveAs.TabIndex = 4;
            this.groupBoxSaveAs.TabStop = false;
            this.groupBoxSaveAs.Text = "Oblika pošiljanja";
            this.radioButtonSendAsDefault.AutoSize = true;
            this.radioButtonSendAsDefault.Location = new System.Drawing.Point(15, 65);
            this.radioButtonSendAsDefault.Name = "radioButtonSendAsDefault";
            this.radioButtonSendAsDefault.Size = new System.Drawing.Size(125, 17);
            this.radioButtonSendAsDefault.TabIndex = 6;
            this.radioButtonSendAsDefault.Text = "Nestisnjene datoteke";
            this.radioButtonSendAsDefault.UseVisualStyleBackColor = true;
            this.radioButtonSendAsZip.AutoSize = true;
            this.radioButtonSendAsZip.Checked = true;
            this.radioButtonSendAsZip.Location = new System.Drawing.Point(15, 19);
            this.radioButtonSendAsZip.Name = "radioButtonSendAsZip";
            this.radioButtonSendAsZip.Size = new System.Drawing.Size(89, 17);
            this.radioButtonSendAsZip.TabIndex = 1;
            this.radioButtonSendAsZip.TabStop = true;
            this.radioButtonSendAsZip.Text = "Datoteka ZIP";
            this.radioButtonSendAsZip.UseVisualStyleBackColor = true;
            this.radioButtonSendAsCab.AutoSize = true;
            this.radioButtonSendAsCab.Location = new System.Drawing.Point(15, 42);
            this.radioButtonSendAsCab.Name = "radioButtonSendAsCab";
            this.radioButtonSendAsCab.Size = new System.Drawing.Size(149, 17);
            this.radioButtonSendAsCab.TabIndex = 0;
            this.radioButtonSendAsCab.Text = "EvveDex kabinetna datoteka";
            this.radioButtonSendAsCab.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(374, 224);
            this.Controls.Add(this.groupBoxSaveAs);
            this.Controls.Add(this.groupBoxRange);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SaveSettingsDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Pošlji dokumente(e)";
            this.groupBoxRange.ResumeLayout(false);
            this.groupBoxRange.PerformLayout();
            this.groupBoxSaveAs.ResumeLayout(false);
            this.groupBoxSaveAs.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
