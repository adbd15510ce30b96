using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SQLite;
using Velsavel.Data;
using Velsavel.Data.Database;

namespace Velsavel.Windows.Aquaflex
{
    /// <summary>
    /// An Aquaflex Data Manager file (.aqd), read as a SQLite database: its tables are the tbl* classes of Velsavel.Windows.Aquaflex.Tables.
    /// </summary>
    public class AquaflexDatabaseManager : SQLiteNetDbManager
    {
        public AquaflexDatabaseManager(string path)
            : base(path)
        {
        }

        public override IDbConnection OpenConnection()
        {
            var db = new SQLiteConnection(new SQLiteConnectionString(Path, SQLiteOpenFlags.ReadOnly, true));
            return new AquaflexDatabaseConnection(db, System.IO.Path.GetFileName(Path));
        }
    }

    /// <summary>
    /// A connection whose Select reads row by row and stops with OperationCanceledException when CancelToken is cancelled.
    /// </summary>
    class AquaflexDatabaseConnection : SQLiteNetDbConnection
    {
        public AquaflexDatabaseConnection(SQLiteConnection db, string name)
            : base(db, name)
        {
        }

        public override List<T> Select<T>()
        {
            return ReadRows(Db.Table<T>());
        }

        public override List<T> Select<T>(Expression<Func<T, bool>> predicate)
        {
            return ReadRows(Db.Table<T>().Where(predicate));
        }

        List<T> ReadRows<T>(TableQuery<T> query)
        {
            CancelToken.ThrowIfCancellationRequested();

            var rows = new List<T>();
            foreach (var row in query.Deferred())
            {
                CancelToken.ThrowIfCancellationRequested();
                rows.Add(row);
            }
            return rows;
        }
    }
}
