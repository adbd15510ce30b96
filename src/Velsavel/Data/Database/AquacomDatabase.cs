using System;
using System.Threading.Tasks;
using Velsavel.Data.Types;

namespace Velsavel.Data.Database
{
    /// <summary>
    /// A database reached through its IDbManager.
    /// </summary>
    public class GenericDatabase
    {
        public IDbManager DatabaseManager { get; private set; }

        public GenericDatabase(IDbManager databaseManager)
        {
            DatabaseManager = databaseManager;
        }
    }

    /// <summary>
    /// The Aquaflex app's database: CheckDatabaseAsync creates the schema on a new file and brings an older one up to date.
    /// </summary>
    public class AquacomDatabase : GenericDatabase
    {
        public const double CurrentVersion = 2.0;

        static readonly Type[] Tables =
        {
            typeof(DatabaseInformation), typeof(SensorProfile), typeof(SyncSetting), typeof(ChartProfile), typeof(ChartAnnotation),
            typeof(StationProfile), typeof(AquaflexData), typeof(DepthData), typeof(AnalogData)
        };

        /// <summary>Readings carry UTC timestamps (the desktop app's databases always do).</summary>
        public static bool HasUTCTimestamps { get; set; }

        public event EventHandler UpgradeStarting;
        public event EventHandler UpgradeComplete;

        readonly bool _readOnly;
        readonly bool _dropTables;
        readonly bool _createTables;

        /// <summary>logQueries is taken as the caller passes it; the store writes no query log.</summary>
        public AquacomDatabase(IDbManager databaseManager, bool readOnly, bool dropTables, bool createTables, bool logQueries)
            : base(databaseManager)
        {
            _readOnly = readOnly;
            _dropTables = dropTables;
            _createTables = createTables;
        }

        /// <summary>
        /// Creates the schema on a new file, or, when upgrade is set, brings a file at an older version (or one missing a table or column) up to date between UpgradeStarting and UpgradeComplete.
        /// </summary>
        public Task CheckDatabaseAsync(bool upgrade)
        {
            return Task.Run(() =>
            {
                using (var connection = (SQLiteNetDbConnection)DatabaseManager.OpenConnection())
                {
                    var version = connection.GetLatestDatabaseVersionEntry();
                    var isNew = !connection.HasTable("SensorProfile");
                    var isCurrent = version != null && version.VersionNumber >= CurrentVersion;
                    if (_readOnly || !_createTables || (isCurrent && !connection.HasMissingColumns(Tables)))
                        return;

                    if (!isNew && !upgrade)
                        throw new InvalidOperationException(string.Format("The database is at version {0}; {1} is needed", version != null ? version.VersionNumber : 0, CurrentVersion));

                    if (!isNew)
                    {
                        Debug.Info("Database: upgrading {0} from version {1}", connection.Name, version != null ? version.VersionNumber : 0);
                        UpgradeStarting?.Invoke(this, EventArgs.Empty);
                    }

                    connection.CreateTables(Tables, _dropTables);
                    if (!isCurrent)
                        connection.Save(new DatabaseInformation { VersionNumber = CurrentVersion, Created = DateTime.UtcNow });

                    if (!isNew)
                        UpgradeComplete?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }
}
