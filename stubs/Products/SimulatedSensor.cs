// Stand-in for the firmware of an Aquaflex serial sensor (SI.95, SI.162) behind an opened serial port:
// its serial number, clock, log interval, mode, battery and logged readings. No bytes cross the port;
// the port only has to be open. Each port keeps its sensor for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data;
using Velsavel.Data.Types;

namespace Velsavel.Products
{
    internal class SimulatedSensor
    {
        const int MemoryReadings = 8192;
        const int BlockReadings = 64;

        static readonly Dictionary<string, SimulatedSensor> Sensors = new Dictionary<string, SimulatedSensor>();

        TimeSpan _clockOffset;
        int _logIntervalMinutes = 15;
        SI162SensorMode _mode = SI162SensorMode.Logging;
        DateTime _loggingStartUtc;
        DateTime? _loggingStopUtc;

        public string ProductName { get; private set; }

        public string Serial { get; private set; }

        public double BatteryVolts { get; private set; }

        SimulatedSensor(string productName, string serial)
        {
            ProductName = productName;
            Serial = serial;
            BatteryVolts = 3.6;
            // The sensor's clock has drifted from the PC's; it has logged for a week
            _clockOffset = TimeSpan.FromSeconds(-95);
            _loggingStartUtc = Align(ClockUtc.AddDays(-7));
        }

        /// <summary>The sensor of this product on the port, made on first use.</summary>
        public static SimulatedSensor ForPort(string productName, string serialPrefix, string portName)
        {
            lock (Sensors)
            {
                var key = productName + "|" + portName;
                SimulatedSensor sensor;
                if (!Sensors.TryGetValue(key, out sensor))
                {
                    uint hash = 2166136261;
                    foreach (var c in portName)
                        hash = (hash ^ c) * 16777619;
                    sensor = Sensors[key] = new SimulatedSensor(productName, serialPrefix + (hash % 100000).ToString("D5"));
                }
                return sensor;
            }
        }

        public DateTime ClockUtc
        {
            get { return DateTime.UtcNow + _clockOffset; }
        }

        public void SetClock(DateTime time)
        {
            lock (this)
                _clockOffset = time.ToUniversalTime() - DateTime.UtcNow;
        }

        /// <summary>Log interval in minutes; a new interval starts a new log.</summary>
        public int LogIntervalMinutes
        {
            get { return _logIntervalMinutes; }
            set
            {
                lock (this)
                {
                    _logIntervalMinutes = value;
                    ResetLogging();
                }
            }
        }

        public SI162SensorMode Mode
        {
            get { return _mode; }
            set
            {
                lock (this)
                {
                    var wasLogging = _mode != SI162SensorMode.ReadingOnly;
                    _mode = value;
                    if (wasLogging && value == SI162SensorMode.ReadingOnly)
                        _loggingStopUtc = ClockUtc;
                    else if (!wasLogging && value != SI162SensorMode.ReadingOnly)
                        ResetLogging();
                }
            }
        }

        /// <summary>Clears the logged readings; logging starts again from the sensor's clock.</summary>
        public void ResetLogging()
        {
            lock (this)
            {
                _loggingStartUtc = Align(ClockUtc);
                _loggingStopUtc = _mode == SI162SensorMode.ReadingOnly ? _loggingStartUtc : (DateTime?)null;
            }
        }

        /// <summary>The reading the sensor measures at a time: a daily temperature swing and a slow moisture cycle.</summary>
        public AquaflexData ReadingAt(DateTime utc)
        {
            var seconds = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(utc);
            var days = seconds / 86400.0;
            return new AquaflexData
            {
                Timestamp = seconds,
                SensorUid = Serial,
                Moisture = Math.Round(28 + 6 * Math.Sin(2 * Math.PI * days / 3), 1),
                Temperature = Math.Round(14 + 5 * Math.Sin(2 * Math.PI * days), 1),
            };
        }

        /// <summary>The logged readings after from and up to to (sensor clock, UTC), oldest first.</summary>
        public List<AquaflexData> LoggedReadings(DateTime? from, DateTime? to)
        {
            lock (this)
            {
                var interval = TimeSpan.FromMinutes(_logIntervalMinutes);
                var end = _loggingStopUtc ?? ClockUtc;
                var count = (end - _loggingStartUtc).Ticks / interval.Ticks;
                var first = Math.Max(1, count - MemoryReadings + 1);

                var readings = new List<AquaflexData>();
                for (var i = first; i <= count; i++)
                {
                    var time = _loggingStartUtc + TimeSpan.FromTicks(interval.Ticks * i);
                    if (from.HasValue && time <= AsUtc(from.Value))
                        continue;
                    if (to.HasValue && time > AsUtc(to.Value))
                        break;
                    readings.Add(ReadingAt(time));
                }
                return readings;
            }
        }

        /// <summary>
        /// Reads the log in memory blocks, handing each block to progress (sender is the connector); a handler's Cancel stops the download.
        /// </summary>
        public SensorDataCollection Download(object sender, EventHandler<DownloadProgressEventArgs> progress, DateTime? from, DateTime? to)
        {
            var readings = LoggedReadings(from, to);
            var profile = new SensorProfile
            {
                Uid = Serial,
                Created = DateTime.Now,
                Name = string.Format("Aquaflex {0} {1}", ProductName, Serial),
                DataType = typeof(AquaflexData).FullName,
            };

            var result = new SensorDataCollection();
            result[profile] = new List<ISensorData>();
            for (var i = 0; i < readings.Count; i += BlockReadings)
            {
                var block = readings.Skip(i).Take(BlockReadings).Cast<ISensorData>().ToList();
                result[profile].AddRange(block);
                profile.LatestDataTimeStamp = block.Last().DataDateTimeUtc;

                var args = new DownloadBlockProgressEventArgs
                {
                    PercentComplete = Math.Floor(100.0 * (i + block.Count) / readings.Count),
                    BlockSensorDataCollection = new SensorDataCollection { { profile, block } },
                };
                if (progress != null)
                    progress(sender, args);
                if (args.Cancel)
                    break;
            }
            return result;
        }

        /// <summary>The memory as text: the settings and one entry of hex bytes per 64-byte page of logged readings.</summary>
        public Dictionary<string, string> DumpMemory(Action<double> progress)
        {
            var readings = LoggedReadings(null, null);
            var memory = new Dictionary<string, string>
            {
                { "Serial", Serial },
                { "LogInterval", LogIntervalMinutes.ToString() },
                { "LogStart", _loggingStartUtc.ToString("o") },
            };

            const int perPage = 16;
            for (var i = 0; i < readings.Count; i += perPage)
            {
                var bytes = readings.Skip(i).Take(perPage).SelectMany(r =>
                {
                    var m = (ushort)Math.Round(r.Moisture * 10);
                    var t = (ushort)Math.Round(r.Temperature * 10 + 500);
                    return new[] { (byte)(m >> 8), (byte)m, (byte)(t >> 8), (byte)t };
                });
                memory[(i * 4).ToString("X4")] = string.Concat(bytes.Select(b => b.ToString("X2")));
                if (progress != null)
                    progress(100.0 * Math.Min(i + perPage, readings.Count) / readings.Count);
            }
            return memory;
        }

        DateTime Align(DateTime utc)
        {
            var interval = TimeSpan.FromMinutes(_logIntervalMinutes).Ticks;
            return new DateTime(utc.Ticks - utc.Ticks % interval, DateTimeKind.Utc);
        }

        // Times read back from the database carry no kind; the app keeps them in UTC
        static DateTime AsUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime();
        }
    }
}
