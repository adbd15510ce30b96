using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OxyPlot;
using Velsavel.Data.Args;
using Velsavel.Data.Charting;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Shows the list a ChartModelPlotController offers on a right click (Add Note; Edit note, Delete Note; Edit Chart) as a
	/// context menu at the mouse; the chosen item runs with the controller's selection. Set on a PlotView:
	/// PlotContextMenu.Controller="{Binding Controller, RelativeSource={RelativeSource Self}}".
	/// </summary>
	public static class PlotContextMenu
	{
		public static readonly DependencyProperty ControllerProperty = DependencyProperty.RegisterAttached("Controller", typeof(IPlotController), typeof(PlotContextMenu),
			new PropertyMetadata(null, OnControllerChanged));

		public static IPlotController GetController(DependencyObject element)
		{
			return (IPlotController)element.GetValue(ControllerProperty);
		}

		public static void SetController(DependencyObject element, IPlotController value)
		{
			element.SetValue(ControllerProperty, value);
		}

		static void OnControllerChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
		{
			// Controllers of any other IPlotController type get no context menu handler.
			var controller = e.NewValue as ChartModelPlotController;
			if (controller != null)
			{
				// one handler per controller, whichever of its views asks
				controller.ContextMenuRequested -= Controller_ContextMenuRequested;
				controller.ContextMenuRequested += Controller_ContextMenuRequested;
			}
		}

		static void Controller_ContextMenuRequested(object sender, ChartModelPlotContextMenuEventArgs e)
		{
			// Nothing to offer, so no menu is shown.
			if (e.Items.Count == 0)
				return;

			// the clicked PlotView holds the mouse capture while it hands the click to its controller
			var target = Mouse.Captured as UIElement;
			var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.MousePoint };
			foreach (var item in e.Items)
			{
				// Each item is itself the command; the controller's selection goes along as its
				// parameter.
				menu.Items.Add(new MenuItem { Header = item.Title, IsChecked = item.IsChecked, CommandParameter = e.Selection, Command = item });
			}

			// opened when the button is released, as context menus are, so the release does not pick an item
			if (target != null && Mouse.RightButton == MouseButtonState.Pressed)
			{
				// Declared before assignment so the handler can remove itself, opening the menu on
				// the first release only.
				MouseButtonEventHandler open = null;
				open = (s, a) =>
				{
					target.PreviewMouseRightButtonUp -= open;
					menu.IsOpen = true;
				};
				target.PreviewMouseRightButtonUp += open;
			}
			else
				menu.IsOpen = true;
		}
	}
}
