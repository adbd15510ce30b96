// Stand-in for the Aquaflex SI.95 sensor's connector: drives the simulated sensor (SimulatedSensor) on the opened port.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Velsavel.Data;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;

namespace Velsavel.Products.SI95
{
    /// <summary>The SI.95's configuration block.</summary>
    public class SI95ConfigBlock
    {
        public double BatteryVoltage { get; set; }
    }

    public class SI95ProductConnector : IProductConnector
    {
        readonly SerialPort _port;
        readonly SimulatedSensor _sensor;

        public event EventHandler<CommunicationEventArgs> OnCommunication;
        public event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;
        public event EventHandler<DownloadProgressEventArgs> OnDownloadProgressChanged;

        public SI95ProductConnector(SerialPort port)
        {
            _port = port;
            _sensor = SimulatedSensor.ForPort("SI.95", "95", port.PortName);
        }

        public string DeviceName { get { return _port.PortName; } }
        public string DeviceUid { get { return _sensor.Serial; } }
        public string ProductName { get { return "Aquaflex SI.95"; } }
        public string ProductNumber { get { return "SI.95"; } }
        public string ProductSerial { get { return _sensor.Serial; } }

        public int BoardVersion { get { return 3; } }

        /// <summary>Minutes between logged readings.</summary>
        public int LoggingInterval
        {
            get { return _sensor.LogIntervalMinutes; }
            set { _sensor.LogIntervalMinutes = value; }
        }

        public void ConnectProduct()
        {
            OnConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs());
        }

        public void DisconnectProduct()
        {
            OnConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs());
        }

        public bool WakeSensor()
        {
            return _port.IsOpen;
        }

        public SI95ConfigBlock GetConfigBlock(int block = 0)
        {
            return new SI95ConfigBlock { BatteryVoltage = _sensor.BatteryVolts };
        }

        public DateTime GetTime()
        {
            return _sensor.ClockUtc.ToLocalTime();
        }

        /// <summary>Sets the sensor's clock to the PC's.</summary>
        public void SetTime()
        {
            _sensor.SetClock(DateTime.Now);
        }

        public void ResetLogging()
        {
            _sensor.ResetLogging();
        }

        public bool TakeCurrentReading(ref AquaflexData data, AquaflexSoilType soilType = AquaflexSoilType.Standard)
        {
            data = _sensor.ReadingAt(_sensor.ClockUtc);
            return true;
        }

        /// <summary>The logged readings after from up to to, handed in blocks through OnDownloadProgressChanged.</summary>
        public SensorDataCollection DownloadData(DateTime? from, DateTime? to)
        {
            return _sensor.Download(this, OnDownloadProgressChanged, from, to);
        }

        public Dictionary<string, string> DownloadMemory(Action<double> progress)
        {
            return _sensor.DumpMemory(progress);
        }

        public void Dispose()
        {
            DisconnectProduct();
            _port.Close();
        }
    }
}
