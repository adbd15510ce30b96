/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public partial class SettingControl : UserControl
	{
		public SettingControl()
		{
			this.InitializeComponent();
		}
	}
}
