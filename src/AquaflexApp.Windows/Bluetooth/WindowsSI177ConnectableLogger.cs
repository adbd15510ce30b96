/*
 * Wraps one Bluetooth LE logger for the base SI177 logger class, supplying the Windows GATT
 * connect, disconnect, read and write steps it overrides. A static DeviceWatcher, started from the
 * static constructor, keeps a shared dictionary of discovered endpoints whose names begin with
 * "AF-", and StartScanAsync turns each entry into a new instance. Connect pairs if needed, opens
 * the device, keeps one GATT service and caches its characteristics, which ReadCharacteristic and
 * WriteCharacteristic look up by UUID. Disconnect coordinates with Connect and with reads through
 * manual reset events, so teardown waits briefly for work already in progress.
 */
using Velsavel.Products.SI95;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Velsavel.Products.AquaflexApp.Windows.Bluetooth
{
    public class WindowsSI177ConnectableLogger : Velsavel.Products.SI177.SI177ConnectableLogger, IProductConnector, IDisposable
    {
        const int connectWaitTimeout = 5000;
        const int disconnectWaitTimeout = 2000;

        /// <summary>
        /// Signalled when Connect reaches a return point, so Disconnect can wait up to
        /// disconnectWaitTimeout for it; Dispose also sets it to release any waiter.
        /// </summary>
        ManualResetEvent _connectWaitHandle;
        ManualResetEvent _disconnectWaitHandle;
        /// <summary>
        /// Reset before each GATT read and set after it, letting Disconnect wait for a read in
        /// flight. It starts unsignalled, so a Disconnect before any completed read waits the full
        /// 2000 ms.
        /// </summary>
        ManualResetEvent _readCharacteristicReset;
        ManualResetEvent _writeCharacteristicReset;

        BluetoothLEDevice _device;
        DeviceInformation _deviceInfo;

        GattDeviceService _gatt;
        /// <summary>
        /// Characteristics of _gatt, filled only after access is allowed and an uncached fetch
        /// succeeds; null until then.
        /// </summary>
        List<GattCharacteristic> _gattCharacteristics;

        /// <summary>
        /// Held only so that its finalizer, when it runs, stops the shared watcher and disposes its
        /// event.
        /// </summary>
        static readonly Destructor Finalise = new Destructor();
        static DeviceWatcher _watcher;
        static ManualResetEvent _watcherCompleteEvent;
        /// <summary>
        /// Discovered endpoints keyed by DeviceInformation.Id; written by watcher callbacks and
        /// read by StartScanAsync on other threads, hence the concurrent dictionary.
        /// </summary>
        static ConcurrentDictionary<string, DeviceInformation> _watcherDiscovered;

        public WindowsSI177ConnectableLogger(string id, DeviceInformation deviceInfo)
        {
            Id = id;

            Name = deviceInfo.Name;
            _deviceInfo = deviceInfo;

            // The advertised name with "AF-" removed, e.g. "AF-1234" becomes "1234"; Replace
            // removes every occurrence, not only a leading one.
            Serial = deviceInfo.Name.Replace("AF-", "");
            ConnectionType = "Bluetooth";
            ScanTime = DateTime.UtcNow;
            State = ConnectableDeviceState.Available;

            _connectWaitHandle = new ManualResetEvent(false);
            _disconnectWaitHandle = new ManualResetEvent(false);
            _readCharacteristicReset = new ManualResetEvent(false);
            _writeCharacteristicReset = new ManualResetEvent(false);
        }

        #region IProductConnector
        
        public event EventHandler<CommunicationEventArgs> OnCommunication;
        public event EventHandler<ConnectionChangedEventArgs> OnConnectionChanged;

        public string DeviceName { get { throw new NotImplementedException(); } }
        public string DeviceUid { get { throw new NotImplementedException(); } }
        public string ProductName { get { throw new NotImplementedException(); } }
        public string ProductNumber { get { throw new NotImplementedException(); } }
        public string ProductSerial { get { throw new NotImplementedException(); } }

        public void ConnectProduct()
        {
            // Blocks the caller until the base class's ConnectAsync task completes; an exception
            // from that task surfaces wrapped in an AggregateException.
            ConnectAsync().Wait();
        }

        public void DisconnectProduct()
        {
            DisconnectAsync().Wait();
        }

        #endregion IProductConnector

        #region Platform implementation

        protected override void Connect()
        {
            State = ConnectableDeviceState.Connecting;

            // Cleared so Disconnect waits for this attempt; each return below sets it again.
            _connectWaitHandle.Reset();

            var deviceInfo = _deviceInfo;
            
            if (! deviceInfo.Pairing.IsPaired)
            {
                // PairAsync is started through the WPF dispatcher and this thread then blocks on
                // it; any status other than Paired marks the device Error and throws.
                var pairTask = App.Current.Dispatcher.Invoke(() => deviceInfo.Pairing.PairAsync()).AsTask();

                pairTask.Wait();

                if (pairTask.Result.Status != DevicePairingResultStatus.Paired)
                {
                    State = ConnectableDeviceState.Error;
                    throw new TimeoutException($"Bluetooth pairing failed with {pairTask.Result.Status}");
                }
            }

            // Opening the device also goes through the dispatcher; Result blocks until it
            // resolves, and a null device skips discovery entirely.
            var deviceFromIdTask = App.Current.Dispatcher.Invoke(() => BluetoothLEDevice.FromIdAsync(deviceInfo.Id)).AsTask();

            _device = deviceFromIdTask.Result;

            if (_device != null)
            {
                var getAllServices = _device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask();
                var servicesResult = getAllServices.Result;
                if (servicesResult.Status == GattCommunicationStatus.Success)
                {
                    var services = servicesResult.Services;

                    foreach (var service in services)
                    {
                        // Only a service whose UUID contains this string is kept, and every other
                        // returned service is disposed at once; with several matches the last one
                        // is kept.
                        if (service.Uuid.ToString().Contains("0000af00-5151-efde-1523-785feabcd123"))
                        {
                            _gatt = service;
                        }
                        else
                        {
                            service.Dispose();
                        }
                    }

                    if (_gatt != null)
                    {
                        try
                        {
                            // Denied access or a failed characteristic fetch leaves
                            // _gattCharacteristics null without an exception; thrown errors are
                            // only logged.
                            var status = _gatt.RequestAccessAsync().AsTask().Result;

                            if (status == DeviceAccessStatus.Allowed)
                            {
                                var characteristicResult = _gatt.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask().Result;

                                if (characteristicResult.Status == GattCommunicationStatus.Success)
                                {
                                    _gattCharacteristics = characteristicResult.Characteristics.ToList();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Velsavel.Debug.Error("ConnectableSI177Logger : characteristics of {0} failed with {1}", Name, ex.Message);
                        }
                    }
                }
            }

            // Finding no service or characteristics does not change State, so this check and the
            // next only stop on a change made elsewhere, such as Disconnect setting Disconnecting
            // while this thread was blocked.
            if (State != ConnectableDeviceState.Connecting)
            {
                _connectWaitHandle.Set();
                return;     // ** EARLY ** Cancelled connection 
            }

            ReadSystemFromDevice();

            if (State != ConnectableDeviceState.Connecting)
            {
                _connectWaitHandle.Set();
                return;     // ** EARLY ** Cancelled or Error
            }

            // Connected is set and the handle signalled before the heartbeat starts.
            State = ConnectableDeviceState.Connected;
            _connectWaitHandle.Set();
            StartHeartbeat();
        }

        protected override void Disconnect()
        {
            State = ConnectableDeviceState.Disconnecting;

            // Gives an in-progress Connect up to 2000 ms to reach a return point, then up to 2000
            // ms more for a read in flight; neither timeout is treated as an error.
            _connectWaitHandle.WaitOne(disconnectWaitTimeout);

            _readCharacteristicReset.WaitOne(disconnectWaitTimeout);

            _disconnectWaitHandle.Reset();

            CloseGatt();
            if (_device != null)
            {
                _device.Dispose();
                _device = null;
            }
            _disconnectWaitHandle.Set();

            if (!_disconnectWaitHandle.WaitOne(disconnectWaitTimeout))
            {
                throw new TimeoutException("Bluetooth failed to disconnect");
            }

            State = ConnectableDeviceState.Disconnected;
        }

        protected override bool WriteCharacteristic(string uuid, byte[] value)
        {
            if (_gatt == null)
            {
                return false;
            }

            // The lookup can block up to 7000 ms while the characteristic list is still null.
            GattCharacteristic gattCharacteristic = GetGattCharacteristic(uuid);

            if (gattCharacteristic == null)
            {
                return false;
            }

            var task = gattCharacteristic.WriteValueAsync(value.AsBuffer(), GattWriteOption.WriteWithResponse).AsTask();

            // False if the write does not finish within 800 ms or finishes with a status other
            // than Success.
            return task.Wait(800) && task.Result == GattCommunicationStatus.Success;
        }

        protected override byte[] ReadCharacteristic(string uuid)
        {
            byte[] result = new byte[0];

            // Polls _gatt up to four times, sleeping 1000 ms and then 2000 ms three times, so a
            // read issued while Connect is still discovering waits at most 7000 ms before
            // returning the empty array.
            if (_gatt == null)
            {
                Thread.Sleep(1000);
            }

            if (_gatt == null)
            {
                Thread.Sleep(disconnectWaitTimeout);
            }
            if (_gatt == null)
            {
                Thread.Sleep(disconnectWaitTimeout);
            }
            if (_gatt == null)
            {
                Thread.Sleep(disconnectWaitTimeout);
            }

            if (_gatt == null)
            {
                return result;
            }

            GattCharacteristic gattCharacteristic = GetGattCharacteristic(uuid);

            if (gattCharacteristic == null)
            {
                return result;
            }

            // Only the read itself is bracketed by this reset and the set below; the early returns
            // above leave the event unchanged.
            _readCharacteristicReset.Reset();

            var task = gattCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask();
            
            // Any failure, including passing the 1600 ms timeout, yields the zero-length array.
            if (task.Wait(1600) && task.Result.Status == GattCommunicationStatus.Success)
            {
                result = task.Result.Value.ToArray();
            }
            _readCharacteristicReset.Set();

            return result;
        }

        private GattCharacteristic GetGattCharacteristic(string uuid)
        {                    
            // Guid.Parse throws FormatException on a malformed uuid; matching is by Guid value, so
            // letter case and brace style in the string do not matter.
            Guid guid = Guid.Parse(uuid);

            // Same polling as ReadCharacteristic: up to 7000 ms in total, then null if the list is
            // still missing.
            if (_gattCharacteristics == null)
            {
                Thread.Sleep(1000);
            }

            if (_gattCharacteristics == null)
            {
                Thread.Sleep(disconnectWaitTimeout);
            }
            
            if (_gattCharacteristics == null)
            {
                Thread.Sleep(disconnectWaitTimeout);
            }
            
            if (_gattCharacteristics == null)
            {
                Thread.Sleep(disconnectWaitTimeout);
            }

            return _gattCharacteristics?.FirstOrDefault(q => q.Uuid == guid);
        }

        private void CloseGatt()
        {
            Velsavel.Debug.Info("ConnectableSI177Logger : Closing Gatt and services for {0}", Name);

            if (_gatt != null)
            {
                // The field is cleared before Dispose so later calls see null rather than a
                // disposed service.
                var gatt = _gatt;
                _gatt = null;

                gatt.Dispose();
            }
        }

        #endregion Platfrom implementation

        public void Dispose()
        {
            // Setting both handles first releases any thread blocked on them before they are
            // disposed.
            _connectWaitHandle.Set();
            _disconnectWaitHandle.Set();

            _connectWaitHandle.Dispose();
            _disconnectWaitHandle.Dispose();

            _readCharacteristicReset.Dispose();
            _writeCharacteristicReset.Dispose();

            CloseGatt();

            if (_device != null)
            {
                _device.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It needs _watcher, which exists only if the static
        /// constructor ran Init (OS major version 6 or later); IsAvailable reports this.
        /// </summary>
        public static Task<List<Velsavel.Products.SI177.SI177ConnectableLogger>> StartScanAsync()
        {
            return Task.Run<List<Velsavel.Products.SI177.SI177ConnectableLogger>>(() =>
            {
                List<Velsavel.Products.SI177.SI177ConnectableLogger> result = new List<Velsavel.Products.SI177.SI177ConnectableLogger>();

                // Checked again inside the dispatcher call, where calls run one at a time, so two
                // concurrent scans cannot both start the watcher.
                if ((_watcher.Status != DeviceWatcherStatus.Started) && (_watcher.Status != DeviceWatcherStatus.EnumerationCompleted))
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        if ((_watcher.Status != DeviceWatcherStatus.Started) && (_watcher.Status != DeviceWatcherStatus.EnumerationCompleted))
                        {
                            _watcher.Start();
                        }
                    });
                }

                // Waits up to 1000 ms for the first EnumerationCompleted; nothing here resets the
                // event, so later scans return at once with whatever the dictionary holds.
                _watcherCompleteEvent.WaitOne(1000);

                foreach (var deviceInfo in _watcherDiscovered.Values.ToList())
                {
                    // Each scan builds new instances; the Id is "ble_" plus the name, e.g.
                    // "ble_AF-1234".
                    string id = "ble_" + deviceInfo.Name;

                    result.Add(new WindowsSI177ConnectableLogger(id, deviceInfo));
                }

                return result;
            });
        }

        public static bool IsAvailable
        {
            get
            {
                // Requires OS version 6.2 or later, a stricter test than the major-version-6 check
                // that decides whether Init runs.
                return (System.Environment.OSVersion.Version >= new Version(6, 2)) && (_watcher != null);
            }
        }

        static WindowsSI177ConnectableLogger()
        {
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                Init(); 
            }
        }

        private static void Init()
        {
            _watcherDiscovered = new ConcurrentDictionary<string, DeviceInformation>();
            _watcherCompleteEvent = new ManualResetEvent(false);

            var requestedProperties = new string[] { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };

            // Watches association endpoints matching a single protocol id, requesting the address
            // and connection flag.
            _watcher = DeviceInformation.CreateWatcher(
                "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")",
                requestedProperties,
                DeviceInformationKind.AssociationEndpoint);

            _watcher.Added += (watcher, deviceInfo) =>
            {
                // Only names starting with "AF-" are considered; the endpoint is kept only if
                // FromIdAsync yields a device, which is disposed straight away, and any exception
                // drops it silently.
                if ((deviceInfo.Name != null) && (deviceInfo.Name.StartsWith("AF-")))
                {
                    try
                    {
                        var device = App.Current.Dispatcher.Invoke(() => BluetoothLEDevice.FromIdAsync(deviceInfo.Id)).AsTask().Result;

                        if ((device != null) && (!_watcherDiscovered.ContainsKey(deviceInfo.Id)))
                        {
                            _watcherDiscovered.TryAdd(deviceInfo.Id, deviceInfo);
                        }
                        device?.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            };

            _watcher.Updated += (watcher, deviceInfoUpdate) =>
            {
                if (_watcherDiscovered.ContainsKey(deviceInfoUpdate.Id))
                {
                    // Updates are applied to the stored object itself, so instances already built
                    // from it see them too.
                    _watcherDiscovered[deviceInfoUpdate.Id].Update(deviceInfoUpdate);
                }
            };

            _watcher.EnumerationCompleted += (watcher, obj) =>
            {
                // Releases StartScanAsync callers waiting for the first enumeration pass.
                _watcherCompleteEvent.Set();
            };

            _watcher.Removed += (watcher, deviceInfoUpdate) =>
            {
                if (_watcherDiscovered.ContainsKey(deviceInfoUpdate.Id))
                {
                    DeviceInformation deviceInfoTest;

                    _watcherDiscovered.TryRemove(deviceInfoUpdate.Id, out deviceInfoTest);
                }
            };

            _watcher.Stopped += (watcher, obj) =>
            {
            };

            // Started on the dispatcher thread, the same way StartScanAsync restarts it.
            App.Current.Dispatcher.Invoke(() =>
            {
                if ((_watcher.Status != DeviceWatcherStatus.Started) && (_watcher.Status != DeviceWatcherStatus.EnumerationCompleted))
                {
                    _watcher.Start();
                }
            });
        }

        private sealed class Destructor
        {
            /// <summary>
            /// Stops the shared watcher and disposes its completion event when the finalizer runs.
            /// </summary>
            ~Destructor()
            {
                if (_watcher != null)
                {
                    _watcher.Stop();
                }

                if (_watcherCompleteEvent != null)
                {
                    _watcherCompleteEvent.Dispose();
                }
            }
        }
    }
}
