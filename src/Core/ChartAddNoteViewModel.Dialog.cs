namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// The note dialog's IDialogWindowModel part: the dialog closes with Save only on a note with text
    /// (ChartViewModel stores the note after the dialog returns true); Cancel always closes.
    /// </summary>
    public partial class ChartAddNoteViewModel
    {
        public bool OnSave()
        {
            return IsValid();
        }

        public bool OnCancel()
        {
            return true;
        }
    }
}
