using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velsavel.Data.Types;

namespace Velsavel.Data.Sync
{
    /// <summary>
    /// A source of readings that the app queues and syncs into its database.
    /// </summary>
    public interface ISyncDevice
    {
        string Name { get; }

        string Manufacturer { get; }

        /// <summary>Runs the sync as a task that returns the synced sensor profiles.</summary>
        Task<List<SensorProfile>> StartSync(IDbManager dbManager, CancellationToken cancelToken);
    }

    /// <summary>
    /// Finds sync devices and tells when one connects or disconnects.
    /// </summary>
    public interface ISyncController : IDisposable
    {
        event EventHandler<SyncDeviceEventArgs> DeviceConnected;
        event EventHandler<SyncDeviceEventArgs> DeviceDisconnected;

        void StartCheck();

        Task<IEnumerable<ISyncDevice>> FindSyncDevices();
    }

    public class SyncDeviceEventArgs : EventArgs
    {
        public ISyncDevice Device { get; private set; }

        public SyncDeviceEventArgs(ISyncDevice device)
        {
            Device = device;
        }
    }

    /// <summary>
    /// A sync that failed for a reason of the device; the message is kept in the setting's SyncResult.
    /// </summary>
    public class SyncDeviceException : Exception
    {
        public ISyncDevice Device { get; private set; }

        public SyncDeviceException(ISyncDevice device, string message)
            : base(message)
        {
            Device = device;
        }
    }

    /// <summary>Which way a profile's details go when a device database is merged.</summary>
    public enum ProfileSyncDirection
    {
        DoNothing,
        PullFromDevice,
        PushToDevice
    }

    /// <summary>A sensor known locally and on the device.</summary>
    public class SensorSyncItem
    {
        public SensorProfile LocalProfile { get; set; }

        public SensorProfile RemoteProfile { get; set; }

        public ProfileSyncDirection ProfileSyncDirection { get; set; }

        public SyncSensorDataRanges SyncData { get; set; }
    }

    /// <summary>A chart known locally and on the device (matched by name).</summary>
    public class ChartSyncItem
    {
        public ChartProfile LocalProfile { get; set; }

        public ChartProfile RemoteProfile { get; set; }

        public ProfileSyncDirection ProfileSyncDirection { get; set; }
    }

    /// <summary>The readings ranges of a sensor sync item.</summary>
    public class SyncSensorDataRanges
    {
    }
}
