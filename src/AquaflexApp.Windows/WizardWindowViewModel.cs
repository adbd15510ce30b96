/*
 * Base view model for a paged wizard. It keeps an ordered list of pages and the current page. Each
 * page change recomputes the visibility of the Back and Next buttons and the Cancel label. The
 * Back, Next and Cancel commands call virtual handlers that subclasses can override. Close runs
 * the OnClosing hook and then asks the hosting window to close. SetNewModel asks the window to
 * replace this model with another one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class WizardWindowViewModel : ObservableObject
    {
        public event EventHandler CloseWindow;
        public event EventHandler<WizardViewModelEventArgs> SetModel;

        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            // Unlike the other text properties, this setter raises no change notification.
            protected set
            {
                name = value;
            }
        }

        private string back;
        public string BackButtonText
        {
            get
            {
                return back;
            }
            protected set
            {
                back = value;
                OnPropertyChanged("BackButtonText");
            }
        }

        private string next;
        public string NextButtonText
        {
            get
            {
                return next;
            }
            protected set
            {
                next = value;
                OnPropertyChanged("NextButtonText");
            }
        }

        private string cancel;
        public string CancelButtonText
        {
            get
            {
                return cancel;
            }
            protected set
            {
                cancel = value;
                OnPropertyChanged("CancelButtonText");
            }
        }

        /// <summary>
        /// Width and height default to 300; the window reads them once, when it is constructed.
        /// </summary>
        double height = 300;
        public double Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
                OnPropertyChanged("Height");
            }
        }

        double width = 300;
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
                OnPropertyChanged("Width");
            }
        }

        public bool ControlsEnabled
        {
            get
            {
                return _controlsEnabled;
            }
            protected set
            {
                _controlsEnabled = value;

                OnPropertyChanged("ControlsEnabled");
            }
        }
        bool _controlsEnabled = true;

        private UserControl _currentTemplateView;
        public UserControl CurrentView
        {
            get
            {
                return _currentTemplateView;
            }
            // PageChanged runs before the CurrentView notification, so button states are updated
            // before the view switches.
            private set
            {
                _currentTemplateView = value;

                PageChanged(_currentTemplateView);

                OnPropertyChanged("CurrentView");
            }
        }

        /// <summary>
        /// Pages in navigation order. AddPage keeps out duplicates, so IndexOf finds a single
        /// position.
        /// </summary>
        List<UserControl> _templateViews = new List<UserControl>();

        private Visibility _backVisibilty;
        public Visibility BackVisibilty
        {
            get
            {
                return _backVisibilty;
            }
            protected set
            {
                _backVisibilty = value;
                OnPropertyChanged("BackVisibilty");
            }
        }

        private Visibility _nextVisibilty;
        public Visibility NextVisibilty
        {
            get
            {
                return _nextVisibilty;
            }
            protected set
            {
                _nextVisibilty = value;
                OnPropertyChanged("NextVisibilty");
            }
        }

        private Visibility _cancelVisibilty;
        public Visibility CancelVisibilty
        {
            get
            {
                return _cancelVisibilty;
            }
            protected set
            {
                _cancelVisibilty = value;

                OnPropertyChanged("CancelVisibilty");
            }
        }

        #region Commands
        private ICommand _backCommand;
        public ICommand BackCommand
        {
            get
            {
                return _backCommand;
            }
        }

        private ICommand _nextCommand;
        public ICommand NextCommand
        {
            get
            {
                return _nextCommand;
            }
        }

        private ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand;
            }
        }

        #endregion

        /// <summary>
        /// Back starts hidden because the first page has nothing before it. Each command casts its
        /// parameter to UserControl, giving null for anything else, and the default handlers ignore
        /// that argument.
        /// </summary>
        public WizardWindowViewModel()
        {
            BackButtonText = L10n.Localize("Label_Back", null);
            NextButtonText = L10n.Localize("Label_Next", null);
            CancelButtonText = L10n.Localize("Label_Cancel", null);

            BackVisibilty = Visibility.Hidden;
            NextVisibilty = Visibility.Visible;
            CancelVisibilty = Visibility.Visible;

            _backCommand = new RelayCommand(item =>
            {
                OnBack(item as UserControl);
            });

            _nextCommand = new RelayCommand(item =>
            {
                OnNext(item as UserControl);
            });

            _cancelCommand = new RelayCommand(item =>
            {
                OnCancel(item as UserControl);
            });
        }

        /// <summary>
        /// OnClosing runs before CloseWindow is raised. With no subscriber, only the hook runs.
        /// </summary>
        public void Close()
        {
            OnClosing();

            if (CloseWindow != null)
                CloseWindow(this, new EventArgs());
        }

        /// <summary>
        /// Has no effect unless a window has subscribed to SetModel.
        /// </summary>
        public void SetNewModel(WizardWindowViewModel model)
        {
            if (SetModel != null)
                SetModel(this, new WizardViewModelEventArgs()
                {
                    Model = model
                });
        }

        protected void HideBack()
        {
            BackVisibilty = Visibility.Hidden;
            OnPropertyChanged("BackVisibilty");
        }

        protected void ShowBack()
        {
            BackVisibilty = Visibility.Visible;
            OnPropertyChanged("BackVisibilty");
        }

        protected void HideNext()
        {
            NextVisibilty = Visibility.Hidden;
            OnPropertyChanged("NextVisibilty");
        }

        protected void ShowNext()
        {
            NextVisibilty = Visibility.Visible;
            OnPropertyChanged("NextVisibilty");
        }

        /// <summary>
        /// The first page added becomes current. Later additions recompute the buttons, because the
        /// current page may no longer be the last one. For example, with one page Next is hidden
        /// and Cancel reads "Close"; adding a second page makes Next visible and Cancel read
        /// "Cancel".
        /// </summary>
        protected void AddPage(UserControl view)
        {
            if (!_templateViews.Contains(view))
                _templateViews.Add(view);

            if (_currentTemplateView == null)
                CurrentView = view;
            else
                PageChanged(CurrentView);
        }

        /// <summary>
        /// A view not in the page list still becomes current, but only OnPageChanged runs and the
        /// button states stay as they were.
        /// </summary>
        protected void ShowPage(UserControl view)
        {
            CurrentView = view;
        }

        /// <summary>
        /// Steps back one page and clamps at the first: from index 2 it moves to 1, and from 0 it
        /// stays at 0. Nothing happens when the current view is not in the list.
        /// </summary>
        protected virtual void OnBack(UserControl view)
        {
            int index = _templateViews.IndexOf(CurrentView);
            if (index >= 0)
            {
                index--;
                if (index < 0)
                    index = 0;

                CurrentView = _templateViews[index];
            }
        }

        /// <summary>
        /// Steps forward one page and clamps at the last, so Next on the final page re-selects that
        /// same page.
        /// </summary>
        protected virtual void OnNext(UserControl view)
        {
            int index = _templateViews.IndexOf(CurrentView);

            if (index >= 0)
            {
                index++;
                if (index >= _templateViews.Count)
                    index = _templateViews.Count - 1;

                CurrentView = _templateViews[index];
            }
        }

        protected virtual void OnCancel(UserControl view)
        {
            Close();
        }

        protected virtual void OnClosing()
        {

        }

        /// <summary>
        /// On the last page Next is hidden and Cancel is relabelled "Close"; on the first page Back
        /// is hidden. A single-page wizard hides both. On page 1 of 0–2, Back and Next are both
        /// shown and Cancel reads "Cancel".
        /// </summary>
        private void PageChanged(UserControl view)
        {
            int index = _templateViews.IndexOf(view);
            if (index >= 0)
            {
                if (index == _templateViews.Count - 1)
                {
                    NextVisibilty = Visibility.Hidden;
                    CancelButtonText = L10n.Localize("Label_Close", null);
                }
                else
                {
                    NextVisibilty = Visibility.Visible;
                    CancelButtonText = L10n.Localize("Label_Cancel", null);
                }

                if (index == 0)
                {
                    BackVisibilty = Visibility.Hidden;
                }
                else
                {
                    BackVisibilty = Visibility.Visible;
                }
            }

            OnPageChanged(view);
        }

        /// <summary>
        /// Called after the button states are updated, including for views that are not in the page
        /// list.
        /// </summary>
        protected virtual void OnPageChanged(UserControl view)
        {
        }
    }
}
