/*
 * Contract for a dialog's model: save and cancel handlers, each returning a bool.
 */
namespace Velsavel.Products.AquaflexApp.Windows
{
    public interface IDialogWindowModel
    {
        bool OnSave();
        bool OnCancel();
    }
}
