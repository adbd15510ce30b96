using System.Windows.Controls;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Interaction logic for ChartView.xaml: the chart page (ChartViewModel).
	/// </summary>
	public partial class ChartView : UserControl
	{
		/// <summary>
		/// Only loads the XAML; this view has no other code-behind.
		/// </summary>
		public ChartView()
		{
			InitializeComponent();
		}
	}
}
