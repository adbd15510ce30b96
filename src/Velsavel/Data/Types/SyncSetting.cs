/*
 * Stores one sync setting as a SQLite row, with its type-specific options serialised into
 * PreferencesData and read back on demand. Name, SyncInterval and SyncPeriodSeconds go through Set
 * and raise PropertyChanged when they change; the other properties raise nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SQLite;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// How and when one source is synced; its type-specific preferences are kept as JSON text.
    /// </summary>
    public class SyncSetting : INotifyPropertyChanged
    {
        /// <summary>
        /// The base preferences; GetPreferences and SetPreferences accept this class or a derived
        /// type that carries more options.
        /// </summary>
        public class SyncSettingPrefs
        {
            public string SyncResult { get; set; }
            public string UidFilter { get; set; }
        }

        /// <summary>
        /// The members take 0, 1 and 2 in this order, so reordering them changes the number behind
        /// each mode.
        /// </summary>
        public enum SyncMode
        {
            Pull,
            Push,
            PushPull
        }

        string _name;
        int _syncInterval;
        int _syncPeriodSeconds;

        public event PropertyChangedEventHandler PropertyChanged;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string Uid { get; set; }

        public string SyncType { get; set; }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public SyncMode Mode { get; set; }

        /// <summary>Seconds between syncs; -1 syncs on connect only, 0 never.</summary>
        public int SyncInterval
        {
            get { return _syncInterval; }
            set { Set(ref _syncInterval, value); }
        }

        /// <summary>How far back a sync reaches, in seconds; 0 or less for all.</summary>
        public int SyncPeriodSeconds
        {
            get { return _syncPeriodSeconds; }
            set { Set(ref _syncPeriodSeconds, value); }
        }

        public DateTime? SyncTime { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Modified { get; set; }

        public string PreferencesData { get; set; }

        [Ignore]
        public SyncSettingPrefs Preferences
        {
            // Deserialises afresh on each get, so changing the returned object changes nothing
            // stored until it is passed to SetPreferences.
            get { return GetPreferences<SyncSettingPrefs>(); }
        }

        public T GetPreferences<T>() where T : SyncSettingPrefs
        {
            // Blank or whitespace text gives null; malformed JSON makes JsonSerializer throw
            // JsonException.
            return string.IsNullOrWhiteSpace(PreferencesData) ? null : JsonSerializer.Deserialize<T>(PreferencesData);
        }

        public void SetPreferences<T>(T preferences) where T : SyncSettingPrefs
        {
            // Serialises as T, so a derived type's extra properties are kept only when T is that
            // derived type; null clears the stored text.
            PreferencesData = preferences == null ? null : JsonSerializer.Serialize(preferences);
        }

        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The static Equals compares boxed ints and strings by value, so reassigning an equal
            // value raises no event.
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
