using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using Velsavel.Data;
using Velsavel.Data.Charting;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Models
{
    /// <summary>
    /// A chart of sensor readings: one SensorLineSeries per SensorChartTrace over a time axis (local time), a y axis per kind of value
    /// (Moisture, Value on the left; Temperature, Rainfall on the right), static lines and notes. Readings are shown in the units of
    /// its ValueUnitConverters.
    /// </summary>
    public class ChartModel : PlotModel
    {
        /// <summary>
        /// Order matters: UpdateAxes keeps it, and only the first axis present draws major
        /// gridlines. Moisture and Value go on the left, the others on the right.
        /// </summary>
        static readonly string[] AxisKeys = { "Moisture", "Value", "Temperature", "Rainfall" };
        static readonly TimeSpan DefaultSpan = TimeSpan.FromDays(7);
        /// <summary>
        /// Bounds used to load all of a sensor's readings.
        /// </summary>
        static readonly DateTime AllFrom = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        static readonly DateTime AllTo = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

        readonly DateTimeAxis xAxis;
        ChartProfile profile;
        ValueUnitConverters converters = ValueUnitConverters.Default;
        bool axesYZoomOnHover;
        DateTime? fromUtc;
        DateTime? toUtc;
        /// <summary>
        /// True while this class zooms or resets an axis itself. The AxisChanged handlers then skip
        /// it, so it is not stored as the user's pan or zoom.
        /// </summary>
        bool settingRange;

        /// <summary>Raised after the series' points were reloaded.</summary>
        public event EventHandler ChartDataUpdated;

        /// <summary>Raised when the user pans or zooms an axis (FromUtc/ToUtc, Preferences.Axes changed).</summary>
        public event EventHandler ChartPreferencesChanged;

        public ObservableCollection<ISensorSeries> SensorSeries { get; private set; }

        public ObservableCollection<IStaticLine> StaticLines { get; private set; }

        /// <summary>The sensor values not on the chart, filled by UpdateUnusedSensorTraces.</summary>
        public ObservableCollection<UnusedSensorSeries> UnusedSensorTraces { get; private set; }

        public ChartModel()
        {
            SensorSeries = new ObservableCollection<ISensorSeries>();
            StaticLines = new ObservableCollection<IStaticLine>();
            UnusedSensorTraces = new ObservableCollection<UnusedSensorSeries>();

            xAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 0)
            };
#pragma warning disable CS0618
            // OxyPlot marks AxisChanged obsolete, but it is still raised on pan, zoom and reset,
            // hence the suppressed warning.
            xAxis.AxisChanged += XAxis_AxisChanged;
#pragma warning restore CS0618
            Axes.Add(xAxis);
            Legends.Add(new Legend
            {
                LegendPlacement = LegendPlacement.Outside,
                LegendPosition = LegendPosition.BottomCenter,
                LegendOrientation = LegendOrientation.Horizontal
            });
            // With no series this adds a Moisture axis, so the plot always has a y axis.
            UpdateAxes();
        }

        /// <summary>The stored chart; setting it reads its ChartPreferences into Preferences.</summary>
        public ChartProfile Profile
        {
            get { return profile; }
            set
            {
                profile = value;
                // The x axis is excluded because its range is kept in fromUtc/toUtc, not in
                // Preferences.Axes.
                Preferences = value != null ? value.GetPreferences<ChartPreferences>() : null;
                lock (SyncRoot)
                {
                    // SyncRoot is the lock OxyPlot takes while rendering, so axes are not changed
                    // mid-draw.
                    foreach (var axis in Axes.Where(q => q != xAxis))
                        ApplyAxisPreferences(axis);
                }
            }
        }

        public ChartPreferences Preferences { get; private set; }

        /// <summary>Whether the y axes zoom and pan when the mouse is over them (on the plot area the wheel zooms time only).</summary>
        public bool AxesYZoomOnHover
        {
            get { return axesYZoomOnHover; }
            set
            {
                axesYZoomOnHover = value;
                UpdateAxes();
            }
        }

        public int SensorTraceCount { get { return SensorSeries.Count; } }

        /// <summary>The start of the time axis, UTC; null when it shows all readings.</summary>
        public DateTime? FromUtc { get { return fromUtc; } }

        /// <summary>The end of the time axis, UTC; null when it shows all readings.</summary>
        public DateTime? ToUtc { get { return toUtc; } }

        /// <summary>The start of the time axis in local time (a week before To when it shows all readings).</summary>
        public DateTime From { get { return (fromUtc ?? ToUtcOrLatest().Subtract(DefaultSpan)).ToLocalTime(); } }

        /// <summary>The end of the time axis in local time (the newest reading, or now, when it shows all readings).</summary>
        public DateTime To { get { return ToUtcOrLatest().ToLocalTime(); } }

        /// <summary>Whether the time axis reaches the newest reading.</summary>
        public bool IsXAxisOnLatest
        {
            get
            {
                var latest = GetLatestDataTime();
                // Allows the end to fall up to a second short of the newest reading, since axis
                // ends read back from the axis's double value may not match it exactly. No range
                // or no readings also counts as on the latest.
                return toUtc == null || latest == null || toUtc.Value >= latest.Value.AddSeconds(-1);
            }
        }

        public void SetUnitConverters(ValueUnitConverters unitConverters)
        {
            // Points are stored already converted, so the readings are reloaded and the axes
            // relabelled with the new units.
            converters = unitConverters ?? ValueUnitConverters.Default;
            if (SensorSeries.Count > 0)
                LoadSeries(SensorSeries.Cast<SensorLineSeries>());
            UpdateAxes();
        }

        /// <summary>The time of the newest reading on the chart, UTC, or null when it has none.</summary>
        public DateTime? GetLatestDataTime()
        {
            // Max over nullable values gives null when there are no series or none has readings.
            return SensorSeries.Cast<SensorLineSeries>().Max(q => q.LatestDataTimeUtc);
        }

        /// <summary>
        /// Shows fromUtc to toUtc on the time axis. Null, null ends it at the newest reading keeping its span (a week when it has none);
        /// one null is the other's end keeping the span. Null, null before the chart has readings leaves the axis unset, so adding sensors puts it on the newest.
        /// </summary>
        public void SetXAxisRange(DateTime? fromUtc, DateTime? toUtc)
        {
            // With no readings there is nothing to anchor to, so the axis is reset. AddSensors
            // then sets the range once readings exist.
            if (fromUtc == null && toUtc == null && GetLatestDataTime() == null)
            {
                this.fromUtc = null;
                this.toUtc = null;
                lock (SyncRoot)
                {
                    settingRange = true;
                    xAxis.Reset();
                    settingRange = false;
                }
                return;
            }

            if (fromUtc == null || toUtc == null)
            {
                // Keeps the current span. For example, a current range of 14 days with only
                // fromUtc passed gives toUtc = fromUtc + 14 days.
                var span = this.fromUtc != null && this.toUtc != null && this.toUtc > this.fromUtc ? this.toUtc.Value - this.fromUtc.Value : DefaultSpan;
                if (fromUtc == null && toUtc == null)
                    toUtc = GetLatestDataTime() ?? DateTime.UtcNow;
                if (fromUtc == null)
                    fromUtc = AsUtc(toUtc.Value) - span;
                else
                    toUtc = AsUtc(fromUtc.Value) + span;
            }

            this.fromUtc = AsUtc(fromUtc.Value);
            this.toUtc = AsUtc(toUtc.Value);
            lock (SyncRoot)
            {
                settingRange = true;
                // The axis works in local time, matching points loaded with ToLocalTime.
                xAxis.Zoom(DateTimeAxis.ToDouble(this.fromUtc.Value.ToLocalTime()), DateTimeAxis.ToDouble(this.toUtc.Value.ToLocalTime()));
                settingRange = false;
            }
        }

        public List<SensorChartTrace> GetSensorTraces()
        {
            return SensorSeries.Select(q => q.ChartTrace).ToList();
        }

        public List<StaticChartTrace> GetStaticLines()
        {
            return StaticLines.Select(q => q.ChartTrace).ToList();
        }

        public List<TextAnnotation> GetTextAnnotations()
        {
            lock (SyncRoot)
            {
                return Annotations.OfType<TextAnnotation>().Where(q => q.Tag is ChartAnnotation).ToList();
            }
        }

        /// <summary>Adds a series per trace, its points the sensor's stored readings at the trace's DataIndex.</summary>
        public void AddSensors(IEnumerable<SensorChartTrace> traces)
        {
            // Readings are loaded before taking the lock, so database reads don't hold up
            // rendering.
            var added = traces.Select(q => new SensorLineSeries(q)).ToList();
            LoadSeries(added);
            lock (SyncRoot)
            {
                foreach (var series in added)
                {
                    Series.Add(series);
                    SensorSeries.Add(series);
                    // Matched by Uid and DataIndex, since the unused entries are separate trace
                    // objects.
                    foreach (var unused in UnusedSensorTraces.Where(q => IsTrace(q.ChartTrace, series.ChartTrace)).ToList())
                        UnusedSensorTraces.Remove(unused);
                }
            }
            UpdateAxes();

            // The first readings on a chart with no range put the axis on the newest week.
            if (fromUtc == null && toUtc == null && GetLatestDataTime() != null)
                SetXAxisRange(null, null);
        }

        public void AddSensor(SensorChartTrace trace)
        {
            AddSensors(new[] { trace });
        }

        public void RemoveSensor(SensorChartTrace trace)
        {
            lock (SyncRoot)
            {
                foreach (var series in SensorSeries.Where(q => q.ChartTrace == trace).ToList())
                {
                    Series.Remove((SensorLineSeries)series);
                    SensorSeries.Remove(series);
                    // One unused entry is added back per removed series.
                    UnusedSensorTraces.Add(new UnusedSensorSeries(trace));
                }
            }
            UpdateAxes();
        }

        /// <summary>Lists the sensors' values (sensor and data index) that are not on the chart in UnusedSensorTraces.</summary>
        public void UpdateUnusedSensorTraces()
        {
            List<SensorProfile> profiles;
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                profiles = db.Select<SensorProfile>();
            }

            UnusedSensorTraces.Clear();
            // Sensors without a data type are skipped; the list is sorted by name.
            foreach (var sensor in profiles.Where(q => q.GetDataType() != null).OrderBy(q => q.Name))
            {
                foreach (var index in SensorChartTrace.GetDataIndices(sensor))
                {
                    var trace = new SensorChartTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = index }, sensor);
                    if (!SensorSeries.Any(q => IsTrace(q.ChartTrace, trace)))
                        UnusedSensorTraces.Add(new UnusedSensorSeries(trace));
                }
            }
        }

        /// <summary>Reloads every series' points.</summary>
        public void RefreshSensorSeries()
        {
            RefreshSensorSeries(null);
        }

        /// <summary>Reloads the points of the series of the given sensors (all series when null).</summary>
        public void RefreshSensorSeries(IEnumerable<SensorProfile> profiles)
        {
            var series = SensorSeries.Cast<SensorLineSeries>();
            if (profiles != null)
                series = series.Where(q => profiles.Any(p => p.Uid == q.ChartTrace.Uid));
            LoadSeries(series.ToList());
            // Raised even when no series matched.
            ChartDataUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void AddStaticLine(StaticChartTrace trace)
        {
            var line = new StaticLineAnnotation(trace);
            lock (SyncRoot)
            {
                Annotations.Add(line);
                StaticLines.Add(line);
            }
        }

        public void RemoveStaticLine(StaticChartTrace trace)
        {
            lock (SyncRoot)
            {
                foreach (var line in StaticLines.Where(q => q.ChartTrace == trace).ToList())
                {
                    Annotations.Remove((StaticLineAnnotation)line);
                    StaticLines.Remove(line);
                }
            }
        }

        public void AddAnnotations(IEnumerable<ChartAnnotation> annotations)
        {
            foreach (var annotation in annotations)
                AddAnnotation(annotation);
        }

        /// <summary>Shows the note at its time and YPosition, in place of a shown note with the same Id.</summary>
        public void AddAnnotation(ChartAnnotation annotation)
        {
            lock (SyncRoot)
            {
                // An Id of 0 is never matched, so each note with Id 0 is added alongside the
                // others.
                if (annotation.Id != 0)
                    RemoveAnnotation(annotation);
                Annotations.Add(new TextAnnotation
                {
                    Text = annotation.Content,
                    TextPosition = new DataPoint(DateTimeAxis.ToDouble(VelsavelDataDateTimeConverter.FromSensorDataTimestampUtc(annotation.Timestamp).ToLocalTime()), annotation.YPosition),
                    YAxisKey = GetNoteAxisKey(annotation),
                    Tag = annotation
                });
            }
        }

        /// <summary>Removes the shown note with the annotation's Id.</summary>
        public void RemoveAnnotation(ChartAnnotation annotation)
        {
            lock (SyncRoot)
            {
                // GetTextAnnotations returns a copy, so removing while enumerating is allowed; the
                // nested lock on the same object is reentrant.
                foreach (var note in GetTextAnnotations().Where(q => ((ChartAnnotation)q.Tag).Id == annotation.Id))
                    Annotations.Remove(note);
            }
        }

        /// <summary>
        /// Writes the readings of the chart's series between from and to as CSV (see CSV.md): a row per reading time, a column per series,
        /// in the culture's number format and list separator. The options add the chart row, the sensor UID in each heading and a UID row.
        /// </summary>
        public void ExportChartToStream(Stream stream, DateTime from, DateTime to, CultureInfo culture, bool includeSiteDetailsRow, bool includeSensorUIDHeadings, bool includeSensorUIDRow)
        {
            var separator = culture.TextInfo.ListSeparator;
            var traces = GetSensorTraces();
            // Sorted by timestamp, so rows come out in time order and readings of different series
            // at the same time share a row. For example, A at t1 and t2 with B at t2 gives t1:
            // a1,(empty) and t2: a2,b2.
            var rows = new SortedDictionary<int, double?[]>();
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                for (int i = 0; i < traces.Count; i++)
                {
                    foreach (var reading in db.ListSensorRecords(traces[i].Profile, from, to))
                    {
                        double?[] row;
                        if (!rows.TryGetValue(reading.Timestamp, out row))
                            rows[reading.Timestamp] = row = new double?[traces.Count];
                        // A second reading of the same series at the same timestamp overwrites the
                        // first.
                        row[i] = traces[i].GetValue(reading, converters);
                    }
                }
            }

            // UTF-8 without a BOM, CRLF line endings; leaveOpen is true, so the caller's stream
            // stays open after the writer is disposed.
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { NewLine = "\r\n" })
            {
                if (includeSiteDetailsRow)
                    WriteCsvRow(writer, separator, new[] { "Chart", Title });

                WriteCsvRow(writer, separator, new[] { "Date" }.Concat(traces.Select(q => GetCsvHeading(q, includeSensorUIDHeadings))));

                if (includeSensorUIDRow)
                    WriteCsvRow(writer, separator, new[] { "UID" }.Concat(traces.Select(q => q.Uid)));

                foreach (var row in rows)
                {
                    // Dates use a fixed invariant format; numbers use the culture's decimal mark,
                    // rounded to 6 places.
                    var time = VelsavelDataDateTimeConverter.FromSensorDataTimestampUtc(row.Key).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    WriteCsvRow(writer, separator, new[] { time }.Concat(row.Value.Select(q => q.HasValue ? Math.Round(q.Value, 6).ToString(culture) : "")));
                }
            }
        }

        string GetCsvHeading(SensorChartTrace trace, bool includeUid)
        {
            var dataType = trace.Profile.DataTypeShortName;
            if (!string.IsNullOrEmpty(trace.Profile.DataTypeTag))
                dataType += ":" + trace.Profile.DataTypeTag;
            // For example "Name Value (unit) Short:Tag [Uid]".
            var heading = string.Format("{0} {1} ({2}) {3}", trace.Profile.Name, trace.ValueName, trace.GetUnit(converters), dataType);
            return includeUid ? heading + " [" + trace.Uid + "]" : heading;
        }

        static void WriteCsvRow(TextWriter writer, string separator, IEnumerable<string> cells)
        {
            writer.WriteLine(string.Join(separator, cells.Select(q =>
            {
                q = q ?? "";
                // A cell holding the separator, a quote or a line break is quoted with inner
                // quotes doubled, so a"b becomes "a""b".
                return q.Contains(separator) || q.Contains("\"") || q.Contains("\n") || q.Contains("\r") ? "\"" + q.Replace("\"", "\"\"") + "\"" : q;
            })));
        }

        /// <summary>A colour name (as OxyColors has it), #hex or r,g,b; automatic when empty or unknown.</summary>
        internal static OxyColor ToOxyColor(string colour)
        {
            if (string.IsNullOrWhiteSpace(colour))
                return OxyColors.Automatic;
            // Case-insensitive lookup of OxyColors' static fields, so "red" gives OxyColors.Red;
            // anything else goes to OxyColor.Parse.
            var named = typeof(OxyColors).GetField(colour.Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (named != null)
                return (OxyColor)named.GetValue(null);
            try
            {
                return OxyColor.Parse(colour);
            }
            catch (FormatException)
            {
                return OxyColors.Automatic;
            }
        }

        static bool IsTrace(SensorChartTrace a, SensorChartTrace b)
        {
            // Same Uid and DataIndex count as the same trace; colour is ignored.
            return a.Uid == b.Uid && a.DataIndex == b.DataIndex;
        }

        /// <summary>Times read from the database or preferences without a kind are UTC.</summary>
        static DateTime AsUtc(DateTime time)
        {
            // Local times are converted; UTC times are unchanged.
            return time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime();
        }

        DateTime ToUtcOrLatest()
        {
            return toUtc ?? GetLatestDataTime() ?? DateTime.UtcNow;
        }

        void LoadSeries(IEnumerable<SensorLineSeries> series)
        {
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                foreach (var item in series)
                {
                    // The whole history is reloaded each time.
                    var readings = db.ListSensorRecords(item.ChartTrace.Profile, AllFrom, AllTo);
                    var points = new List<DataPoint>();
                    foreach (var reading in readings)
                    {
                        var value = item.ChartTrace.GetValue(reading, converters);
                        // Readings with no value for this trace are skipped, not plotted as zero.
                        if (value.HasValue)
                            points.Add(new DataPoint(DateTimeAxis.ToDouble(reading.DataDateTimeUtc.ToLocalTime()), value.Value));
                    }

                    // Points are built outside the lock and swapped in under it.
                    lock (SyncRoot)
                    {
                        item.Points.Clear();
                        item.Points.AddRange(points);
                        // Counts every reading, including those skipped for having no value.
                        item.LatestDataTimeUtc = readings.Count > 0 ? readings.Max(q => q.DataDateTimeUtc) : (DateTime?)null;
                    }
                }
            }
        }

        /// <summary>A y axis per kind of value on the chart (Moisture when none), left ones first; notes on the axis of their series.</summary>
        void UpdateAxes()
        {
            lock (SyncRoot)
            {
                var keys = AxisKeys.Where(k => SensorSeries.Any(s => s.ChartTrace.ValueName == k)).ToList();
                if (keys.Count == 0)
                    keys.Add(AxisKeys[0]);

                var axes = new List<Axis>();
                int left = 0, right = 0;
                foreach (var key in keys)
                {
                    // An existing axis is reused so its current zoom is kept; only new axes get
                    // the stored range.
                    var axis = Axes.FirstOrDefault(q => q.Key == key);
                    if (axis == null)
                    {
                        axis = new LinearAxis
                        {
                            Key = key,
                            Position = key == "Moisture" || key == "Value" ? AxisPosition.Left : AxisPosition.Right,
                            MajorGridlineStyle = key == keys[0] ? LineStyle.Solid : LineStyle.None,
                            MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 0)
                        };
#pragma warning disable CS0618
                        axis.AxisChanged += YAxis_AxisChanged;
#pragma warning restore CS0618
                        ApplyAxisPreferences(axis);
                    }
                    // Tiers count per side, so axes on the same side stack: Moisture 0, Value 1 on
                    // the left.
                    axis.PositionTier = axis.Position == AxisPosition.Left ? left++ : right++;
                    var trace = SensorSeries.Select(q => q.ChartTrace).FirstOrDefault(q => q.ValueName == key);
                    axis.Title = key;
                    axis.Unit = trace != null ? trace.GetUnit(converters) : null;
                    axis.IsZoomEnabled = axesYZoomOnHover;
                    axis.IsPanEnabled = axesYZoomOnHover;
                    axes.Add(axis);
                }

                // Rebuilt so axes of kinds no longer shown are dropped and the order follows
                // AxisKeys.
                Axes.Clear();
                Axes.Add(xAxis);
                foreach (var axis in axes)
                    Axes.Add(axis);

                // Series may have been added or removed, so each note's axis is looked up again.
                foreach (var note in GetTextAnnotations())
                    note.YAxisKey = GetNoteAxisKey((ChartAnnotation)note.Tag);
            }
        }

        string GetNoteAxisKey(ChartAnnotation annotation)
        {
            var series = SensorSeries.FirstOrDefault(q => q.ChartTrace.Profile.Id == annotation.SensorId && q.ChartTrace.DataIndex == annotation.DataIndex);
            return series != null ? series.ChartTrace.ValueName : null;
        }

        void ApplyAxisPreferences(Axis axis)
        {
            double[] range;
            if (Preferences == null || Preferences.Axes == null || !Preferences.Axes.TryGetValue(axis.Key, out range) || range == null || range.Length != 2)
                return;

            // Zoom does nothing while IsZoomEnabled is false, so zoom is enabled for the call and
            // then restored.
            var zoomEnabled = axis.IsZoomEnabled;
            settingRange = true;
            axis.IsZoomEnabled = true;
            axis.Zoom(range[0], range[1]);
            axis.IsZoomEnabled = zoomEnabled;
            settingRange = false;
        }

        void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (settingRange)
                return;

            // A reset means the axis shows all readings, hence the null range.
            if (e.ChangeType == AxisChangeTypes.Reset)
            {
                fromUtc = null;
                toUtc = null;
            }
            else
            {
                // The axis value is local time; it is stored as UTC.
                fromUtc = ChartConfig.OxyPlotOAToDateTimeConverter(xAxis.ActualMinimum).ToUniversalTime();
                toUtc = ChartConfig.OxyPlotOAToDateTimeConverter(xAxis.ActualMaximum).ToUniversalTime();
            }
            ChartPreferencesChanged?.Invoke(this, EventArgs.Empty);
        }

        void YAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (settingRange)
                return;

            var axis = (Axis)sender;
            if (Preferences == null)
                Preferences = new ChartPreferences();
            if (Preferences.Axes == null)
                Preferences.Axes = new Dictionary<string, double[]>();
            // A reset drops the stored range, so the axis autoscales when next applied.
            if (e.ChangeType == AxisChangeTypes.Reset)
                Preferences.Axes.Remove(axis.Key);
            else
                Preferences.Axes[axis.Key] = new[] { axis.ActualMinimum, axis.ActualMaximum };
            ChartPreferencesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>A StaticChartTrace drawn as a horizontal line with its name, on the chart's first y axis.</summary>
    public class StaticLineAnnotation : LineAnnotation, IStaticLine
    {
        public StaticChartTrace ChartTrace { get; private set; }

        public StaticLineAnnotation(StaticChartTrace chartTrace)
        {
            ChartTrace = chartTrace;
            Type = LineAnnotationType.Horizontal;
            Y = chartTrace.YValue;
            Text = chartTrace.Name;
            var colour = ChartModel.ToOxyColor(chartTrace.Colour);
            // An automatic colour leaves the annotation's default line colour.
            if (!colour.IsAutomatic())
                Color = colour;
        }
    }
}
