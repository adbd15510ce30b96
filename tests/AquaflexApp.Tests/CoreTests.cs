/*
 * Exercises the app's core against real files in a temporary folder: opening and upgrading
 * databases, inserting, deleting and saving rows, settings files, program arguments, localisation,
 * embedded images, logging, a note dialog and app-wide settings and test data. OpenDatabase is the
 * shared way in: it builds the database, hooks the upgrade events so each upgrade backs up the
 * file and then removes that backup, and runs the check to completion before returning.
 * SourceMatches walks up from the test binaries to the folder holding Aquaflex.sln and scans the
 * sources under src with a regex. This lets the localisation and image tests check every key or
 * resource name the code uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SQLite;
using Velsavel;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Windows;
using Xunit;

// The app keeps process-wide state (VelsavelApp.Current and Settings, ValueUnitConverters.Default, Debug, L10n,
// environment variables): test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AquaflexApp.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder from the
    /// constructor and loses it in Dispose.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// Unique per instance; the "N" format gives the Guid as plain hex digits with no dashes,
        /// so the folder name stays simple.
        /// </summary>
        readonly string folder;

        public CoreTests()
        {
            // The prefix keeps the folders recognisable in the temp directory, and the Guid keeps
            // runs from colliding.
            folder = Path.Combine(Path.GetTempPath(), "aquaflex-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Recursive, so database files, backups, logs and settings files written by the test
            // go with the folder.
            Directory.Delete(folder, true);
        }

        /// <summary>A database as App.InitDatabase makes it, checked with upgrade on; events are recorded in order.</summary>
        AquacomDatabase OpenDatabase(string path, List<string> events = null)
        {
            var db = new AquacomDatabase(new SQLiteNetDbManager(path), false, false, true, false);
            // Runs before an upgrade. It copies the file to a .bak beside it and overwrites any
            // earlier copy, so a failed upgrade would leave that copy behind.
            db.UpgradeStarting += (s, e) =>
            {
                // The null-conditional lets callers pass no list when they do not check the
                // events.
                events?.Add("starting");
                File.Copy(path, path + ".bak", true);
            };
            db.UpgradeComplete += (s, e) =>
            {
                events?.Add("complete");
                // Only the complete event removes the backup; the upgrade test asserts no .bak
                // remains afterwards.
                File.Delete(path + ".bak");
            };
            // Wait blocks until the check and any upgrade are done, so assertions see the final
            // file. A failure surfaces wrapped in an AggregateException.
            db.CheckDatabaseAsync(true).Wait();
            return db;
        }

        static string RepoFolder()
        {
            // Starts from the folder the test assembly runs from and climbs one parent at a time.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Aquaflex.sln")))
                dir = dir.Parent;
            // Reaching the filesystem root without the solution file leaves dir null; this fails
            // the test with a clear assertion instead of a null dereference.
            Assert.NotNull(dir);
            return dir.FullName;
        }

        static IEnumerable<string> SourceMatches(string pattern)
        {
            // Only the src tree is scanned, so the tests' own string literals are never counted as
            // uses.
            var src = Path.Combine(RepoFolder(), "src");
            // Takes capture group 1 from each match in every .cs and .xaml file, so the pattern
            // must contain one capturing group. Files under an obj directory are skipped: the
            // check wants the separator on both sides, so a folder merely starting with "obj" is
            // still scanned. Distinct checks each name once, and enumeration is deferred until the
            // caller lists it.
            return Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), pattern).Select(m => m.Groups[1].Value))
                .Distinct();
        }

        [Fact]
        public void NewDatabase_GetsSchemaAndVersion_WithoutUpgradeEvents()
        {
            var path = Path.Combine(folder, "new.db3");
            var events = new List<string>();
            // The same events list is passed to both opens, so the empty check below covers the
            // first open and the reopen.
            var db = OpenDatabase(path, events);

            using (var connection = db.DatabaseManager.OpenConnection())
            {
                // A new file is stamped with the current version at creation, with no upgrade
                // step.
                Assert.Equal(AquacomDatabase.CurrentVersion, connection.GetLatestDatabaseVersionEntry().VersionNumber);
                Assert.Empty(connection.Select<SensorProfile>());
                Assert.Empty(connection.Select<AquaflexData>());
                Assert.Empty(connection.Select<ChartAnnotation>());
            }

            // Reopening an up-to-date file must fire no events. It must also add no second version
            // row, which the Single check enforces.
            OpenDatabase(path, events);
            Assert.Empty(events);
            using (var connection = db.DatabaseManager.OpenConnection())
                Assert.Single(connection.Select<DatabaseInformation>());
        }

        /// <summary>
        /// Both cases use the same old schema. With false, the version row already holds
        /// CurrentVersion, and the test still expects a full starting/complete pair.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OlderDatabase_IsUpgradedBetweenStartingAndComplete(bool lowerVersion)
        {
            var path = Path.Combine(folder, "old.db3");
            // A raw connection writes the old layout before AquacomDatabase sees the file.
            // Disposing it at the end of the block closes the file for the upgrade.
            using (var old = new SQLiteConnection(path))
            {
                // A sensor table from before DataTypeTag, and a version row.
                old.Execute("CREATE TABLE SensorProfile (Id integer primary key autoincrement not null, Uid varchar, Name varchar, DataType varchar)");
                old.Execute("INSERT INTO SensorProfile (Uid, Name, DataType) VALUES ('A1', 'Old sensor', 'Velsavel.Data.Types.AquaflexData')");
                old.Execute("CREATE TABLE DatabaseInformation (Id integer primary key autoincrement not null, VersionNumber float, Created bigint)");
                // The version is a bound parameter: 1.0 when lowerVersion is true, otherwise the
                // current version.
                old.Execute("INSERT INTO DatabaseInformation (VersionNumber, Created) VALUES (?, 0)", lowerVersion ? 1.0 : AquacomDatabase.CurrentVersion);
            }

            var events = new List<string>();
            var db = OpenDatabase(path, events);

            // Order matters: starting must come before complete, and each must fire exactly once.
            Assert.Equal(new[] { "starting", "complete" }, events);
            Assert.False(File.Exists(path + ".bak"));
            using (var connection = db.DatabaseManager.OpenConnection())
            {
                Assert.Equal(AquacomDatabase.CurrentVersion, connection.GetLatestDatabaseVersionEntry().VersionNumber);
                var sensor = connection.Select<SensorProfile>().Single();
                Assert.Equal("Old sensor", sensor.Name);
                // Writing and reading back DataTypeTag proves the upgrade added the column the old
                // table lacked, without losing the old row's Name.
                sensor.DataTypeTag = "tag";
                connection.Save(sensor);
                Assert.Equal("tag", connection.Select<SensorProfile>(q => q.Uid == "A1").Single().DataTypeTag);
                // A reading inserted after the upgrade must land in the readings table under the
                // upgraded profile.
                connection.InsertSensorData(sensor, new AquaflexData { DataDateTime = DateTime.Now, Moisture = 30 });
                Assert.Single(connection.Select<AquaflexData>());
            }
        }

        [Fact]
        public void InsertSensorData_KeepsOrReplacesSameTimestamp_AndFollowsNewestReading()
        {
            var db = OpenDatabase(Path.Combine(folder, "readings.db3"));
            var t1 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            using (var connection = db.DatabaseManager.OpenConnection())
            {
                // The profile must be saved first so it has an Id for the readings to carry.
                var profile = new SensorProfile { Uid = "S1", Name = "Sensor", DataType = typeof(AquaflexData).FullName, Created = DateTime.UtcNow };
                connection.Save(profile);

                // The last argument decides what happens to a reading at an existing timestamp.
                // Moisture 10 is stored; 20 with false leaves it; 30 with true replaces it, still
                // as a single row.
                connection.InsertSensorData(profile, new AquaflexData { DataDateTime = t1, Moisture = 10 }, true);
                connection.InsertSensorData(profile, new AquaflexData { DataDateTime = t1, Moisture = 20 }, false);
                Assert.Equal(10, connection.Select<AquaflexData>().Single().Moisture);

                connection.InsertSensorData(profile, new AquaflexData { DataDateTime = t1, Moisture = 30 }, true);
                var reading = connection.Select<AquaflexData>().Single();
                Assert.Equal(30, reading.Moisture);
                // The stored reading takes its SensorId from the profile's Id.
                Assert.Equal(profile.Id, reading.SensorId);
                // Inserting also updates the in-memory profile's latest time.
                Assert.Equal(t1, profile.LatestDataTimeStamp);

                // An older reading leaves the latest time; a newer one moves it, in the profile and in its row.
                connection.InsertSensorData(profile, new List<ISensorData>
                {
                    new AquaflexData { DataDateTime = t1.AddDays(-1), Moisture = 5 },
                    new AquaflexData { DataDateTime = t1.AddHours(2), Moisture = 6 },
                    new AquaflexData { DataDateTime = t1.AddHours(1), Moisture = 7 },
                });
                // The batch comes out of time order (minus one day, plus two hours, plus one
                // hour). The latest time becomes the maximum, plus two hours, and the older
                // reading never pulls it back.
                Assert.Equal(t1.AddHours(2), profile.LatestDataTimeStamp);
                var stored = connection.Select<SensorProfile>(q => q.Id == profile.Id).Single().LatestDataTimeStamp.Value;
                Assert.Equal(t1.AddHours(2), stored);
                // The stamp read back from the database keeps UTC kind, not only the same ticks.
                Assert.Equal(DateTimeKind.Utc, stored.Kind);

                // Both bounds are inclusive: from t1 to t1+1h returns moisture 30 at t1 and 7 at
                // exactly t1+1h, in time order. The readings at minus one day and plus two hours
                // fall outside.
                var records = connection.ListSensorRecords(profile, t1, t1.AddHours(1));
                Assert.Equal(new[] { 30.0, 7.0 }, records.Cast<AquaflexData>().Select(r => r.Moisture));
            }
        }

        [Fact]
        public void Deletes_RemoveOnlyWhatTheyName()
        {
            var db = OpenDatabase(Path.Combine(folder, "delete.db3"));
            using (var connection = db.DatabaseManager.OpenConnection())
            {
                // Two identical sensors differing only in Uid, so anything removed from B shows a
                // delete reaching too far.
                var sensors = new[] { "A", "B" }.Select(uid => new SensorProfile { Uid = uid, Name = uid, DataType = typeof(DepthData).FullName, DataTypeTag = "raingaugemanual" }).ToList();
                foreach (var sensor in sensors)
                {
                    connection.Save(sensor);
                    connection.InsertSensorData(sensor, new DepthData { DataDateTime = DateTime.Now, Value = 0.01 });
                    // Passing false saves without changing Modified, as the Save test below shows.
                    connection.Save(new ChartAnnotation { SensorId = sensor.Id, Content = "note " + sensor.Uid }, false);
                }

                // Deleting A must take its profile, readings and annotations and leave each of
                // B's.
                connection.DeleteSensorProfileAndRelated(sensors[0]);
                Assert.Equal("B", connection.Select<SensorProfile>().Single().Uid);
                Assert.Equal("B", connection.Select<DepthData>().Single().SensorUid);
                Assert.Equal("note B", connection.Select<ChartAnnotation>().Single().Content);

                var charts = Enumerable.Range(1, 3).Select(i => new ChartProfile { Name = "Chart " + i }).ToList();
                // Delete below relies on SaveAll having filled in each chart's Id.
                connection.SaveAll(charts);
                // The format string gets the Id filled in and yields the count of removed rows:
                // one, the middle chart only.
                Assert.Equal(1, connection.Delete(typeof(ChartProfile), "Id = {0}", charts[1].Id));
                Assert.Equal(new[] { "Chart 1", "Chart 3" }, connection.Select<ChartProfile>().Select(c => c.Name));
            }
        }

        [Fact]
        public void Save_UpdatesModifiedUnlessToldNotTo()
        {
            var db = OpenDatabase(Path.Combine(folder, "modified.db3"));
            var modified = new DateTime(2020, 1, 2, 3, 4, 5);
            using (var connection = db.DatabaseManager.OpenConnection())
            {
                var sensor = new SensorProfile { Uid = "M", Name = "Before", Modified = modified };
                // The first save inserts. SaveAll with the same object then updates that row
                // rather than adding one, which the Single check at the end confirms.
                connection.Save(sensor, false);
                sensor.Name = "After";
                connection.SaveAll(new[] { sensor }, false);

                var stored = connection.Select<SensorProfile>().Single();
                Assert.Equal("After", stored.Name);
                // With false on both saves, Modified keeps the fixed value it was given.
                Assert.Equal(modified, stored.Modified);

                connection.Save(sensor);
                // The default Save stamps Modified later than the fixed value.
                Assert.True(connection.Select<SensorProfile>().Single().Modified > modified);
                Assert.Single(connection.Select<SensorProfile>());
            }
        }

        [Fact]
        public void WindowsAppSettings_FirstLoadWritesDefaults_SaveThenLoadGivesValuesBack()
        {
            // On Linux, .NET resolves SpecialFolder.ApplicationData to $XDG_CONFIG_HOME (else $HOME/.config).
            var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Points the settings file into the test folder. The previous value is put back in
            // finally, even when it was unset.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                // The path is worked out from the environment when read, so it must already sit
                // under the test folder.
                Assert.StartsWith(folder, WindowsAppSettings.SettingsFilePath);

                var settings = new WindowsAppSettings();
                // With no file present, Load writes one holding the defaults.
                settings.Load();
                Assert.True(File.Exists(WindowsAppSettings.SettingsFilePath));
                Assert.Equal(WindowsAppSettings.DefaultDbPath, settings.DatabasePath);

                // A second instance reads the file just written and must get the same defaults,
                // including the two export flags.
                var defaults = new WindowsAppSettings();
                defaults.Load();
                Assert.Equal(WindowsAppSettings.DefaultDbPath, defaults.DatabasePath);
                Assert.True(defaults.ExportOptionIncludeSensorUIDHeadings);
                Assert.False(defaults.ExportOptionIncludeSensorUIDRow);

                settings.DatabasePath = Path.Combine(folder, "other.db3");
                settings.SerialPort = "COM7";
                settings.WindowSizeW = 1024.5;
                // NaN checks that a non-finite double survives the save and load.
                settings.WindowPositionX = double.NaN;
                settings.WindowState = "Maximized";
                settings.ExportOptionIncludeSensorUIDHeadings = false;
                settings.ExportOptionIncludeSensorUIDRow = true;
                settings.Save();

                var loaded = new WindowsAppSettings();
                loaded.Load();
                Assert.Equal(settings.DatabasePath, loaded.DatabasePath);
                Assert.Equal("COM7", loaded.SerialPort);
                Assert.Equal(1024.5, loaded.WindowSizeW);
                Assert.True(double.IsNaN(loaded.WindowPositionX));
                Assert.Equal("Maximized", loaded.WindowState);
                Assert.False(loaded.ExportOptionIncludeSensorUIDHeadings);
                Assert.True(loaded.ExportOptionIncludeSensorUIDRow);
            }
            finally
            {
                // Setting null removes the variable again when it was unset before.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            }
        }

        [Fact]
        public void ProgramArguments_FlagsAndValues_MalformedIgnored()
        {
            // Seven arguments give three options. "debug" is a flag. The leading dash of "-dbpath"
            // is dropped, and the value is split at the first '=' only, so it keeps "x=1". "=fr"
            // with no key, "lang=" with no value, and the two plain strings must all be dropped
            // without overriding lang.
            var options = ProgramArguments.ProcessArgs(new[] { "debug", "lang=fr", "-dbpath=C:\\Data\\x=1.db3", "=fr", "lang=", "test data", "C:\\x.db3" });

            Assert.Equal(3, options.Count);
            Assert.True(options.ContainsKey("debug"));
            Assert.Equal("fr", options["lang"]);
            Assert.Equal("C:\\Data\\x=1.db3", options["dbpath"]);
        }

        [Fact]
        public void L10n_EveryLocalisedKeyHasEnglishText_UnknownLocaleFallsBackToEnglish()
        {
            // Every literal key passed to L10n.Localize anywhere in src is collected.
            var keys = SourceMatches("L10n\\.Localize\\(\\s*\"([^\"]+)\"").ToList();
            Assert.NotEmpty(keys);
            // A key that comes back unchanged counts as having no English text.
            Assert.DoesNotContain(keys, k => L10n.Localize(k) == k);

            // The locale is process-wide, so the current culture is saved and restored in finally.
            var culture = L10n.LocaleCulture;
            try
            {
                // An unparseable locale name must fall back to "en".
                L10n.SetLocale("not a locale");
                Assert.Equal("en", L10n.LocaleCulture.Name);
                Assert.Equal("Save", L10n.Localize("Label_Save", null));
                L10n.SetLocale("fr-FR");
                // The test expects the English text under fr-FR as well.
                Assert.Equal("Save", L10n.Localize("Label_Save"));
            }
            finally
            {
                L10n.SetLocale(culture.Name);
            }
        }

        [Fact]
        public void EveryVelsavelImageTheAppLoadsIsEmbedded()
        {
            // Collects every quoted resource name in src with the image prefix and the .png
            // ending.
            var names = SourceMatches("\"(Xamarin\\.Velsavel\\.Images\\.[^\"]+\\.png)\"").ToList();
            Assert.NotEmpty(names);
            foreach (var name in names)
            {
                // Each name must resolve in the assembly that holds ResourceLoader.
                using (var stream = Xamarin.Velsavel.ResourceLoader.GetEmbeddedResourceStream(typeof(Xamarin.Velsavel.ResourceLoader).Assembly, name))
                {
                    var header = new byte[8];
                    // Fewer than eight bytes read fails the check before the header comparison.
                    Assert.Equal(8, stream.Read(header, 0, 8));
                    // Compares the first eight bytes with the fixed header given in the assertion.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, header);
                }
            }
        }

        [Fact]
        public void LogFile_TakesTheDebugLines()
        {
            var logs = Path.Combine(folder, "logs");
            // The log file is created inside the test folder, which Dispose removes.
            var logFile = new Velsavel.Windows.LogFile("AquaflexWindows", logs);
            var level = Debug.LogLevel;
            // At Info level, Info lines reach the hook and WriteLine lines do not.
            Debug.LogLevel = DebugLevel.Info;
            // Forwards every Debug line to the log file. It is unhooked in finally so later tests
            // do not write into a deleted folder.
            Debug.OnDebugWrite = (format, args) => logFile.WriteLine(format, args);
            try
            {
                Debug.Info("Using Lang: {0}", "en");
                // With no arguments, the braces must appear literally in the log rather than be
                // treated as a format item.
                Debug.Info("no arguments {here}");
                Debug.WriteLine("verbose only");
            }
            finally
            {
                Debug.OnDebugWrite = null;
                Debug.LogLevel = level;
            }

            // Exactly one file must appear in the logs folder.
            var lines = File.ReadAllLines(Directory.GetFiles(logs).Single());
            // Two lines: the verbose WriteLine is filtered out by the level.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("INFO Using Lang: en", lines[0]);
            Assert.EndsWith("INFO no arguments {here}", lines[1]);
        }

        [Fact]
        public void NoteDialog_SavesOnlyANoteWithText()
        {
            // Whitespace-only text is treated as empty, so OnSave refuses it.
            var vm = new ChartAddNoteViewModel { NoteText = "  " };
            Assert.False(vm.OnSave());
            vm.NoteText = "Irrigated";
            Assert.True(vm.OnSave());
            // Cancel always closes the dialog.
            Assert.True(vm.OnCancel());
        }

        [Fact]
        public void VelsavelAppSettings_KeepChartAndUnitsAcrossInit()
        {
            var db = OpenDatabase(Path.Combine(folder, "app.db3"));
            var appFolder = Path.Combine(folder, "app");
            try
            {
                // The first Init on a new folder gives the default chart Id of 0.
                VelsavelApp.Init(appFolder, db);
                Assert.Equal(0, VelsavelApp.Settings.ActiveChartProfileId);

                VelsavelApp.Settings.ActiveChartProfileId = 7;
                VelsavelApp.UnitConverters.RainfallUnit = ValueUnitConverters.Inches;
                VelsavelApp.UnitConverters.TemperatureUnit = ValueUnitConverters.Fahrenheit;
                // Persists the chart Id and both units before the in-memory units are changed
                // back.
                VelsavelApp.Settings.SaveSettings(true);

                VelsavelApp.UnitConverters.RainfallUnit = ValueUnitConverters.Millimetres;
                VelsavelApp.UnitConverters.TemperatureUnit = ValueUnitConverters.Celsius;
                // The second Init must reload the saved values over the Millimetres and Celsius
                // just set.
                VelsavelApp.Init(appFolder, db);

                Assert.Equal(7, VelsavelApp.Settings.ActiveChartProfileId);
                Assert.Equal(ValueUnitConverters.Inches, VelsavelApp.Current.GetAppValueConverters().RainfallUnit);
                Assert.Equal(ValueUnitConverters.Fahrenheit, VelsavelApp.UnitConverters.TemperatureUnit);
                // With inches chosen, 0.0254 converts to 1.0 to three decimal places, since 0.0254
                // m is one inch.
                Assert.Equal(1.0, VelsavelApp.UnitConverters.RainfallConvert(0.0254), 3);
            }
            finally
            {
                // Units are put back so later tests start from millimetres and Celsius.
                VelsavelApp.UnitConverters.RainfallUnit = ValueUnitConverters.Millimetres;
                VelsavelApp.UnitConverters.TemperatureUnit = ValueUnitConverters.Celsius;
            }
        }

        [Fact]
        public void PopulateDbWithTestData_LeavesSensorsReadingsAndAChart_Once()
        {
            var db = OpenDatabase(Path.Combine(folder, "testdata.db3"));
            VelsavelApp.Init(Path.Combine(folder, "app"), db);

            VelsavelApp.PopulateDbWithTestData();
            // The second call must add nothing; every count below is what one call leaves.
            VelsavelApp.PopulateDbWithTestData();

            using (var connection = VelsavelApp.Current.OpenDbConnection())
            {
                var sensors = connection.Select<SensorProfile>();
                // Two Aquaflex sensors and one manual rain gauge, the gauge matched by the literal
                // type name.
                Assert.Equal(2, sensors.Count(s => s.DataType == typeof(AquaflexData).FullName));
                Assert.Single(connection.Select<SensorProfile>(q => q.DataType == "Velsavel.Data.Types.DepthData" && q.DataTypeTag == "raingaugemanual"));

                var chart = connection.Select<ChartProfile>().Single();
                // The generated chart becomes the active one.
                Assert.Equal(chart.Id, VelsavelApp.Settings.ActiveChartProfileId);
                var traces = chart.GetSensorTraces();
                // Five traces: two for each of the two Aquaflex sensors (2 × 2) plus one for the
                // rain gauge, checked per sensor below.
                Assert.Equal(5, traces.Count);
                foreach (var trace in traces)
                {
                    var sensor = sensors.Single(s => s.Id == trace.Id && s.Uid == trace.Uid);
                    Assert.Equal(sensor.DataType == typeof(AquaflexData).FullName ? 2 : 1, traces.Count(t => t.Id == sensor.Id));

                    // The last week (the chart's default span) has readings of every sensor.
                    Assert.NotNull(sensor.LatestDataTimeStamp);
                    // Each sensor must have readings in the seven days up to its latest reading.
                    Assert.NotEmpty(connection.ListSensorRecords(sensor, sensor.LatestDataTimeStamp.Value.AddDays(-7), DateTime.UtcNow));
                }
                // More than 2 × 24 × 7 = 336 Aquaflex readings in all.
                Assert.True(connection.Select<AquaflexData>().Count > 2 * 24 * 7);
                // InRange is inclusive, so 5 and 60 are allowed.
                Assert.All(connection.Select<AquaflexData>(), r => Assert.InRange(r.Moisture, 5, 60));
            }
        }
    }
}
