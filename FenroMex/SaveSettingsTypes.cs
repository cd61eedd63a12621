namespace FenroMex
{
    /// <summary>
    /// The member name picks the dialog caption: lblSaveDialogCaption_Save or lblSaveDialogCaption_Email.
    /// </summary>
    public enum SaveSettingsDialogOptions { Save, Email }

    public enum ContentRangeType { All, Selection }

    public enum ContentSaveAsType { Uncompressed, Zip, EvveDexCab }
}
