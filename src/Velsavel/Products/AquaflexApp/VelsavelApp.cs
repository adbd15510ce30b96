using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// The running app: its database, its settings (kept in a file in the app folder) and its unit converters.
    /// </summary>
    public class VelsavelApp
    {
        /// <summary>
        /// Written and read with System.Text.Json, so only public get/set properties are kept, and
        /// a parameterless constructor is needed.
        /// </summary>
        public class AppSettingsData
        {
            public int ActiveChartProfileId { get; set; }
            public string RainfallUnit { get; set; }
            public string TemperatureUnit { get; set; }

            /// <summary>Writes the settings to the app folder; saveUnits first takes the units from UnitConverters.</summary>
            public void SaveSettings(bool saveUnits)
            {
                // With saveUnits false the units stay as last read or saved, so a chart change
                // does not overwrite them.
                if (saveUnits)
                {
                    RainfallUnit = UnitConverters.RainfallUnit;
                    TemperatureUnit = UnitConverters.TemperatureUnit;
                }
                // Before Init there is no folder, so the settings stay in memory only.
                if (Current != null)
                    File.WriteAllText(Current.SettingsPath, JsonSerializer.Serialize(this));
            }
        }

        public static string ApplicationVersion { get; set; }

        public static VelsavelApp Current { get; private set; }

        /// <summary>
        /// Starts with defaults so Settings can be used before Init.
        /// </summary>
        public static AppSettingsData Settings { get; private set; } = new AppSettingsData();

        /// <summary>
        /// The shared default converters: setting a unit here changes it for every user of
        /// ValueUnitConverters.Default.
        /// </summary>
        public static ValueUnitConverters UnitConverters { get { return ValueUnitConverters.Default; } }

        public GenericDatabase Db { get; private set; }

        public string Folder { get; private set; }

        string SettingsPath { get { return Path.Combine(Folder, "appsettings.json"); } }

        VelsavelApp(string folder, GenericDatabase db)
        {
            Folder = folder;
            Db = db;
        }

        /// <summary>Makes the app current over the database, reading its settings from the folder and applying their units.</summary>
        public static void Init(string folder, GenericDatabase database)
        {
            Directory.CreateDirectory(folder);
            // Current must be set first: SettingsPath reads its Folder, and SaveSettings writes
            // only once Current exists.
            Current = new VelsavelApp(folder, database);
            // A settings file that is not valid JSON makes Deserialize throw, and Init with it.
            Settings = File.Exists(Current.SettingsPath)
                ? JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(Current.SettingsPath))
                : new AppSettingsData();

            // A missing or empty unit keeps the converters' own default.
            if (!string.IsNullOrEmpty(Settings.RainfallUnit))
                UnitConverters.RainfallUnit = Settings.RainfallUnit;
            if (!string.IsNullOrEmpty(Settings.TemperatureUnit))
                UnitConverters.TemperatureUnit = Settings.TemperatureUnit;
        }

        /// <summary>Called once the app is current, before its pages are made.</summary>
        public static void OnAppStart()
        {
            // Needs Current, so Init must have run first.
            Debug.Info("VelsavelApp: started version {0} in {1}, rainfall in {2}, temperature in {3}", ApplicationVersion, Current.Folder, UnitConverters.RainfallUnit, UnitConverters.TemperatureUnit);
        }

        const string TestChartName = "Sample chart";

        /// <summary>
        /// The testdata start option: two Aquaflex sensors with two weeks of hourly moisture and temperature readings,
        /// a manual rain gauge with the rain of those days and a chart showing them. Does nothing when the sample chart exists.
        /// </summary>
        public static void PopulateDbWithTestData()
        {
            using (var connection = Current.OpenDbConnection())
            {
                // Keyed on the chart's name only: any chart named "Sample chart" stops the sample
                // data being added.
                if (connection.Select<ChartProfile>(q => q.Name == TestChartName).Count > 0)
                    return;

                // The current UTC hour, e.g. 14:37 gives 14:00; with start 14 days back, both ends
                // are included, giving 337 hourly readings per sensor.
                var end = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
                var start = end.AddDays(-14);
                // Day offset from start, then rainfall; multiplied by 1000 below, 0.012 gives 12.
                var rainDays = new Dictionary<int, double> { { 2, 0.012 }, { 3, 0.004 }, { 7, 0.021 }, { 11, 0.008 } };

                var rain = new SensorProfile { Created = DateTime.UtcNow, Name = "Sample rain gauge", Uid = SensorProfile.NewUid(), DataType = typeof(DepthData).FullName, DataTypeTag = "raingaugemanual" };
                connection.Save(rain);
                // Each rain day's reading is at 09:00.
                connection.InsertSensorData(rain, rainDays.Select(d => (ISensorData)new DepthData { Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(start.AddDays(d.Key).AddHours(9)), Value = d.Value }).ToList(), true);

                var chart = new ChartProfile { Created = DateTime.UtcNow, Name = TestChartName };
                var sensors = new[] { "Sample sensor 150mm", "Sample sensor 450mm" };
                for (var s = 0; s < sensors.Length; s++)
                {
                    var sensor = new SensorProfile { Created = DateTime.UtcNow, Name = sensors[s], Uid = SensorProfile.NewUid(), DataType = typeof(AquaflexData).FullName };
                    connection.Save(sensor);

                    // Moisture dries out slowly and rises with each rain day (less and later in the deeper sensor); temperature follows the day.
                    var readings = new List<ISensorData>();
                    // The shallow sensor starts at 32, the deep one at 28.
                    var moisture = 32.0 - 4 * s;
                    for (var time = start; time <= end; time = time.AddHours(1))
                    {
                        var day = (int)(time - start).TotalDays;
                        double rainfall;
                        // Rain reaches the shallow sensor at 09:00 and the deep one at 15:00; day
                        // 2 adds 0.012 × 1000 × 0.5 = 6 to the shallow and 3.6 to the deep.
                        if (time.Hour == 9 + 6 * s && rainDays.TryGetValue(day, out rainfall))
                            moisture += rainfall * 1000 * (0.5 - 0.2 * s);
                        // About 6.7 lost over 336 hours when it does not rain.
                        moisture -= 0.02;

                        // Temperature peaks at 15:00: 18 for the shallow sensor (14 ± 4), 14 for
                        // the deep one (12 ± 2).
                        readings.Add(new AquaflexData
                        {
                            Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(time),
                            Moisture = Math.Round(moisture, 2),
                            Temperature = Math.Round(14 - 2 * s + (4 - 2 * s) * Math.Sin((time.Hour - 9) * Math.PI / 12), 2)
                        });
                    }
                    connection.InsertSensorData(sensor, readings, true);

                    // DataIndex 0 is moisture and 1 temperature, as in SensorChartTrace.
                    chart.AddSensorTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = 0 });
                    chart.AddSensorTrace(new ChartProfileTrace { Id = sensor.Id, Uid = sensor.Uid, DataIndex = 1 });
                }

                chart.AddSensorTrace(new ChartProfileTrace { Id = rain.Id, Uid = rain.Uid, DataIndex = 0 });
                connection.Save(chart);

                // Makes the sample chart the one shown; SaveSettings(false) leaves the saved units
                // as they are.
                Settings.ActiveChartProfileId = chart.Id;
                Settings.SaveSettings(false);
            }
        }

        /// <summary>
        /// The caller disposes the connection, as PopulateDbWithTestData does with using.
        /// </summary>
        public IDbConnection OpenDbConnection()
        {
            return Db.DatabaseManager.OpenConnection();
        }

        public ValueUnitConverters GetAppValueConverters()
        {
            return UnitConverters;
        }
    }
}
