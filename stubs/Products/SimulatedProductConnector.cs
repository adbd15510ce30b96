// Stand-in for what the Aquaflex serial sensors' connectors (SI.95, SI.162) share: each drives the simulated sensor
// (SimulatedSensor) on the opened port.
using System;
using System.IO.Ports;
using Velsavel.Data;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;

namespace Velsavel.Products
{
    /// <summary>
    /// Every member works through the SimulatedSensor kept for this product and port name, so a
    /// connector opened again on the same port sees the same clock, interval and log.
    /// ConnectProduct and DisconnectProduct only raise OnConnectionChanged, and OnCommunication is
    /// never raised. TakeCurrentReading ignores soilType and always returns true.
    /// </summary>
    public abstract class SimulatedProductConnector : IProductConnector
    {
        readonly SerialPort _port;
        readonly string _productNumber;

        internal SimulatedSensor Sensor { get; private set; }

        public event EventHandler<CommunicationEventArgs> OnCommunication;
        public event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;
        public event EventHandler<DownloadProgressEventArgs> OnDownloadProgressChanged;

        protected SimulatedProductConnector(SerialPort port, string productNumber, string serialPrefix)
        {
            _port = port;
            _productNumber = productNumber;
            Sensor = SimulatedSensor.ForPort(productNumber, serialPrefix, port.PortName);
        }

        public string DeviceName { get { return _port.PortName; } }
        public string DeviceUid { get { return Sensor.Serial; } }
        public string ProductName { get { return "Aquaflex " + _productNumber; } }
        public string ProductNumber { get { return _productNumber; } }
        public string ProductSerial { get { return Sensor.Serial; } }

        /// <summary>Minutes between logged readings.</summary>
        public int LoggingInterval
        {
            get { return Sensor.LogIntervalMinutes; }
            set { Sensor.LogIntervalMinutes = value; }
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
            return Sensor.ClockUtc.ToLocalTime();
        }

        /// <summary>Sets the sensor's clock to the PC's.</summary>
        public void SetTime()
        {
            Sensor.SetClock(DateTime.Now);
        }

        public void ResetLogging()
        {
            Sensor.ResetLogging();
        }

        public bool TakeCurrentReading(ref AquaflexData data, AquaflexSoilType soilType = AquaflexSoilType.Standard)
        {
            data = Sensor.ReadingAt(Sensor.ClockUtc);
            return true;
        }

        /// <summary>The logged readings after from up to to, handed in blocks through OnDownloadProgressChanged.</summary>
        public SensorDataCollection DownloadData(DateTime? from, DateTime? to)
        {
            return Sensor.Download(this, OnDownloadProgressChanged, from, to);
        }

        public void Dispose()
        {
            DisconnectProduct();
            _port.Close();
        }
    }
}
