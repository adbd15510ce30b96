/*
 * Main window of the application. It keeps a static reference to the most recently constructed
 * instance so that other code can reach the window and its view model. It restores window
 * placement from the Windows app settings and records every move or resize back into them,
 * scheduling a save half a second later. It also opens message boxes, wizard and dialog windows
 * owned by itself. Closing the window disposes its ApplicationViewModel, which cancels the timer
 * and sync work.
 */
using Velsavel.Data;
using Velsavel.Data.Sync;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Windows;
using Velsavel.Products.AquaflexApp.Windows.Sync;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public partial class ApplicationView : Window
	{
		/// <summary>
		/// Set in the constructor, so it holds the last window created; Current and CurrentModel
		/// read it, and CurrentModel throws NullReferenceException while it is still null.
		/// </summary>
		static ApplicationView _currentWindow;

		public static ApplicationView Current { get { return _currentWindow; } }

		/// <summary>
		/// Yields null when DataContext is not an ApplicationViewModel, because of the as cast.
		/// </summary>
		public static ApplicationViewModel CurrentModel { get { return _currentWindow.DataContext as ApplicationViewModel; } }

		public ApplicationView()
		{
			_currentWindow = this;
			InitializeComponent();
		}

		Task _saveSettingsTask;

		public void ApplyStartupLocation(WindowsAppSettings settings)
		{
            // Saved placement is applied only when both sizes are positive and the top-left corner
            // lies strictly inside the virtual screen; a stored X of 0, or an X past
            // VirtualScreenWidth after a monitor is removed, keeps the default placement.
            if ((settings.WindowSizeH > 0) && (settings.WindowPositionY > 0) && (settings.WindowPositionY < SystemParameters.VirtualScreenHeight) &&
                (settings.WindowSizeW > 0) && (settings.WindowPositionX > 0) && (settings.WindowPositionX < SystemParameters.VirtualScreenWidth))
            {
                this.Left = settings.WindowPositionX;
                this.Top = settings.WindowPositionY;
                this.Height = settings.WindowSizeH;
                this.Width = settings.WindowSizeW;

                System.Windows.WindowState state;
                // The state is stored as the enum name written by UpdateWindowSettings; a string
                // that does not parse leaves the current state unchanged.
                if (Enum.TryParse(settings.WindowState, out state))
                    this.WindowState = state;
            }

			// Writes the effective placement back, so after a rejected saved placement the
			// settings hold the window's actual values.
			settings.WindowPositionX = this.Left;
			settings.WindowPositionY = this.Top;
			settings.WindowSizeH = this.Height;
			settings.WindowSizeW = this.Width;
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			if (DataContext is ApplicationViewModel)
			{
				var model = DataContext as ApplicationViewModel;
				model.Dispose();
			}
		}

		protected override void OnLocationChanged(EventArgs e)
		{
			base.OnLocationChanged(e);
		    UpdateWindowSettings();
		}

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
		    UpdateWindowSettings();
		}

        public void UpdateWindowSettings()
        {
            App.Current.WindowsAppSettings.WindowPositionX = this.Left;
            App.Current.WindowsAppSettings.WindowPositionY = this.Top;
            App.Current.WindowsAppSettings.WindowSizeH = this.Height;
            App.Current.WindowsAppSettings.WindowSizeW = this.Width;
            App.Current.WindowsAppSettings.WindowState = this.WindowState.ToString();
            // Only one delayed save is pending at a time; changes made during the 500 ms wait are
            // still written, because Save runs after the delay and reads the latest values.
            if (_saveSettingsTask == null || _saveSettingsTask.IsCompleted)
            {
                // The save runs in a thread-pool continuation, not on the UI thread.
                _saveSettingsTask = Task.Delay(500).ContinueWith(t =>
               {
                  App.Current.WindowsAppSettings.Save();
               });
            }
        }

		public WizardWindow ShowWizardWindow(WizardWindowViewModel model)
		{
			var wizard = new WizardWindow(model);
			wizard.Owner = this;
			// ShowDialog blocks until the wizard closes; the closed window is returned so the
			// caller can read its outcome.
			wizard.ShowDialog();
			return wizard;
		}

		public static MessageBoxResult ShowMessageBox(string title, string message)
		{
			return MessageBox.Show(message, title);
		}

		public static MessageBoxResult ShowMessageBoxYesNo(string title, string message)
		{
			return MessageBox.Show(message, title, MessageBoxButton.YesNo);
		}

		public static MessageBoxResult ShowMessageBoxOkCancel(string title, string message)
		{
			return MessageBox.Show(message, title, MessageBoxButton.OKCancel);
		}

		/// <summary>
		/// The dialog is centered over Current; title, height and width default to empty, 300 and
		/// 300.
		/// </summary>
		public static bool? ShowDialogWindow(object viewModel, string title = "", int height = 300, int width = 300)
		{
			var dialog = new DialogWindow()
				{
					Title = title,
					Height = height,
					Width = width,
					DataContext = viewModel,
					WindowStartupLocation = WindowStartupLocation.CenterOwner
				};
			dialog.Owner = Current;

			return dialog.ShowDialog();
		}

		public static void RefreshWindow()
		{
			// Dispatcher.Invoke makes this callable from background threads and blocks until done;
			// setting the margin to 1 and back forces a fresh layout of CurrentPageView.
			_currentWindow.Dispatcher.Invoke(() =>
			{
				var margin = _currentWindow.CurrentPageView.Margin;
				_currentWindow.CurrentPageView.Margin = new Thickness(1);
				_currentWindow.CurrentPageView.Margin = margin;
			});
		}
	}
}
