/*
 * Stores one sensor as a SQLite row, where the attributes mark the auto-increment key and the
 * indexed Uid, and DataTypeShortName is left out of the table. DataType names a reading class in
 * this assembly, which GetDataType resolves. Only Name raises PropertyChanged, so bindings see
 * changes to no other property.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SQLite;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A sensor: its identity, the type of its readings (DataType, the reading class's full name) and its preferences.
    /// </summary>
    public class SensorProfile : INotifyPropertyChanged
    {
        string _name;
        DateTime? _latestDataTimeStamp;

        public event PropertyChangedEventHandler PropertyChanged;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string Uid { get; set; }

        public string Name
        {
            get { return _name; }
            set
            {
                // Returning before the assignment means setting the same name again raises no
                // PropertyChanged.
                if (_name == value)
                    return;
                _name = value;
                OnPropertyChanged();
            }
        }

        public DateTime Created { get; set; }
        public DateTime? Modified { get; set; }

        public string DataType { get; set; }
        public string DataTypeTag { get; set; }
        /// <summary>The newest reading's time, in UTC (kept as UTC when read back from the file, which stores no kind).</summary>
        public DateTime? LatestDataTimeStamp
        {
            get { return _latestDataTimeStamp; }
            // SpecifyKind relabels the value without converting it: a local 09:00 stored here
            // reads back as 09:00 UTC, so callers must pass UTC values.
            set { _latestDataTimeStamp = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value; }
        }

        public string Preferences { get; set; }
        public DateTime? PreferencesModified { get; set; }
        public string PreferencesType { get; set; }

        public int? ConfigId { get; set; }
        public string ConfigType { get; set; }
        public int? ConnectionId { get; set; }
        public string ConnectionType { get; set; }

        public double? GPSLat { get; set; }
        public double? GPSLong { get; set; }

        [Ignore]
        public string DataTypeShortName
        {
            get
            {
                if (string.IsNullOrEmpty(DataType))
                    return DataType;
                // With no dot, LastIndexOf gives -1 and the whole name is kept;
                // "Velsavel.Data.Types.AquaflexData" gives "AquaflexData".
                return DataType.Substring(DataType.LastIndexOf('.') + 1);
            }
        }

        public Type GetDataType()
        {
            // Looks only in this class's assembly; a name that matches no type there gives null,
            // which callers such as CSVImport test for.
            return string.IsNullOrEmpty(DataType) ? null : typeof(SensorProfile).Assembly.GetType(DataType);
        }

        public static string NewUid()
        {
            // The "N" format is 32 hex digits with no hyphens; the first 12, uppercased, make a
            // shorter id with less randomness than the full Guid.
            return Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
