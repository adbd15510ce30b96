using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using Velsavel.Data.Types;

namespace Velsavel.Data
{
    /// <summary>
    /// A database file: each OpenConnection gives a connection the caller disposes.
    /// </summary>
    public interface IDbManager
    {
        IDbConnection OpenConnection();
    }

    public interface IDbConnection : IDisposable
    {
        /// <summary>The database file's name.</summary>
        string Name { get; }

        /// <summary>A long Select stops when this is cancelled.</summary>
        CancellationToken CancelToken { get; set; }

        List<T> Select<T>() where T : new();
        List<T> Select<T>(Expression<Func<T, bool>> predicate) where T : new();
        List<T> List<T>(string sql, params object[] args) where T : new();

        /// <summary>Inserts or updates the item; updateModified false keeps its Modified as it is.</summary>
        void Save<T>(T item, bool updateModified = true);
        void SaveAll<T>(IEnumerable<T> items, bool updateModified = true);

        void Delete<T>(T item, bool updateModified = true);
        int Delete(Type type, string whereFormat, params object[] args);

        /// <summary>Stores readings of the profile in the table of their type; replace says whether a reading of the same sensor and timestamp is replaced or kept.</summary>
        void InsertSensorData(SensorProfile profile, ISensorData data, bool replace = true);
        void InsertSensorData(SensorProfile profile, IEnumerable<ISensorData> data, bool replace = true);

        void DeleteSensorProfileAndRelated(SensorProfile profile);

        /// <summary>Brings T's table up to T's columns.</summary>
        void AlterTable<T>(IDbManager manager);

        DatabaseInformation GetLatestDatabaseVersionEntry();
        List<SensorProfile> ListSensorProfiles(DatabaseInformation version);
        List<ISensorData> ListSensorRecords(SensorProfile profile, DateTime from, DateTime to);
    }

    /// <summary>Readings grouped by the sensor they belong to.</summary>
    public class SensorDataCollection : Dictionary<SensorProfile, List<ISensorData>>
    {
    }
}
