using OxyPlot;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// What a click on a chart hit: the element (a note, a series, or null for the chart) and the clicked point in data values, if it is on the plot.
    /// </summary>
    public class ChartModelPlotSelection
    {
        public Element Element { get; set; }
        public DataPoint? Position { get; set; }
    }
}
