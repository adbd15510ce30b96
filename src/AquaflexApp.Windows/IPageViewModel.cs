/*
 * Contract for a page view model: a read-only name and an active-page flag.
 */
namespace Velsavel.Products.AquaflexApp.Windows
{
    public interface IPageViewModel
    {
        string Name { get; }
        bool IsActivePage { get; set; }
    }
}
