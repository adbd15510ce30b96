/*
 * Tests the app's charts against a fresh SQLite database in a temp folder. xUnit builds a new
 * instance for each test, so the constructor makes a new folder and database, stores an Aquaflex
 * sensor with three hourly readings and a manual rain gauge with two, and Dispose deletes the
 * folder. StoreChart saves a chart profile from (sensor, data index) pairs, and LoadChart turns it
 * into a ChartModel, so the tests can cover the edit view model, unit conversion, the X-axis
 * range, notes and CSV export. The shared "VelsavelApp" collection keeps these tests from running
 * in parallel with others in it, since VelsavelApp.Init sets one current app.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OxyPlot.Axes;
using Velsavel;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Windows;
using Xunit;

namespace AquaflexApp.Tests
{
    /// <summary>
    /// Charts over a temp database: an Aquaflex sensor (moisture, temperature) and a manual rain gauge.
    /// </summary>
    [Collection("VelsavelApp")]
    public class ChartTests : IDisposable
    {
        /// <summary>
        /// Every reading is placed relative to this fixed UTC instant. Moisture and temperature are
        /// at T0, +1h and +2h, and rain is at +1h and +3h, so T0+3h is the newest reading overall.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        readonly string folder;
        readonly SensorProfile aquaflex;
        readonly SensorProfile rain;

        public ChartTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "ChartTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var db = new AquacomDatabase(new SQLiteNetDbManager(Path.Combine(folder, "test.db3")), false, false, true, false);
            db.CheckDatabaseAsync(true).Wait();
            // From here on, VelsavelApp.Current.OpenDbConnection opens this test's database, which
            // the helpers and view models below read and write.
            VelsavelApp.Init(folder, db);

            aquaflex = new SensorProfile { Name = "Paddock 3", Uid = "A1B2C3", DataType = "Velsavel.Data.Types.AquaflexData", Created = DateTime.UtcNow };
            // The tag is carried into export headings as "DepthData:raingaugemanual".
            rain = new SensorProfile { Name = "Rain", Uid = "9F0E", DataType = "Velsavel.Data.Types.DepthData", DataTypeTag = "raingaugemanual", Created = DateTime.UtcNow };
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                con.Save(aquaflex);
                con.Save(rain);
                // Data index 0 holds moisture (20, 21.5, 22) and index 1 holds temperature in °C
                // (10, 12, 14), as the Fahrenheit and export checks below show.
                con.InsertSensorData(aquaflex, new ISensorData[]
                {
                    Aquaflex(T0, 20, 10),
                    Aquaflex(T0.AddHours(1), 21.5, 12),
                    Aquaflex(T0.AddHours(2), 22, 14),
                });
                // Rain is stored in metres: 0.002 m is shown as 2 mm and 0.001 m as 1 mm.
                con.InsertSensorData(rain, new ISensorData[]
                {
                    Rain(T0.AddHours(1), 0.002),
                    Rain(T0.AddHours(3), 0.001),
                });
            }
        }

        public void Dispose()
        {
            // An IOException, for example from a file still held open, is swallowed, so a folder
            // may be left behind in temp rather than failing the test.
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        static AquaflexData Aquaflex(DateTime utc, double moisture, double temperature)
        {
            return new AquaflexData { Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(utc), Moisture = moisture, Temperature = temperature };
        }

        static DepthData Rain(DateTime utc, double metres)
        {
            return new DepthData { Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(utc), Value = metres };
        }

        /// <summary>
        /// Chart X values are OxyPlot DateTimeAxis numbers of local time, so expected points are
        /// converted from UTC the same way.
        /// </summary>
        static double X(DateTime utc)
        {
            return DateTimeAxis.ToDouble(utc.ToLocalTime());
        }

        /// <summary>A chart model as ChartViewModel loads a stored profile.</summary>
        ChartModel LoadChart(ChartProfile profile, ValueUnitConverters converters)
        {
            var model = new ChartModel();
            model.SetUnitConverters(converters);
            model.Title = profile.Name;
            model.Profile = profile;
            // A stored range is applied before the sensors are added. Without preferences, the
            // axis is left to the model.
            if (model.Preferences != null)
                model.SetXAxisRange(model.Preferences.FromUtc, model.Preferences.ToUtc);
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                var sensors = con.Select<SensorProfile>();
                // Each trace is matched to its stored sensor by Id. First throws if a trace names
                // a sensor that is not in the database.
                model.AddSensors(profile.GetSensorTraces().Select(q => new SensorChartTrace(q, sensors.First(s => s.Id == q.Id))).ToList());
            }
            return model;
        }

        ChartProfile StoreChart(string name, params (SensorProfile Sensor, int DataIndex)[] traces)
        {
            // Saving gives the profile its Id, which LoadChart and the assertions rely on.
            var profile = new ChartProfile { Name = name, Created = DateTime.UtcNow };
            foreach (var trace in traces)
                profile.AddSensorTrace(new ChartProfileTrace { Id = trace.Sensor.Id, Uid = trace.Sensor.Uid, DataIndex = trace.DataIndex });
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                con.Save(profile);
            }
            return profile;
        }

        [Fact]
        public void EditViewModel_SavesNewChartWithItsTracesAndStaticLine_AndIsValidOnlyWithTitleAndSensor()
        {
            var vm = new ChartProfileEditViewModel(new ChartModel());
            vm.Model.UpdateUnusedSensorTraces();
            // Two sensors give three traces: the Aquaflex at indexes 0 and 1, and the rain gauge
            // at index 0.
            Assert.Equal(3, vm.Model.UnusedSensorTraces.Count);
            Assert.False(vm.IsModelValid);

            vm.Model.Title = "Field";
            // A title alone is not enough; at least one sensor trace is also needed.
            Assert.False(vm.IsModelValid);

            vm.AddSensorCommand.Execute(vm.Model.UnusedSensorTraces.First(q => q.ChartTrace.Uid == "A1B2C3" && q.ChartTrace.DataIndex == 1));
            vm.AddSensorCommand.Execute(vm.Model.UnusedSensorTraces.First(q => q.ChartTrace.Uid == "9F0E"));
            // Adding Aquaflex index 1 and the rain gauge leaves only Aquaflex index 0 on offer.
            Assert.Equal(new[] { "A1B2C3/0" }, vm.Model.UnusedSensorTraces.Select(q => q.ChartTrace.Uid + "/" + q.ChartTrace.DataIndex));
            Assert.True(vm.IsModelValid);

            // A whitespace-only title counts as missing.
            vm.Model.Title = " ";
            Assert.False(vm.IsModelValid);
            vm.Model.Title = "Field";

            vm.NewStaticLine.Name = "Full point";
            vm.NewStaticLine.YValue = 35;
            vm.NewStaticLine.Colour = "Red";
            vm.AddStaticCommand.Execute(vm.NewStaticLine);
            vm.Save();

            Assert.True(vm.Profile.Id > 0);
            ChartProfile stored;
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                stored = con.Select<ChartProfile>(q => q.Id == vm.Profile.Id).Single();
            }
            Assert.Equal("Field", stored.Name);
            // Traces are stored in the order they were added, each keeping the sensor's Id, Uid
            // and data index.
            Assert.Equal(new[] { aquaflex.Id + "/A1B2C3/1", rain.Id + "/9F0E/0" }, stored.GetSensorTraces().Select(q => q.Id + "/" + q.Uid + "/" + q.DataIndex));
            var line = Assert.Single(stored.GetStaticTraces());
            Assert.Equal(("Full point", 35.0, "Red"), (line.Name, line.YValue, line.Colour));

            // removing a sensor offers it again and the saved chart loses it
            vm.RemoveSensorCommand.Execute(vm.Model.SensorSeries.First(q => q.ChartTrace.Uid == "9F0E"));
            Assert.Contains(vm.Model.UnusedSensorTraces, q => q.ChartTrace.Uid == "9F0E");
            vm.Save();
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                Assert.Equal(new[] { "A1B2C3" }, con.Select<ChartProfile>(q => q.Id == vm.Profile.Id).Single().GetSensorTraces().Select(q => q.Uid));
            }
        }

        [Fact]
        public void ChartModel_HoldsStoredReadingsAtDataIndexInChosenUnits_AndFollowsTheNewestReading()
        {
            var profile = StoreChart("Field", (aquaflex, 1), (rain, 0));
            // Temperature in Fahrenheit is C × 9/5 + 32, so 10, 12 and 14 become 50, 53.6 and
            // 57.2. Rain in inches is metres × 39.3701.
            var model = LoadChart(profile, new ValueUnitConverters { TemperatureUnit = ValueUnitConverters.Fahrenheit, RainfallUnit = ValueUnitConverters.Inches });

            var temperature = model.SensorSeries.OfType<SensorLineSeries>().Single(q => q.ChartTrace.Uid == "A1B2C3");
            Assert.Equal(new[] { X(T0), X(T0.AddHours(1)), X(T0.AddHours(2)) }, temperature.Points.Select(q => q.X));
            // Rounding to six places absorbs floating-point error from the conversion.
            Assert.Equal(new[] { 50, 53.6, 57.2 }, temperature.Points.Select(q => Math.Round(q.Y, 6)));
            var rainfall = model.SensorSeries.OfType<SensorLineSeries>().Single(q => q.ChartTrace.Uid == "9F0E");
            Assert.Equal(new[] { 0.002 * 39.3701, 0.001 * 39.3701 }, rainfall.Points.Select(q => q.Y));
            Assert.Equal("°F", model.Axes.Single(q => q.Key == "Temperature").Unit);

            // the axis is scrolled back, then put on the newest reading keeping its span
            model.SetXAxisRange(T0.AddDays(-1), T0.AddHours(1));
            Assert.False(model.IsXAxisOnLatest);
            model.SetXAxisRange(null, null);
            Assert.Equal(T0.AddHours(3), model.ToUtc);
            // The scrolled range spans T0−1d to T0+1h, which is 25 hours. Null, null keeps that
            // span but ends it at the newest reading (rain at T0+3h), so From is T0+3h−25h.
            Assert.Equal(T0.AddHours(3) - TimeSpan.FromHours(25), model.FromUtc);
            Assert.True(model.IsXAxisOnLatest);

            // a newer reading arrives (sync): the reloaded chart is no longer on the latest until moved there
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                con.InsertSensorData(aquaflex, Aquaflex(T0.AddHours(5), 23, 15));
            }
            var updated = 0;
            model.ChartDataUpdated += (s, e) => updated++;
            // Only the Aquaflex sensor is reloaded. One ChartDataUpdated event follows, and the
            // temperature series grows from 3 to 4 points.
            model.RefreshSensorSeries(new[] { aquaflex });
            Assert.Equal(1, updated);
            Assert.Equal(4, temperature.Points.Count);
            Assert.Equal(T0.AddHours(5), model.GetLatestDataTime());
            // The axis still ends at T0+3h, before the new reading at T0+5h, so it stops counting
            // as on the latest.
            Assert.False(model.IsXAxisOnLatest);
            model.SetXAxisRange(null, null);
            Assert.Equal(T0.AddHours(5), model.ToUtc);
            Assert.True(model.IsXAxisOnLatest);
        }

        [Fact]
        public void ChartModel_WithoutStoredRange_EndsAWeekLongAxisAtTheNewestReading()
        {
            var profile = StoreChart("Rain only", (rain, 0));
            // Empty preferences hold no stored range, so the model falls back to a seven-day axis
            // that ends at the newest reading.
            profile.SetPreferences(new ChartPreferences());
            var model = LoadChart(profile, new ValueUnitConverters());

            Assert.Equal(T0.AddHours(3), model.ToUtc);
            Assert.Equal(T0.AddHours(3).AddDays(-7), model.FromUtc);
            // With default converters, rain is in millimetres: 0.002 m gives 2.0 and 0.001 m gives
            // 1.0, with rounding to nine places absorbing floating-point error.
            Assert.Equal(new[] { 2.0, 1.0 }, model.SensorSeries.OfType<SensorLineSeries>().Single().Points.Select(q => Math.Round(q.Y, 9)));
        }

        [Fact]
        public void ChartModel_NoteIsShownAtItsTimeOnItsSeriesAxis_ReplacedAndRemovedByItsChartAnnotation()
        {
            // Both Aquaflex traces are charted, so a note on data index 1 (temperature) must land
            // on the Temperature axis, not the moisture one.
            var model = LoadChart(StoreChart("Field", (aquaflex, 0), (aquaflex, 1)), new ValueUnitConverters());
            var timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(T0.AddHours(1));

            model.AddAnnotation(new ChartAnnotation { Id = 5, SensorId = aquaflex.Id, DataIndex = 1, Timestamp = timestamp, YPosition = 12, Content = "Irrigated" });
            var note = Assert.Single(model.GetTextAnnotations());
            Assert.Equal(5, ((ChartAnnotation)note.Tag).Id);
            // The note sits at the X value of its timestamp and at its stored YPosition on its
            // series' axis.
            Assert.Equal((X(T0.AddHours(1)), 12.0), (note.TextPosition.X, note.TextPosition.Y));
            Assert.Equal("Temperature", note.YAxisKey);

            // A second note with the same Id replaces the first rather than adding another.
            model.AddAnnotation(new ChartAnnotation { Id = 5, SensorId = aquaflex.Id, DataIndex = 1, Timestamp = timestamp, YPosition = 12, Content = "Irrigated 20mm" });
            Assert.Equal("Irrigated 20mm", Assert.Single(model.GetTextAnnotations()).Text);

            model.AddAnnotation(new ChartAnnotation { Id = 6, SensorId = aquaflex.Id, DataIndex = 0, Timestamp = timestamp, YPosition = 21, Content = "Rain" });
            // Removal matches by Id alone; the other fields are left unset here.
            model.RemoveAnnotation(new ChartAnnotation { Id = 5 });
            Assert.Equal(new[] { 6 }, model.GetTextAnnotations().Select(q => ((ChartAnnotation)q.Tag).Id));
        }

        [Fact]
        public void ExportChartToStream_WritesReadingsBetweenFromAndTo_WithEachOptionsRowOrHeadingOnlyWhenSet()
        {
            var model = LoadChart(StoreChart("Field; north", (aquaflex, 0), (aquaflex, 1), (rain, 0)), new ValueUnitConverters());
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // With ";" as the list separator and "," as the decimal separator, the field separator
            // and the number format can both be checked (21.5 is written as "21,5").
            culture.TextInfo.ListSeparator = ";";
            culture.NumberFormat.NumberDecimalSeparator = ",";
            string Time(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            string[] Export(bool site, bool uidHeadings, bool uidRow)
            {
                using (var stream = new MemoryStream())
                {
                    // The range runs from T0+30min to T0+3h in local time. The T0 reading is left
                    // out and the T0+3h rain reading is kept, so the end is inclusive.
                    model.ExportChartToStream(stream, T0.AddMinutes(30).ToLocalTime(), T0.AddHours(3).ToLocalTime(), culture, site, uidHeadings, uidRow);
                    return Encoding.UTF8.GetString(stream.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                }
            }

            // There is one row per distinct timestamp across all series, with an empty field where
            // a series has no reading. Rain is in millimetres (2 and 1).
            var rows = new[]
            {
                Time(T0.AddHours(1)) + ";21,5;12;2",
                Time(T0.AddHours(2)) + ";22;14;",
                Time(T0.AddHours(3)) + ";;;1",
            };
            // Each heading is sensor name, field name, unit in brackets, then the data type, with
            // ":tag" added when the sensor has a tag.
            Assert.Equal(new[] { "Date;Paddock 3 Moisture (%) AquaflexData;Paddock 3 Temperature (°C) AquaflexData;Rain Rainfall (mm) DepthData:raingaugemanual" }.Concat(rows),
                Export(false, false, false));

            // The title is quoted because it contains the ";" separator. uidHeadings appends
            // "[uid]" to each heading, and uidRow adds a UID row under the headings.
            Assert.Equal(new[]
            {
                "Chart;\"Field; north\"",
                "Date;Paddock 3 Moisture (%) AquaflexData [A1B2C3];Paddock 3 Temperature (°C) AquaflexData [A1B2C3];Rain Rainfall (mm) DepthData:raingaugemanual [9F0E]",
                "UID;A1B2C3;A1B2C3;9F0E",
            }.Concat(rows), Export(true, true, true));

            // With only uidRow set, there is no chart row, so row 0 is the plain heading and row 1
            // is the UID row.
            var uidRowOnly = Export(false, false, true);
            Assert.DoesNotContain("[", uidRowOnly[0]);
            Assert.Equal("UID;A1B2C3;A1B2C3;9F0E", uidRowOnly[1]);
        }
    }
}
