// Stand-in for the Aquaflex SI.162 sensor's connector: drives the simulated sensor (SimulatedSensor) on the opened port.
using System;
using System.IO.Ports;
using Velsavel.Data;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;

namespace Velsavel.Products.SI162
{
    public class SI162ProductConnector : IProductConnector
    {
        readonly SerialPort _port;
        readonly SimulatedSensor _sensor;

        public event EventHandler<CommunicationEventArgs> OnCommunication;
        public event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;
        public event EventHandler<DownloadProgressEventArgs> OnDownloadProgressChanged;

        public SI162ProductConnector(SerialPort port)
        {
            _port = port;
            _sensor = SimulatedSensor.ForPort("SI.162", "162", port.PortName);
        }

        public string DeviceName { get { return _port.PortName; } }
        public string DeviceUid { get { return _sensor.Serial; } }
        public string ProductName { get { return "Aquaflex SI.162"; } }
        public string ProductNumber { get { return "SI.162"; } }
        public string ProductSerial { get { return _sensor.Serial; } }

        public string Version { get { return "1.6.2"; } }

        public double BatteryVolts { get { return _sensor.BatteryVolts; } }

        public SI162SensorMode SensorMode
        {
            get { return _sensor.Mode; }
            set { _sensor.Mode = value; }
        }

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

        public void Dispose()
        {
            DisconnectProduct();
            _port.Close();
        }
    }
}
