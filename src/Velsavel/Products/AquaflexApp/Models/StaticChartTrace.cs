namespace Velsavel.Products.AquaflexApp.Models
{
    /// <summary>A horizontal line on a chart at YValue.</summary>
    public class StaticChartTrace
    {
        public string Name { get; set; }
        public double YValue { get; set; }
        public string Colour { get; set; }
    }

    /// <summary>A static line drawn on a chart.</summary>
    public interface IStaticLine
    {
        StaticChartTrace ChartTrace { get; }
    }
}
