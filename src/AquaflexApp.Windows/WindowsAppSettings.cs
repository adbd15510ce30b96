/*
 * Locates and persists application settings. Database and log files live in a machine-wide folder
 * under the common application data directory. The settings file lives in the per-user application
 * data directory. Load reads that file through the base class's stream reader, or writes defaults
 * when the file is absent. Save always overwrites it.
 */
using System;
using System.IO;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class WindowsAppSettings : AppSettings
    {
        /// <summary>
        /// These paths are recomputed from the environment on every read.
        /// </summary>
        public static string ApplicationFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Aquaflex");
            }
        }

        public static string ApplicationLogFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Aquaflex", "logs");
            }
        }

        public static string SettingsFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AquaflexData");
            }
        }

        public static string SettingsFilePath
        {
            get
            {
                return Path.Combine(SettingsFolder, "settings.cfg");
            }
        }

        /// <summary>
        /// Sits in the machine-wide folder, so every user on the machine shares the default
        /// database.
        /// </summary>
        public static string DefaultDbPath
        {
            get
            {
                return Path.Combine(ApplicationFolder, "AquaflexData.db3");
            }
        }

        public string UpdateInstallerPath { get; set; }
        public string DatabasePath { get; set; }
        public string SerialPort { get; set; }

        public double WindowSizeH { get; set; }
        public double WindowSizeW { get; set; }
        public double WindowPositionX { get; set; }
        public double WindowPositionY { get; set; }

        public string WindowState { get; set; }

        public bool ExportOptionIncludeSiteDetailsRow { get; set; }
        public bool ExportOptionIncludeSensorUIDHeadings { get; set; }
        public bool ExportOptionIncludeSensorUIDRow { get; set; }

        /// <summary>
        /// The log folder is nested inside the application folder. CreateDirectory also makes any
        /// missing parent folders.
        /// </summary>
        public static void InitFolders()
        {
            if (!Directory.Exists(ApplicationFolder))
                Directory.CreateDirectory(ApplicationFolder);

            if (!Directory.Exists(ApplicationLogFolder))
                Directory.CreateDirectory(ApplicationLogFolder);

            if (!Directory.Exists(SettingsFolder))
                Directory.CreateDirectory(SettingsFolder);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. The folder is recreated here in case
        /// InitFolders was never called.
        /// </summary>
        public void Save()
        {
            if (!Directory.Exists(SettingsFolder))
                Directory.CreateDirectory(SettingsFolder);

            using (var output = new FileStream(SettingsFilePath, FileMode.Create, FileAccess.Write))
            {
                SaveSettingsToStream(output);
            }
        }

        /// <summary>
        /// When no file exists, only the database path and the three export options get explicit
        /// defaults; window size and position stay at zero. The defaults are saved at once so the
        /// next Load finds a file.
        /// </summary>
        public void Load()
        {
            if (!Directory.Exists(SettingsFolder))
                Directory.CreateDirectory(SettingsFolder);

            if (File.Exists(SettingsFilePath))
            {
                using (var file = new FileStream(SettingsFilePath, FileMode.Open, FileAccess.Read))
                {
                    LoadSettingsFromStream(file);
                }
            }
            else
            {
                //Set Default Settings
                DatabasePath = DefaultDbPath;
                ExportOptionIncludeSensorUIDHeadings = true;
                ExportOptionIncludeSiteDetailsRow = false;
                ExportOptionIncludeSensorUIDRow = false;

                Save();
            }
        }
    }
}
