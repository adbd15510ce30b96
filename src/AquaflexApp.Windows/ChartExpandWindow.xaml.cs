/*
 * Window that displays a ChartViewModel; Profile reads the active chart profile from the model set
 * as DataContext in the constructor.
 */
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;
using OxyPlot;
using OxyPlot.Wpf;
using Velsavel.Products.AquaflexApp.Windows;
using Microsoft.Win32;
namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Interaction logic for ChartExpandWindow.xaml
	/// </summary>
	public partial class ChartExpandWindow : System.Windows.Window
	{
		public ChartProfile Profile { get { return (DataContext as ChartViewModel).ActiveChartProfile; } }

		public ChartExpandWindow(ChartViewModel model)
		{
			InitializeComponent();

			DataContext = model;
		}
	}
}
