/*
 * Hosts a wizard view model and can switch to a replacement model when that model raises SetModel.
 * A close can start either from the window or from the model. One flag makes sure the model's
 * Close and the window's Close each run at most once per close, whichever side starts it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for WizardWindow.xaml
    /// </summary>
    public partial class WizardWindow : Window
    {
        private WizardWindowViewModel _model;

        /// <summary>
        /// Prevents the Close method in the model being called more than once.
        /// </summary>
        bool closeAlreadyCalled = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="WizardWindow"/> class.
        /// </summary>
        /// <param name="model">The wizard model.</param>
        public WizardWindow(WizardWindowViewModel model)
        {
            InitializeComponent();

            _model = model;

            this.DataContext = model;

            // The size is taken once from the first model; a replacement model does not resize the
            // window.
            Width = model.Width;
            Height = model.Height;

            model.CloseWindow += Model_CloseWindow;
            model.SetModel += Model_SetModel;
        }

        /// <summary>
        /// Unsubscribes from the old model before subscribing to the new one, so only the current
        /// model's events reach this window.
        /// </summary>
        private void SetNewModel(WizardWindowViewModel model)
        {
            if (_model != null)
            {
                _model.SetModel -= Model_SetModel;
                _model.CloseWindow -= Model_CloseWindow;
            }

            model.CloseWindow += Model_CloseWindow;
            model.SetModel += Model_SetModel;

            _model = model;

            this.DataContext = model;
        }

        /// <summary>
        /// User-initiated close: setting the flag first means the CloseWindow event raised by
        /// _model.Close finds it set and does not call Close again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!closeAlreadyCalled)
            {
                closeAlreadyCalled = true;
                _model.Close();
            }
        }

        /// <summary>
        /// Model-initiated close: the flag is set before Close, so the Closing event that follows
        /// does not call _model.Close a second time. Invoke allows the event to be raised from a
        /// non-UI thread.
        /// </summary>
        private void Model_CloseWindow(object sender, EventArgs e)
        {
            if (!closeAlreadyCalled)
            {
                closeAlreadyCalled = true;

                Dispatcher.Invoke(() => Close());
            }
        }

        private void Model_SetModel(object sender, WizardViewModelEventArgs e)
        {
            SetNewModel(e.Model);
        }
    }
}
