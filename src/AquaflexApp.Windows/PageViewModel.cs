using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class PageViewModel : ObservableObject, IPageViewModel
    {
        /// <summary>
        /// A subclass keeps this default name until it assigns its own.
        /// </summary>
        private string _name = "Base Page";
        private bool _isActivePage;

        /// <summary>
        /// Every page has a string based id that is used for display in the menu. 
        /// </summary>
        public string Name
        {
            get { return _name; }
            protected set { _name = value; OnPropertyChanged("Name"); }
        }

        /// <summary>
        /// This property should be called by the parent view model when this child view model's view is
        /// activated or deactivated. This gives you a chance to react to becoming visible or hidden.
        /// </summary>
        public bool IsActivePage
        {
            get { return _isActivePage; }
            set 
            { 
                _isActivePage = value; 
                OnPropertyChanged("IsActivePage"); 
                // Listeners are notified before the hook runs. The hook runs on every assignment,
                // so setting true twice calls OnActive twice.
                if (_isActivePage) OnActive(); else OnInactive();
            }
        }

        /// <summary>
        /// The menu items shown for this page.
        /// </summary>
        public ObservableCollection<PageViewMenuItemViewModel> MenuItems
        {
            get { return this._menuItems; }
            // Only replacing the whole collection raises MenuItems; adding or removing items is
            // reported by the collection itself.
            protected set { this._menuItems = value; OnPropertyChanged("MenuItems"); }
        }

        // Called by the setter for the IsActivePage, this provides an overrideable process for when this page is made the active page.
        protected virtual void OnActive()
        {
        }

        // Called by the setter for the IsActivePage, this provides an overrideable process for when this page stops being the active page.
        protected virtual void OnInactive()
        {
        }

        /// <summary>
        /// For inheriting classes, the logo shown for the page.
        /// </summary>
        public BitmapImage PageLogoSource
        {
            // These auto-properties raise no change event, so a binding only sees the value set
            // before it first reads.
            get;
            protected set;
        }

        /// <summary>
        /// For inheriting classes, this is property exists for a reference to the larger image shown when hovering over a page in a pages menu as opposed to the smaller logo shown for each page logo in its tab header.
        /// </summary>
        public BitmapImage PageLogoHoverSource
        {
            get;
            protected set;
        }

        /// <summary>
        /// For inheriting classes, the logo shown while the page is not active.
        /// </summary>
        public BitmapImage PageLogoInactiveSource
        {
            get;
            protected set;
        }

        /// <summary>
        /// This initializer runs before any constructor body, so MenuItems holds an empty
        /// collection unless a subclass replaces it.
        /// </summary>
        private ObservableCollection<PageViewMenuItemViewModel> _menuItems = new ObservableCollection<PageViewMenuItemViewModel>();
    }
}
