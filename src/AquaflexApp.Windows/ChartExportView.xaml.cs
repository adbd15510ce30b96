/*
 * Dialog content whose buttons first consult an IDialogWindowModel DataContext. If OnSave or
 * OnCancel returns false, the window stays open. Otherwise Save closes the window with
 * DialogResult true and Cancel closes it without a result. Any other DataContext closes the window
 * unconditionally.
 */
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Windows;
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Interaction logic for ChartExportView.xaml
	/// </summary>
	public partial class ChartExportView : System.Windows.Controls.UserControl
	{
		ChartModel chartModel;

		public ChartExportView()
		{
			InitializeComponent();
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is IDialogWindowModel && !(DataContext as IDialogWindowModel).OnSave())
				return;

			Window.GetWindow(this).DialogResult = true;
			Window.GetWindow(this).Close();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is IDialogWindowModel && !(DataContext as IDialogWindowModel).OnCancel())
				return;

			Window.GetWindow(this).Close();
		}
	}
}
