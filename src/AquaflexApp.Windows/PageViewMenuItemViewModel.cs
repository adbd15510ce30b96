/*
 * Backs one entry in a page's menu: the title is fixed at construction, while the icon, visibility
 * and active state raise change notifications through ObservableObject so bound views refresh.
 * Clicks arrive through ClickedCommand, which forwards them to the Clicked event that the
 * constructor wires to the caller's handler.
 */
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class PageViewMenuItemViewModel : ObservableObject
    {
        private ICommand clickedCommand;
        private string name;
        private BitmapImage iconSource;

        /// <summary>
        /// Items start visible and inactive until a caller changes them.
        /// </summary>
        private bool isVisible = true;
        private bool isActive;

        public string Name
        {
            get { return name; }
        }
        public BitmapImage IconSource
        {
            get { return iconSource; }
            set
            {
                iconSource = value;
                OnPropertyChanged("IconSource");
            }
        }
        public bool IsVisible
        {
            get { return isVisible; }
            // Notifies on every assignment, even when the value is unchanged.
            set
            {
                isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                OnPropertyChanged("IsActive");
            }
        }

        public event EventHandler Clicked;

        public PageViewMenuItemViewModel(string title, BitmapImage icon, EventHandler clicked)
        {
            this.name = title;
            this.iconSource = icon;

            // The caller's handler is subscribed here and receives this item as sender.
            this.Clicked += clicked;
        }

        public ICommand ClickedCommand
        {
            get
            {
                // Built once on first access and reused; it can run only when the command
                // parameter is a PageViewMenuItemViewModel.
                if (this.clickedCommand == null)
                    this.clickedCommand =
                    new RelayCommand(p => this.onClicked((PageViewMenuItemViewModel)p),
                    p => p is PageViewMenuItemViewModel);

                return this.clickedCommand;
            }
        }

        /// <summary>
        /// The event's sender is always this item, whichever item was passed as the command
        /// parameter.
        /// </summary>
        private void onClicked(PageViewMenuItemViewModel viewModel)
        {
            if (this.Clicked != null)
                this.Clicked(this, new EventArgs());
        }
    }
}
