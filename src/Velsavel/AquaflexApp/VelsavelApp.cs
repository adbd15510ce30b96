using System;
using System.IO;
using System.Text.Json;
using Velsavel.Data;
using Velsavel.Data.Database;

namespace Velsavel.Products.AquaflexApp
{
    /// <summary>
    /// The running app: its database, its settings (kept in a file in the app folder) and its unit converters.
    /// </summary>
    public class VelsavelApp
    {
        public class AppSettingsData
        {
            public int ActiveChartProfileId { get; set; }
            public string RainfallUnit { get; set; }
            public string TemperatureUnit { get; set; }

            /// <summary>Writes the settings to the app folder; saveUnits first takes the units from UnitConverters.</summary>
            public void SaveSettings(bool saveUnits)
            {
                if (saveUnits)
                {
                    RainfallUnit = UnitConverters.RainfallUnit;
                    TemperatureUnit = UnitConverters.TemperatureUnit;
                }
                if (Current != null)
                    File.WriteAllText(Current.SettingsPath, JsonSerializer.Serialize(this));
            }
        }

        public static string ApplicationVersion { get; set; }

        public static VelsavelApp Current { get; private set; }

        public static AppSettingsData Settings { get; private set; } = new AppSettingsData();

        public static ValueUnitConverters UnitConverters { get { return ValueUnitConverters.Default; } }

        public GenericDatabase Db { get; private set; }

        public string Folder { get; private set; }

        string SettingsPath { get { return Path.Combine(Folder, "appsettings.json"); } }

        VelsavelApp(string folder, GenericDatabase db)
        {
            Folder = folder;
            Db = db;
        }

        /// <summary>Makes the app current over the database, reading its settings from the folder.</summary>
        public static void Init(string folder, GenericDatabase database)
        {
            Directory.CreateDirectory(folder);
            Current = new VelsavelApp(folder, database);
            Settings = File.Exists(Current.SettingsPath)
                ? JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(Current.SettingsPath))
                : new AppSettingsData();
        }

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
