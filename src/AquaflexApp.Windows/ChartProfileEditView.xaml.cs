using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Interaction logic for ChartProfileEditView.xaml: a chart's edit view (ChartProfileEditViewModel).
	/// </summary>
	public partial class ChartProfileEditView : UserControl
	{
		/// <summary>
		/// Only loads the XAML; this view has no other code-behind.
		/// </summary>
		public ChartProfileEditView()
		{
			InitializeComponent();
		}
	}
}
