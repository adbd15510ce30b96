using System;
using System.Collections.Generic;
using Velsavel.Data.Charting;

namespace Velsavel.Data.Args
{
    /// <summary>
    /// A right click on a chart: the context menu items for what was hit, each to be run with Selection.
    /// </summary>
    public class ChartModelPlotContextMenuEventArgs : EventArgs
    {
        public List<OxyPlotCustomCommand<ChartModelPlotSelection>> Items { get; private set; }
        public ChartModelPlotSelection Selection { get; private set; }

        public ChartModelPlotContextMenuEventArgs(List<OxyPlotCustomCommand<ChartModelPlotSelection>> items, ChartModelPlotSelection selection)
        {
            Items = items;
            Selection = selection;
        }
    }
}
