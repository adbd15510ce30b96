using System;
using System.Collections.Generic;
using System.Text.Json;
using SQLite;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A saved chart: its sensor traces and static lines kept as JSON text, and its ChartPreferences.
    /// </summary>
    public class ChartProfile
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Name { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Modified { get; set; }
        public int? UserProfileId { get; set; }

        public string Preferences { get; set; }
        public DateTime? PreferencesModified { get; set; }
        public string PreferencesType { get; set; }

        public string SensorTracesInfo { get; set; }
        public string StaticTracesInfo { get; set; }

        public List<ChartProfileTrace> GetSensorTraces()
        {
            return FromText<ChartProfileTrace>(SensorTracesInfo);
        }

        public List<ChartProfileStaticTrace> GetStaticTraces()
        {
            return FromText<ChartProfileStaticTrace>(StaticTracesInfo);
        }

        public void AddSensorTrace(ChartProfileTrace trace)
        {
            var traces = GetSensorTraces();
            traces.Add(trace);
            SensorTracesInfo = JsonSerializer.Serialize(traces);
        }

        public void AddStaticTrace(ChartProfileStaticTrace trace)
        {
            var traces = GetStaticTraces();
            traces.Add(trace);
            StaticTracesInfo = JsonSerializer.Serialize(traces);
        }

        public T GetPreferences<T>() where T : class
        {
            return string.IsNullOrWhiteSpace(Preferences) ? null : JsonSerializer.Deserialize<T>(Preferences);
        }

        public void SetPreferences<T>(T preferences) where T : class
        {
            Preferences = preferences == null ? null : JsonSerializer.Serialize(preferences);
            PreferencesType = typeof(T).Name;
            PreferencesModified = DateTime.UtcNow;
        }

        static List<T> FromText<T>(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? new List<T>() : JsonSerializer.Deserialize<List<T>>(text);
        }
    }

    /// <summary>A sensor on a chart: the sensor's Id and Uid, which of its values (DataIndex) and the colour.</summary>
    public class ChartProfileTrace
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int DataIndex { get; set; }
        public string Colour { get; set; }
    }

    /// <summary>A horizontal line on a chart.</summary>
    public class ChartProfileStaticTrace
    {
        public string Name { get; set; }
        public double YValue { get; set; }
        public string Colour { get; set; }
    }

    /// <summary>A chart's view settings: the x-axis range, the y axes the user zoomed and where it was imported from.</summary>
    public class ChartPreferences
    {
        public string ImportId { get; set; }
        public DateTime? FromUtc { get; set; }
        public DateTime? ToUtc { get; set; }

        /// <summary>The zoomed y axes: axis key to its shown [minimum, maximum].</summary>
        public Dictionary<string, double[]> Axes { get; set; }
    }

    /// <summary>A note on a sensor's trace at a time (UTC unix seconds) and height.</summary>
    public class ChartAnnotation
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int? SensorId { get; set; }
        public int DataIndex { get; set; }
        public int ChartId { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Modified { get; set; }
        public int Timestamp { get; set; }
        public double YPosition { get; set; }
        public string Content { get; set; }
    }

    /// <summary>A logger station (SI.177).</summary>
    public class StationProfile
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string UID { get; set; }
        public string Name { get; set; }
        public string ProductCode { get; set; }
        public DateTime? LastContactTimeUtc { get; set; }
        public DateTime? LatestDataTimeUtc { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>One row per schema version the database has been brought to.</summary>
    public class DatabaseInformation
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public double VersionNumber { get; set; }
        public DateTime Created { get; set; }
    }
}
