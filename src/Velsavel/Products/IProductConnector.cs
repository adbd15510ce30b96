using System;
using Velsavel.Data;

namespace Velsavel.Products
{
    /// <summary>
    /// A connection to one of the maker's products (a serial sensor or a Bluetooth logger).
    /// </summary>
    public interface IProductConnector : IDisposable
    {
        event EventHandler<CommunicationEventArgs> OnCommunication;
        event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;

        string DeviceName { get; }
        string DeviceUid { get; }
        string ProductName { get; }
        string ProductNumber { get; }
        string ProductSerial { get; }

        void ConnectProduct();

        void DisconnectProduct();
    }

    /// <summary>Raised when bytes pass between the app and a product.</summary>
    public class CommunicationEventArgs : EventArgs
    {
    }

    /// <summary>Raised when a product connects or disconnects.</summary>
    public class ConnectionChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A download's progress; a handler sets Cancel to stop it.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public double PercentComplete { get; set; }

        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A download's progress with the readings of the block just read.
    /// </summary>
    public class DownloadBlockProgressEventArgs : DownloadProgressEventArgs
    {
        public SensorDataCollection BlockSensorDataCollection { get; set; }
    }

    /// <summary>What an SI.162 sensor does with its readings.</summary>
    public enum SI162SensorMode
    {
        ReadingOnly,
        Logging,
        LoggingAndProducts
    }
}
