/*
 * Code-behind for the settings page; it only loads its XAML.
 */
using Velsavel.Data;
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public partial class SettingsView : UserControl
	{
		public SettingsView()
		{
			InitializeComponent();
		}
	}
}
