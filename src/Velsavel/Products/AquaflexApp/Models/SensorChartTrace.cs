using System;
using OxyPlot.Series;
using Velsavel.Data;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Models
{
    /// <summary>
    /// A sensor's value on a chart: the sensor, which of its values (DataIndex: for AquaflexData 0 moisture, 1 temperature; single-value readings 0) and the colour.
    /// </summary>
    public class SensorChartTrace
    {
        public SensorProfile Profile { get; private set; }
        public string Uid { get; private set; }
        public int DataIndex { get; private set; }
        public string Colour { get; set; }

        public SensorChartTrace(ChartProfileTrace trace, SensorProfile profile)
        {
            Profile = profile;
            // Without a profile the trace keeps the Uid it was saved with; ValueName and the
            // series built from a trace read Profile, so those need one.
            Uid = profile != null ? profile.Uid : trace.Uid;
            DataIndex = trace.DataIndex;
            Colour = trace.Colour;
        }

        /// <summary>The value's name, also the key of the y axis it is drawn on.</summary>
        internal string ValueName
        {
            get
            {
                var type = Profile.GetDataType();
                // The type check is exact, so a subclass of AquaflexData or DepthData falls
                // through to "Value".
                if (type == typeof(AquaflexData))
                    return DataIndex == 1 ? "Temperature" : "Moisture";
                if (type == typeof(DepthData))
                    return "Rainfall";
                return "Value";
            }
        }

        internal string GetUnit(ValueUnitConverters converters)
        {
            // These cases must match the strings ValueName returns; any other value name has no
            // unit.
            switch (ValueName)
            {
                case "Moisture":
                    return "%";
                case "Temperature":
                    // Any temperature unit other than Fahrenheit is shown as °C.
                    return converters.TemperatureUnit == ValueUnitConverters.Fahrenheit ? "°F" : "°C";
                case "Rainfall":
                    return converters.RainfallUnit;
                default:
                    return "";
            }
        }

        /// <summary>The reading's value at DataIndex in the converters' units, or null when the reading has no such value.</summary>
        internal double? GetValue(ISensorData reading, ValueUnitConverters converters)
        {
            var aquaflex = reading as AquaflexData;
            if (aquaflex != null)
            {
                if (DataIndex == 0)
                    return aquaflex.Moisture;
                if (DataIndex == 1)
                    return converters.TemperatureConvert(aquaflex.Temperature);
                return null;
            }

            var single = reading as GenericSingleValueData;
            if (single == null || DataIndex != 0)
                return null;
            // Only rainfall is converted; other single values are plotted as stored.
            return single is DepthData ? converters.RainfallConvert(single.Value) : single.Value;
        }

        /// <summary>The data indices a sensor's readings have.</summary>
        internal static int[] GetDataIndices(SensorProfile profile)
        {
            // Keep in step with GetValue, which gives a value only for these indices.
            return profile.GetDataType() == typeof(AquaflexData) ? new[] { 0, 1 } : new[] { 0 };
        }
    }

    /// <summary>A sensor's series on a chart.</summary>
    public interface ISensorSeries
    {
        SensorChartTrace ChartTrace { get; }
    }

    /// <summary>A sensor value that is not on the chart yet, offered by the chart's edit view.</summary>
    public class UnusedSensorSeries
    {
        public SensorChartTrace ChartTrace { get; private set; }
        public string Title { get; private set; }

        public UnusedSensorSeries(SensorChartTrace chartTrace)
        {
            ChartTrace = chartTrace;
            Title = chartTrace.Profile.Name + " " + chartTrace.ValueName;
        }
    }

    /// <summary>The line of a sensor's readings at its trace's DataIndex.</summary>
    public class SensorLineSeries : LineSeries, ISensorSeries
    {
        public SensorChartTrace ChartTrace { get; private set; }

        /// <summary>The time of the newest reading loaded, UTC.</summary>
        internal DateTime? LatestDataTimeUtc { get; set; }

        public SensorLineSeries(SensorChartTrace chartTrace)
        {
            ChartTrace = chartTrace;
            Title = chartTrace.Profile.Name + " " + chartTrace.ValueName;
            // Traces of the same value share one y axis, e.g. the moisture of two sensors.
            YAxisKey = chartTrace.ValueName;
            Color = ChartModel.ToOxyColor(chartTrace.Colour);
        }
    }
}
