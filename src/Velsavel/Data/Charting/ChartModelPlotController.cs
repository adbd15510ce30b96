using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Velsavel.Data.Args;
using Velsavel.Products.AquaflexApp.Models;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// The chart's mouse handling. A right click hit-tests the model and raises ContextMenuRequested with the items for what was hit
    /// (a note, a series, or the chart) and the selection to run them with; the view shows the items. On a ChartModel's plot area
    /// the wheel zooms the time axis only, a y axis zooms when the mouse is over it.
    /// </summary>
    public class ChartModelPlotController : PlotController
    {
        const double HitTolerance = 10;

        public List<OxyPlotCustomCommand<ChartModelPlotSelection>> AnnotationContextMenuItems { get; set; }
        public List<OxyPlotCustomCommand<ChartModelPlotSelection>> SeriesContextMenuItems { get; set; }
        public List<OxyPlotCustomCommand<ChartModelPlotSelection>> ChartContextMenuItems { get; set; }

        /// <summary>Raised by a right click on the plot: the items to offer and the selection each runs with.</summary>
        public event EventHandler<ChartModelPlotContextMenuEventArgs> ContextMenuRequested;

        public ChartModelPlotController()
        {
            this.BindMouseDown(OxyMouseButton.Right, new DelegatePlotCommand<OxyMouseDownEventArgs>((view, controller, args) => OnContextMenu(view, args)));
            this.BindMouseWheel(new DelegatePlotCommand<OxyMouseWheelEventArgs>((view, controller, args) => OnMouseWheel(view, controller, args, false)));
            this.BindMouseWheel(OxyModifierKeys.Control, new DelegatePlotCommand<OxyMouseWheelEventArgs>((view, controller, args) => OnMouseWheel(view, controller, args, true)));
        }

        void OnContextMenu(IPlotView view, OxyMouseDownEventArgs args)
        {
            var model = view.ActualModel;
            if (model == null)
                return;

            var selection = new ChartModelPlotSelection();
            var items = ChartContextMenuItems;
            lock (model.SyncRoot)
            {
                var hit = model.HitTest(new HitTestArguments(args.Position, HitTolerance)).FirstOrDefault(q => q.Element is TextAnnotation || q.Element is Series);
                if (hit != null && hit.Element is TextAnnotation)
                {
                    items = AnnotationContextMenuItems;
                    selection.Element = hit.Element;
                    selection.Position = ((TextAnnotation)hit.Element).TextPosition;
                }
                else if (hit != null)
                {
                    items = SeriesContextMenuItems;
                    selection.Element = hit.Element;
                    if (hit.Element is XYAxisSeries)
                        selection.Position = ((XYAxisSeries)hit.Element).InverseTransform(hit.NearestHitPoint);
                }
                else if (model.PlotArea.Contains(args.Position) && model.DefaultXAxis != null && model.DefaultYAxis != null)
                {
                    selection.Position = Axis.InverseTransform(args.Position, model.DefaultXAxis, model.DefaultYAxis);
                }
            }

            args.Handled = true;
            ContextMenuRequested?.Invoke(this, new ChartModelPlotContextMenuEventArgs(items ?? new List<OxyPlotCustomCommand<ChartModelPlotSelection>>(), selection));
        }

        void OnMouseWheel(IPlotView view, IController controller, OxyMouseWheelEventArgs args, bool fine)
        {
            var model = view.ActualModel as ChartModel;
            if (model == null || !model.PlotArea.Contains(args.Position))
            {
                (fine ? PlotCommands.ZoomWheelFine : PlotCommands.ZoomWheel).Execute(view, controller, args);
                return;
            }

            var step = args.Delta * (fine ? 0.0001 : 0.001);
            var factor = step > 0 ? 1 + step : 1 / (1 - step);
            lock (model.SyncRoot)
            {
                foreach (var axis in model.Axes.Where(q => q.IsHorizontal()))
                    axis.ZoomAt(factor, axis.InverseTransform(args.Position.X));
            }
            model.InvalidatePlot(false);
            args.Handled = true;
        }
    }
}
