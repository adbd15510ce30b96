/*
 * Round-trips data through the app's two import paths. One is a chart's CSV export read back by
 * CSVImport. The other is an .aqd SQLite file read through AquaflexDatabaseManager into a local
 * store. MakeChart points VelsavelApp at a fresh source database, saves two sensors and their
 * readings, and builds a ChartModel over them. Export writes one day of that chart to a CSV, and
 * Import scans the file back. MakeAqdFile builds the .aqd tables by hand, and the test repeats the
 * import steps to move locations, readings, traces and a note into a local store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SQLite;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Formatting;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Windows.Aquaflex;
using Velsavel.Windows.Aquaflex.Tables;
using Xunit;

namespace AquaflexApp.Tests
{
    // The CSV export reads the chart's readings through VelsavelApp.Current, which the tests of that collection share.
    [Collection("VelsavelApp")]
    public class ImportTests : IDisposable
    {
        readonly string folder;

        public ImportTests()
        {
            // A per-instance folder, removed with everything in it by Dispose.
            folder = Path.Combine(Path.GetTempPath(), "ImportTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        AquacomDatabase NewStore(string name)
        {
            // Unlike CoreTests' OpenDatabase, no upgrade handlers are attached, and the check runs
            // with false.
            var database = new AquacomDatabase(new SQLiteNetDbManager(Path.Combine(folder, name)), false, false, true, false);
            database.CheckDatabaseAsync(false).Wait();
            return database;
        }

        // A chart of an Aquaflex sensor's moisture and temperature and a manual rain gauge, over a database of their readings,
        // in inches and °F, as ChartViewModel builds it.
        ChartModel MakeChart(DateTime day)
        {
            // Each call re-initialises the app over a fresh source database.
            VelsavelApp.Init(Path.Combine(folder, "app"), NewStore("source.db3"));
            // The quotes in the name check that CSV quoting survives export and import.
            var aquaflex = new SensorProfile { Uid = "A1B2C3", Name = "Paddock \"3\"", DataType = typeof(AquaflexData).FullName, Created = DateTime.UtcNow };
            var rain = new SensorProfile { Uid = "9F0E", Name = "Rain", DataType = typeof(DepthData).FullName, DataTypeTag = "raingaugemanual", Created = DateTime.UtcNow };
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                db.Save(aquaflex);
                db.Save(rain);
                // Aquaflex readings at 6 and 7 hours and rain at 7 and 9 hours, so the export has
                // rows where one sensor has no reading.
                db.InsertSensorData(aquaflex, new ISensorData[]
                {
                    new AquaflexData { DataDateTime = day.AddHours(6), Moisture = 31.5, Temperature = 12.25 },
                    new AquaflexData { DataDateTime = day.AddHours(7), Moisture = 32.75, Temperature = 13 },
                });
                db.InsertSensorData(rain, new ISensorData[]
                {
                    new DepthData { DataDateTime = day.AddHours(7), Value = 0.0125 },
                    new DepthData { DataDateTime = day.AddHours(9), Value = 0.002 },
                });
            }

            var model = new ChartModel { Title = "Farm" };
            // Export converts to inches and °F. The import test still expects the stored values
            // back, so import must convert them again.
            model.SetUnitConverters(new ValueUnitConverters { RainfallUnit = ValueUnitConverters.Inches, TemperatureUnit = ValueUnitConverters.Fahrenheit });
            model.AddSensors(new[]
            {
                new SensorChartTrace(new ChartProfileTrace { Id = aquaflex.Id, Uid = aquaflex.Uid, DataIndex = 0 }, aquaflex),
                new SensorChartTrace(new ChartProfileTrace { Id = aquaflex.Id, Uid = aquaflex.Uid, DataIndex = 1 }, aquaflex),
                new SensorChartTrace(new ChartProfileTrace { Id = rain.Id, Uid = rain.Uid, DataIndex = 0 }, rain),
            });
            return model;
        }

        string Export(ChartModel model, DateTime day, bool siteRow, bool uidHeadings, bool uidRow)
        {
            var path = Path.Combine(folder, "export.csv");
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                // Exports one day from the given midnight, formatted in the current culture, with
                // the three row and heading flags passed through.
                model.ExportChartToStream(stream, day, day.AddDays(1), CultureInfo.CurrentCulture, siteRow, uidHeadings, uidRow);
            }
            return path;
        }

        // As ImportWizardModel: CSVImport scans the file for its sensors, then reads their readings from the same stream.
        static (List<SensorProfile> Sensors, SensorDataCollection Data) Import(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open))
            {
                var csv = new CSVImport(stream, path);
                // Sensors are read when CSVImport is constructed; GetSensorsData then reads the
                // readings from the same open stream.
                return (csv.Sensors, csv.GetSensorsData(stream));
            }
        }

        [Fact]
        public void CsvExportOfAChartImportsBackItsSensorsAndReadings()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma and separates list items with a semicolon, so the
            // round trip is checked away from invariant formatting.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var day = DateTime.Today.AddDays(-2);
                var model = MakeChart(day);

                // Two layouts: Uid headings alone, or a site row with a Uid row. Both must give
                // the same sensors and readings.
                foreach (var (siteRow, uidHeadings, uidRow) in new[] { (false, true, false), (true, false, true) })
                {
                    var (sensors, data) = Import(Export(model, day, siteRow, uidHeadings, uidRow));

                    // Sensors come back in chart order, one per sensor, not one per trace.
                    Assert.Equal(new[] { "A1B2C3", "9F0E" }, sensors.Select(q => q.Uid));
                    Assert.Equal(new[] { typeof(AquaflexData).FullName, typeof(DepthData).FullName }, sensors.Select(q => q.DataType));
                    Assert.Equal(new[] { null, "raingaugemanual" }, sensors.Select(q => q.DataTypeTag));
                    Assert.Equal(new[] { "Paddock \"3\"", "Rain" }, sensors.Select(q => q.Name));

                    var aquaflex = data.Single(q => q.Key.Uid == "A1B2C3").Value.Cast<AquaflexData>().ToList();
                    Assert.Equal(new[] { day.AddHours(6), day.AddHours(7) }, aquaflex.Select(q => q.DataDateTime));
                    // Rounding to six places absorbs the error from converting to inches and °F
                    // and back.
                    Assert.Equal(new[] { 31.5, 32.75 }, aquaflex.Select(q => Math.Round(q.Moisture, 6)));
                    Assert.Equal(new[] { 12.25, 13.0 }, aquaflex.Select(q => Math.Round(q.Temperature, 6)));

                    var rain = data.Single(q => q.Key.Uid == "9F0E").Value.Cast<DepthData>().ToList();
                    Assert.Equal(new[] { day.AddHours(7), day.AddHours(9) }, rain.Select(q => q.DataDateTime));
                    Assert.Equal(new[] { 0.0125, 0.002 }, rain.Select(q => Math.Round(q.Value, 6)));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CsvWithoutUidsHasNoSensorsAndABadNumberNamesItsLine()
        {
            var day = DateTime.Today.AddDays(-2);
            var model = MakeChart(day);

            // With a site row but neither Uid headings nor a Uid row, the file names no sensors,
            // so nothing is imported.
            var (sensors, data) = Import(Export(model, day, true, false, false));
            Assert.Empty(sensors);
            Assert.Empty(data);

            var path = Export(model, day, false, true, false);
            var lines = File.ReadAllLines(path);
            // Splits on the same list separator the export used under the current culture.
            var cells = lines[2].Split(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
            // Corrupts one number cell on the third line of the file.
            cells[3] = "1.2.x";
            lines[2] = string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator, cells);
            File.WriteAllLines(path, lines);

            var error = Assert.Throws<FormatException>(() => Import(path));
            Assert.Contains("line 3", error.Message);
        }

        // An Aquaflex Data Manager file as its tables stand: locations 1 (Aquaflex), 2 (rain), 3 (Type 0), a graph with both, a note.
        string MakeAqdFile(DateTime day)
        {
            var path = Path.Combine(folder, "Farm A.aqd");
            using (var db = new SQLiteConnection(path))
            {
                db.Execute("CREATE TABLE tblLocationConfig (LOCATION_ID INTEGER, LOCATION_NAME TEXT, Type INTEGER, METER_ID TEXT, " +
                    "FILL_LINE_ENABLED_1 INTEGER, FILL_LINE_COMMENT_1 TEXT, FILL_LINE_VALUE_1 REAL, FILL_LINE_ENABLED_2 INTEGER, FILL_LINE_COMMENT_2 TEXT, FILL_LINE_VALUE_2 REAL)");
                db.Execute("CREATE TABLE tblLocationData (LOCATION_ID INTEGER, DATE_TIME BIGINT, VALUE_1 REAL, VALUE_2 REAL)");
                db.Execute("CREATE TABLE tblGraph (GRAPH_ID INTEGER, NAME TEXT, MIN_X REAL, MAX_X REAL)");
                db.Execute("CREATE TABLE tblTraceData (GRAPH_ID INTEGER, LOCATION_ID INTEGER, SHOW_VALUE_1 INTEGER, SHOW_VALUE_2 INTEGER)");
                db.Execute("CREATE TABLE tblXAxisAnnotations (LOCATION_ID INTEGER, Date BIGINT, Text TEXT)");

                var location = "INSERT INTO tblLocationConfig VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                // Location 1 is Type 1 with an enabled fill line at 40. Location 2 is Type 2.
                // Location 3 is Type 0 with no meter.
                db.Execute(location, 1, "Paddock 3", 1, "AQ100", 1, "Full", 40.0, 0, null, 0.0);
                db.Execute(location, 2, "Rain", 2, "RG200", 0, null, 0.0, 0, null, 0.0);
                db.Execute(location, 3, "All Sensors", 0, null, 0, null, 0.0, 0, null, 0.0);

                var data = "INSERT INTO tblLocationData VALUES (?, ?, ?, ?)";
                db.Execute(data, 1, day.AddHours(6), 31.5, 12.25);
                db.Execute(data, 1, day.AddHours(7), 32.0, 13.0);
                // A reading twenty days back lies outside the import window and must not arrive.
                db.Execute(data, 1, day.AddDays(-20), 10.0, 5.0);
                db.Execute(data, 2, day.AddHours(9), 12.5, 0.0);

                // The graph's range is stored as OLE Automation dates, one day either side of the
                // test day.
                db.Execute("INSERT INTO tblGraph VALUES (?, ?, ?, ?)", 7, "Paddock chart", day.AddDays(-1).ToOADate(), day.AddDays(1).ToOADate());
                // The first trace shows both values of location 1; the second shows only the first
                // value of location 2.
                db.Execute("INSERT INTO tblTraceData VALUES (?, ?, ?, ?)", 7, 1, 1, 1);
                db.Execute("INSERT INTO tblTraceData VALUES (?, ?, ?, ?)", 7, 2, 1, 0);
                db.Execute("INSERT INTO tblXAxisAnnotations VALUES (?, ?, ?)", 1, day.AddHours(7), "Irrigated");
            }
            return path;
        }

        [Fact]
        public void AqdFileImportsItsSensorsReadingsChartAndNote()
        {
            var day = DateTime.Today.AddDays(-3);
            var path = MakeAqdFile(day);
            var store = NewStore("local.db3").DatabaseManager;

            using (var conn = new AquaflexDatabaseManager(path).OpenConnection())
            using (var local = store.OpenConnection())
            {
                // The connection is named after the file, without its folder.
                Assert.Equal("Farm A.aqd", conn.Name);

                // As ImportAQDFile: each location's profile, its readings from..to of its Type, the traces and the notes.
                var configurations = conn.Select<tblLocationConfig>();
                // Each location maps to a profile whose ConnectionId is its LOCATION_ID. The Type
                // 0 location gets no Uid and no DataType.
                var profiles = configurations.Select(q => q.ToSensorProfile()).ToList();
                Assert.Equal(new[] { "AQ100", "RG200", null }, profiles.Select(q => q.Uid));
                Assert.Equal(new[] { typeof(AquaflexData).FullName, typeof(DepthData).FullName, null }, profiles.Select(q => q.DataType));
                Assert.Equal(new[] { null, "raingaugemanual", null }, profiles.Select(q => q.DataTypeTag));
                Assert.Equal(new int?[] { 1, 2, 3 }, profiles.Select(q => q.ConnectionId));
                Assert.Equal("Paddock 3", profiles[0].Name);
                Assert.True(configurations[0].FILL_LINE_ENABLED_1);
                Assert.Equal(40.0, configurations[0].FILL_LINE_VALUE_1);

                var from = day.AddDays(-1);
                var to = day.AddDays(1);
                // Type 0 locations are skipped, since their profile has no data type to store
                // readings under.
                foreach (var config in configurations.Where(q => q.Type != 0))
                {
                    var profile = config.ToSensorProfile();
                    // Saving first gives the profile the Id its readings are converted with below.
                    local.Save(profile, false);
                    // A half-open window [day-1, day+1), which drops the reading twenty days back.
                    var locationData = conn.Select<tblLocationData>(q => q.LOCATION_ID == config.LOCATION_ID && q.DATE_TIME >= from && q.DATE_TIME < to);
                    // Readings are inserted in time order, converted by the location's Type and
                    // meter Id. False keeps any reading already stored at the same time.
                    local.InsertSensorData(profile, locationData.OrderBy(q => q.DATE_TIME).Select(q => q.ToSensorData(config.Type, config.METER_ID, profile.Id)).ToList(), false);
                }

                var stored = local.ListSensorProfiles(null);
                var aquaflex = local.ListSensorRecords(stored.Single(q => q.Uid == "AQ100"), from, to).Cast<AquaflexData>().ToList();
                Assert.Equal(new[] { day.AddHours(6), day.AddHours(7) }, aquaflex.Select(q => q.DataDateTime));
                Assert.Equal(new[] { 31.5, 32.0 }, aquaflex.Select(q => q.Moisture));
                Assert.Equal(new[] { 12.25, 13.0 }, aquaflex.Select(q => q.Temperature));
                Assert.All(aquaflex, q => Assert.Equal(stored.Single(p => p.Uid == "AQ100").Id, q.SensorId));

                var rain = local.ListSensorRecords(stored.Single(q => q.Uid == "RG200"), from, to).Cast<DepthData>().Single();
                Assert.Equal(day.AddHours(9), rain.DataDateTime);
                // VALUE_1 of 12.5 comes back as 0.0125, a factor of 1000.
                Assert.Equal(0.0125, rain.Value, 6);

                var chart = conn.Select<tblGraph>().Single();
                Assert.Equal("Paddock chart", chart.NAME);
                // MIN_X converted back from an OLE date is the window's start.
                Assert.Equal(from, DateTime.FromOADate(chart.MIN_X));
                var traces = conn.Select<tblTraceData>().Where(q => q.GRAPH_ID == chart.GRAPH_ID).ToList();
                // A set SHOW_VALUE_1 and SHOW_VALUE_2 give indices 0 and 1; only the first gives
                // just 0.
                Assert.Equal(new[] { 0, 1 }, traces.Single(q => q.LOCATION_ID == 1).GetDataIndices());
                Assert.Equal(new[] { 0 }, traces.Single(q => q.LOCATION_ID == 2).GetDataIndices());

                // The note lands on the reading taken at its time.
                var note = conn.Select<tblXAxisAnnotations>().Single();
                Assert.Equal(1, note.LOCATION_ID);
                Assert.Equal("Irrigated", note.Text);
                // The note's Date as a UTC timestamp, cast to int, equals the Timestamp of the
                // 7-hour reading.
                Assert.Equal(aquaflex[1].Timestamp, (int)note.Date.ToUtcTimestamp());
            }
        }

        [Fact]
        public void AqdSelectStopsWhenCancelled()
        {
            var path = MakeAqdFile(DateTime.Today);

            using (var cancel = new CancellationTokenSource())
            using (var conn = new AquaflexDatabaseManager(path).OpenConnection())
            {
                // Every Select on this connection checks the token.
                conn.CancelToken = cancel.Token;
                // Before cancelling, all four location readings come back.
                Assert.Equal(4, conn.Select<tblLocationData>().Count);

                cancel.Cancel();
                // ThrowsAny also accepts types derived from OperationCanceledException. The
                // filtered form must stop too.
                Assert.ThrowsAny<OperationCanceledException>(() => conn.Select<tblLocationData>());
                Assert.ThrowsAny<OperationCanceledException>(() => conn.Select<tblLocationData>(q => q.LOCATION_ID == 1));
            }
        }
    }
}
