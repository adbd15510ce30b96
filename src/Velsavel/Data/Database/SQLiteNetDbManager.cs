/*
 * Carries out the app's SQLite reads and writes through sqlite-net. The manager keeps only the
 * file path, and each OpenConnection makes a new connection named after the file, which the caller
 * disposes to close it. Writes that touch several rows run inside one transaction, so an exception
 * part way rolls the whole batch back. Reading tables are found from each reading's runtime type
 * or from the profile's data type, so the same methods serve every reading class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SQLite;
using Velsavel.Data.Types;

namespace Velsavel.Data.Database
{
    /// <summary>
    /// An IDbManager over a SQLite file, through sqlite-net.
    /// </summary>
    public class SQLiteNetDbManager : IDbManager
    {
        public string Path { get; private set; }

        public SQLiteNetDbManager(string path)
        {
            Path = path;
        }

        public virtual IDbConnection OpenConnection()
        {
            return new SQLiteNetDbConnection(new SQLiteConnection(Path), System.IO.Path.GetFileName(Path));
        }
    }

    public class SQLiteNetDbConnection : IDbConnection
    {
        protected SQLiteConnection Db { get; private set; }

        public string Name { get; private set; }

        public CancellationToken CancelToken { get; set; }

        public SQLiteNetDbConnection(SQLiteConnection db, string name)
        {
            Db = db;
            // Waits up to ten seconds for a lock held by another connection before a command fails
            // as busy.
            Db.BusyTimeout = TimeSpan.FromSeconds(10);
            Name = name;
        }

        public void Dispose()
        {
            Db.Dispose();
        }

        public virtual List<T> Select<T>() where T : new()
        {
            return Db.Table<T>().ToList();
        }

        public virtual List<T> Select<T>(Expression<Func<T, bool>> predicate) where T : new()
        {
            return Db.Table<T>().Where(predicate).ToList();
        }

        public List<T> List<T>(string sql, params object[] args) where T : new()
        {
            return Db.Query<T>(sql, args);
        }

        public void Save<T>(T item, bool updateModified = true)
        {
            // The mapping comes from the runtime type rather than T, so an item passed as an
            // interface still maps to its own table.
            var mapping = Db.GetMapping(item.GetType());
            if (updateModified)
            {
                var modified = mapping.FindColumnWithPropertyName("Modified");
                if (modified != null)
                    modified.SetValue(item, DateTime.Now);
            }

            var key = mapping.PK;
            // A nonzero auto-increment key means an update; if that touches no row, or the key is
            // 0 or not auto-increment, the item is inserted, e.g. Id 5 updates row 5, and Id 0
            // inserts and sqlite-net fills in the new Id.
            if (key != null && key.IsAutoInc && Convert.ToInt64(key.GetValue(item)) != 0 && Db.Update(item) > 0)
                return;

            Db.Insert(item);
        }

        public void SaveAll<T>(IEnumerable<T> items, bool updateModified = true)
        {
            Db.RunInTransaction(() =>
            {
                foreach (var item in items)
                    Save(item, updateModified);
            });
        }

        public void Delete<T>(T item, bool updateModified = true)
        {
            Db.Delete(item);
        }

        public int Delete(Type type, string whereFormat, params object[] args)
        {
            var mapping = Db.GetMapping(type);
            // Each {n} in whereFormat becomes a ? bound to args in order, e.g. "SensorId = {0} AND
            // DataIndex = {1}" becomes "SensorId = ? AND DataIndex = ?".
            var where = string.Format(whereFormat, args.Select((a, i) => "?").ToArray());
            return Db.Execute(string.Format("DELETE FROM \"{0}\" WHERE {1}", mapping.TableName, where), args);
        }

        public void InsertSensorData(SensorProfile profile, ISensorData data, bool replace = true)
        {
            InsertSensorData(profile, new[] { data }, replace);
        }

        public void InsertSensorData(SensorProfile profile, IEnumerable<ISensorData> data, bool replace = true)
        {
            var tables = new HashSet<Type>();
            Db.RunInTransaction(() =>
            {
                foreach (var reading in data)
                {
                    var table = Db.GetMapping(reading.GetType()).TableName;
                    // CreateTable adds a missing table or columns; the set limits it to the first
                    // reading of each class in the batch.
                    if (tables.Add(reading.GetType()))
                        Db.CreateTable(reading.GetType());

                    var where = string.Format("FROM \"{0}\" WHERE SensorUid = ? AND Timestamp = ?", table);
                    // With replace, a stored reading of this sensor at the same timestamp is
                    // deleted first; without it, the stored one wins and the new reading is
                    // skipped.
                    if (replace)
                        Db.Execute("DELETE " + where, profile.Uid, reading.Timestamp);
                    else if (Db.ExecuteScalar<int>("SELECT COUNT(*) " + where, profile.Uid, reading.Timestamp) > 0)
                        continue;

                    // Id 0 makes the insert assign a fresh key, and the reading is tied to the
                    // profile by both Id and Uid.
                    reading.Id = 0;
                    reading.SensorId = profile.Id;
                    reading.SensorUid = profile.Uid;
                    Db.Insert(reading);

                    // Only inserted readings count, and the latest time only moves forward: stored
                    // 10:00 with a reading at 09:00 stays 10:00.
                    if (profile.LatestDataTimeStamp == null || profile.LatestDataTimeStamp < reading.DataDateTimeUtc)
                        profile.LatestDataTimeStamp = reading.DataDateTimeUtc;
                }

                // An unsaved profile (Id 0) keeps the new time only in memory.
                if (profile.Id != 0)
                    Db.Execute("UPDATE SensorProfile SET LatestDataTimeStamp = ? WHERE Id = ?", profile.LatestDataTimeStamp, profile.Id);
            });
        }

        public void DeleteSensorProfileAndRelated(SensorProfile profile)
        {
            Db.RunInTransaction(() =>
            {
                // Readings go by Uid, notes by Id, then the profile row, all in one transaction.
                var type = profile.GetDataType();
                if (type != null)
                    Db.Execute(string.Format("DELETE FROM \"{0}\" WHERE SensorUid = ?", Db.GetMapping(type).TableName), profile.Uid);
                Db.Execute("DELETE FROM ChartAnnotation WHERE SensorId = ?", profile.Id);
                Db.Delete<SensorProfile>(profile.Id);
            });
        }

        public void AlterTable<T>(IDbManager manager)
        {
            Db.CreateTable(typeof(T));
        }

        public bool HasTable(string name)
        {
            return Db.GetTableInfo(name).Count > 0;
        }

        /// <summary>Whether a table of the types, or a column of one, is missing from the file.</summary>
        public bool HasMissingColumns(IEnumerable<Type> types)
        {
            foreach (var type in types)
            {
                var mapping = Db.GetMapping(type);
                var columns = Db.GetTableInfo(mapping.TableName).Select(c => c.Name).ToList();
                // Names are compared ignoring case, as SQLite treats identifiers; one missing
                // table or column of any type is enough.
                if (mapping.Columns.Any(c => !columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        public void CreateTables(IEnumerable<Type> types, bool dropFirst)
        {
            Db.RunInTransaction(() =>
            {
                foreach (var type in types)
                {
                    // Dropping first loses every row of the table; otherwise CreateTable keeps the
                    // rows and only adds what is missing.
                    if (dropFirst)
                        Db.Execute(string.Format("DROP TABLE IF EXISTS \"{0}\"", Db.GetMapping(type).TableName));
                    Db.CreateTable(type);
                }
            });
        }

        public DatabaseInformation GetLatestDatabaseVersionEntry()
        {
            // Without the version table there is no entry; otherwise the highest VersionNumber
            // wins, or null if the table is empty.
            if (!HasTable("DatabaseInformation"))
                return null;
            return Db.Table<DatabaseInformation>().OrderByDescending(q => q.VersionNumber).FirstOrDefault();
        }

        public List<SensorProfile> ListSensorProfiles(DatabaseInformation version)
        {
            return Db.Table<SensorProfile>().ToList();
        }

        public List<ISensorData> ListSensorRecords(SensorProfile profile, DateTime from, DateTime to)
        {
            var type = profile.GetDataType();
            if (type == null)
                return new List<ISensorData>();

            var mapping = Db.GetMapping(type);
            // No reading type or no table yet gives an empty list rather than a query.
            if (!HasTable(mapping.TableName))
                return new List<ISensorData>();

            // Both ends are inclusive and are converted to UTC unix seconds to match Timestamp;
            // rows come back oldest first.
            var sql = string.Format("SELECT * FROM \"{0}\" WHERE SensorUid = ? AND Timestamp >= ? AND Timestamp <= ? ORDER BY Timestamp", mapping.TableName);
            return Db.Query(mapping, sql, profile.Uid, VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(from), VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(to))
                .Cast<ISensorData>()
                .ToList();
        }
    }
}
