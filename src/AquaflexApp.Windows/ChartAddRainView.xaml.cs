/*
 * Code-behind for dialog content: Save sets the host window's DialogResult to true and closes it,
 * while Cancel closes it without setting a result, so ShowDialog reports true only after Save.
 */
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Windows;
using System.Windows;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Interaction logic for ChartAddRainView.xaml
	/// </summary>
	public partial class ChartAddRainView : System.Windows.Controls.UserControl
	{
		public ChartAddRainView()
		{
			InitializeComponent();
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			Window.GetWindow(this).DialogResult = true;
			Window.GetWindow(this).Close();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Window.GetWindow(this).Close();
		}
	}
}
