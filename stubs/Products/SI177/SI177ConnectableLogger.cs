// Stand-in for the Aquaflex SI.177 Bluetooth logger's protocol (the maker's library is not available).
// A platform class (WindowsSI177ConnectableLogger) reaches the logger's GATT service 0000af00-5151-efde-1523-785feabcd123
// through its Connect/Disconnect/ReadCharacteristic/WriteCharacteristic overrides; this base speaks to the logger only
// through them, over three characteristics (all numbers little-endian, times UTC unix seconds):
//   system 0000af01-... (read):  byte version, byte n + n bytes serial (ASCII), byte m + m bytes name (UTF-8)
//   time   0000af02-... (write): uint32 the time the logger's clock is set to
//   data   0000af03-... (write): uint32 from, which starts a transfer of the records logged at or after it;
//                        (read):  uint32 records in the transfer, byte k, then k records of 10 bytes:
//                                 uint32 time, byte channel, byte kind, int16 value1, int16 value2
//                                 (kind 0 Aquaflex: moisture x10, temperature x10 in C; kind 1 rain gauge: rain in 0.1 mm);
//                                 a block with k = 0 ends the transfer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velsavel.Data;
using Velsavel.Data.Types;

namespace Velsavel.Products.SI177
{
    /// <summary>
    /// A download's progress (or its end): the percent done, the readings of the block (or of the whole download) and Cancel, which a handler sets to stop it.
    /// </summary>
    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public double Percent { get; set; }

        public bool Cancel { get; set; }

        public SensorDataCollection Data { get; set; }
    }

    /// <summary>
    /// An SI.177 logger found by a scan.
    /// </summary>
    public abstract class SI177ConnectableLogger : ConnectableDevice
    {
        const string SystemCharacteristic = "0000af01-5151-efde-1523-785feabcd123";
        const string TimeCharacteristic = "0000af02-5151-efde-1523-785feabcd123";
        const string DataCharacteristic = "0000af03-5151-efde-1523-785feabcd123";
        const int HeartbeatMilliseconds = 5000;
        const int RecordLength = 10;

        readonly object _link = new object();
        CancellationTokenSource _heartbeat;

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadComplete;

        protected abstract void Connect();

        protected abstract void Disconnect();

        protected abstract bool WriteCharacteristic(string uuid, byte[] value);

        protected abstract byte[] ReadCharacteristic(string uuid);

        public Task ConnectAsync()
        {
            return Task.Run(() => Connect());
        }

        public Task DisconnectAsync()
        {
            return Task.Run(() =>
            {
                StopHeartbeat();
                Disconnect();
            });
        }

        /// <summary>
        /// Reads the logger's serial and name from its system characteristic; a logger that does not answer is Disconnected.
        /// </summary>
        protected void ReadSystemFromDevice()
        {
            if (!ReadSystem())
            {
                State = ConnectableDeviceState.Disconnected;
            }
        }

        /// <summary>
        /// Keeps the link alive by reading the system characteristic while Connected; when the logger stops answering it is Disconnected.
        /// </summary>
        protected void StartHeartbeat()
        {
            StopHeartbeat();
            var cancel = new CancellationTokenSource();
            _heartbeat = cancel;

            Task.Run(async () =>
            {
                while (!cancel.IsCancellationRequested && State == ConnectableDeviceState.Connected)
                {
                    await Task.Delay(HeartbeatMilliseconds).ConfigureAwait(false);
                    if (cancel.IsCancellationRequested || State != ConnectableDeviceState.Connected)
                    {
                        break;
                    }

                    bool answered;
                    try
                    {
                        answered = ReadSystem();
                    }
                    catch (Exception)
                    {
                        answered = false;
                    }

                    if (!answered && !cancel.IsCancellationRequested)
                    {
                        Velsavel.Debug.Warning("SI177ConnectableLogger: {0} stopped answering", Name);
                        State = ConnectableDeviceState.Disconnected;
                    }
                }
            });
        }

        /// <summary>
        /// Sets the logger's clock.
        /// </summary>
        public Task SetTimeAsync(DateTime time)
        {
            return Task.Run(() =>
            {
                var value = BitConverter.GetBytes((uint)VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(time));
                lock (_link)
                {
                    if (!WriteCharacteristic(TimeCharacteristic, value))
                    {
                        throw new Exception(string.Format("{0} did not take the time", Name));
                    }
                }
            });
        }

        /// <summary>
        /// Downloads the records logged at or after from (all when null), block by block: each block is handed on through
        /// DownloadProgressChanged (a handler's Cancel stops the download), and all of them through DownloadComplete.
        /// </summary>
        public Task DownloadDataAsync(DateTime? from)
        {
            return Task.Run(() =>
            {
                var fromTimestamp = from.HasValue ? VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(from.Value.Kind == DateTimeKind.Local ? from.Value : DateTime.SpecifyKind(from.Value, DateTimeKind.Utc)) : 0;
                var all = new SensorDataCollection();
                var profiles = new Dictionary<int, SensorProfile>();
                double percent = 0;
                bool cancel = false;
                long received = 0;

                lock (_link)
                {
                    if (!WriteCharacteristic(DataCharacteristic, BitConverter.GetBytes((uint)Math.Max(0, fromTimestamp))))
                    {
                        throw new Exception(string.Format("{0} did not start the download", Name));
                    }

                    while (!cancel)
                    {
                        var block = ReadCharacteristic(DataCharacteristic);
                        if (block == null || block.Length < 5)
                        {
                            throw new Exception(string.Format("{0} stopped answering during the download", Name));
                        }

                        var total = BitConverter.ToUInt32(block, 0);
                        var count = block[4];
                        if (count == 0)
                        {
                            break;
                        }
                        if (block.Length < 5 + count * RecordLength)
                        {
                            throw new Exception(string.Format("{0} sent a short block", Name));
                        }

                        var blockData = new SensorDataCollection();
                        for (var i = 0; i < count; i++)
                        {
                            var offset = 5 + i * RecordLength;
                            var timestamp = (int)BitConverter.ToUInt32(block, offset);
                            var channel = block[offset + 4];
                            var kind = block[offset + 5];
                            var value1 = BitConverter.ToInt16(block, offset + 6);
                            var value2 = BitConverter.ToInt16(block, offset + 8);

                            var profile = GetChannelProfile(profiles, channel, kind);
                            ISensorData reading;
                            if (profile.DataType == typeof(DepthData).FullName)
                            {
                                reading = new DepthData { SensorUid = profile.Uid, Timestamp = timestamp, Value = value1 / 10000.0 };
                            }
                            else
                            {
                                reading = new AquaflexData { SensorUid = profile.Uid, Timestamp = timestamp, Moisture = value1 / 10.0, Temperature = value2 / 10.0 };
                            }

                            Add(blockData, profile, reading);
                            Add(all, profile, reading);
                        }

                        received += count;
                        percent = total > 0 ? Math.Min(100.0, received * 100.0 / total) : 100.0;

                        var progress = new DownloadProgressChangedEventArgs { Percent = percent, Data = blockData };
                        DownloadProgressChanged?.Invoke(this, progress);
                        cancel = progress.Cancel;
                    }
                }

                if (!cancel)
                {
                    percent = 100;
                }

                DownloadComplete?.Invoke(this, new DownloadProgressChangedEventArgs { Percent = percent, Cancel = cancel, Data = all });
            });
        }

        bool ReadSystem()
        {
            byte[] value;
            lock (_link)
            {
                value = ReadCharacteristic(SystemCharacteristic);
            }

            if (value == null || value.Length < 3)
            {
                return false;
            }

            var serialLength = value[1];
            if (value.Length < 3 + serialLength || value.Length < 3 + serialLength + value[2 + serialLength])
            {
                return false;
            }

            Serial = Encoding.ASCII.GetString(value, 2, serialLength);
            Name = Encoding.UTF8.GetString(value, 3 + serialLength, value[2 + serialLength]);
            return true;
        }

        void StopHeartbeat()
        {
            if (_heartbeat != null)
            {
                _heartbeat.Cancel();
                _heartbeat = null;
            }
        }

        SensorProfile GetChannelProfile(Dictionary<int, SensorProfile> profiles, byte channel, byte kind)
        {
            SensorProfile profile;
            if (!profiles.TryGetValue(channel, out profile))
            {
                profile = new SensorProfile
                {
                    Uid = string.Format("{0}-{1}", Serial, channel),
                    Created = DateTime.UtcNow,
                    DataType = kind == 1 ? typeof(DepthData).FullName : typeof(AquaflexData).FullName,
                    DataTypeTag = kind == 1 ? "raingauge" : null
                };
                profiles[channel] = profile;
            }
            return profile;
        }

        static void Add(SensorDataCollection collection, SensorProfile profile, ISensorData reading)
        {
            List<ISensorData> readings;
            if (!collection.TryGetValue(profile, out readings))
            {
                readings = new List<ISensorData>();
                collection[profile] = readings;
            }
            readings.Add(reading);
        }
    }
}
