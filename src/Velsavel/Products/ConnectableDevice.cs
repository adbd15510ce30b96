using System;

namespace Velsavel.Products
{
    public enum ConnectableDeviceState
    {
        Available,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        Error
    }

    /// <summary>
    /// A device found by a scan (e.g. a Bluetooth logger) that can be connected.
    /// </summary>
    public abstract class ConnectableDevice
    {
        public string Id { get; protected set; }

        public string Name { get; protected set; }

        public string Serial { get; protected set; }

        public string ConnectionType { get; protected set; }

        public DateTime ScanTime { get; protected set; }

        public ConnectableDeviceState State { get; protected set; }
    }
}
