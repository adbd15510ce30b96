using System;
using OxyPlot.Axes;

namespace Velsavel.Data.Charting
{
    /// <summary>
    /// How chart x-axis values relate to time: the x axis of a chart holds local times as OxyPlot (OLE automation) day numbers.
    /// </summary>
    public static class ChartConfig
    {
        /// <summary>An x-axis value to the local time it stands for.</summary>
        public static DateTime OxyPlotOAToDateTimeConverter(double value)
        {
            return DateTime.SpecifyKind(DateTimeAxis.ToDateTime(value, TimeSpan.FromMilliseconds(1)), DateTimeKind.Local);
        }

        /// <summary>An x-axis value to the UTC unix seconds a reading or note stores.</summary>
        public static int OxyPlotOAToTimestampConverter(double value)
        {
            return VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(OxyPlotOAToDateTimeConverter(value));
        }
    }
}
