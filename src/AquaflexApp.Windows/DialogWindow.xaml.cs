using System.Windows;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Interaction logic for DialogWindow.xaml
	/// </summary>
	public partial class DialogWindow : Window
	{
		/// <summary>
		/// Only loads the layout defined in the matching XAML file.
		/// </summary>
		public DialogWindow()
		{
			InitializeComponent();
		}
	}
}
