// Stand-in for the iOS device library (iTunes MobileDevice): each iOS device is a folder under the setting
// AQUAFLEX_IOS_ROOT (its name the device's name, or Name= in its device.txt), holding a folder per installed app
// named by its bundle id, with the app's documents in it. A file "locked" in the device folder means the device is
// locked with a passcode (iOSPasswordException); a file "trust" means it shows the trust dialog (iOSDialogException).
// Devices present when the first handler subscribes, and folders that appear or go later, raise DeviceAddRemove
// (the root is looked at every second, the first time a second after that subscription).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Velsavel.Windows.iOS
{
    public delegate void iOSDeviceExceptionHandlerFunc(Exception ex);

    public enum iOSDeviceEventType
    {
        Add,
        Remove
    }

    public class iOSDeviceEventArgs : EventArgs
    {
        public iOSDeviceEventType EventType { get; set; }

        public iOSDevice Device { get; set; }
    }

    /// <summary>The device is locked with a passcode.</summary>
    public class iOSPasswordException : Exception
    {
        public iOSPasswordException(string message) : base(message) { }
    }

    /// <summary>The device shows a dialog (trust this computer) that must be answered first.</summary>
    public class iOSDialogException : Exception
    {
        public iOSDialogException(string message) : base(message) { }
    }

    public class iOSDevice
    {
        const string RootVariable = "AQUAFLEX_IOS_ROOT";

        static readonly object WatchLock = new object();
        static EventHandler<iOSDeviceEventArgs> _deviceAddRemove;
        static Timer _watcher;
        static Dictionary<string, iOSDevice> _present = new Dictionary<string, iOSDevice>();

        readonly string _folder;

        public string DeviceName { get; private set; }

        public static iOSDeviceExceptionHandlerFunc ExceptionHandler { get; set; }

        /// <summary>Devices that connect or disconnect; watching starts with the first handler.</summary>
        public static event EventHandler<iOSDeviceEventArgs> DeviceAddRemove
        {
            add
            {
                lock (WatchLock)
                {
                    _deviceAddRemove += value;
                    if (_watcher == null)
                    {
                        _present = new Dictionary<string, iOSDevice>();
                        _watcher = new Timer(Poll, null, 1000, 1000);
                    }
                }
            }
            remove
            {
                lock (WatchLock)
                {
                    _deviceAddRemove -= value;
                    if (_deviceAddRemove == null && _watcher != null)
                    {
                        _watcher.Dispose();
                        _watcher = null;
                    }
                }
            }
        }

        iOSDevice(string folder)
        {
            _folder = folder;
            string name;
            DeviceName = DeviceFolders.ReadInfo(folder).TryGetValue("Name", out name) ? name : Path.GetFileName(folder);
        }

        /// <summary>Opens the documents of the installed app.</summary>
        public iOSHouseArrest OpenApp(string bundleId)
        {
            if (!Directory.Exists(_folder))
                throw new IOException("iOS device not connected: " + DeviceName);
            if (File.Exists(Path.Combine(_folder, "locked")))
                throw new iOSPasswordException(DeviceName + " is locked with a passcode");
            if (File.Exists(Path.Combine(_folder, "trust")))
                throw new iOSDialogException(DeviceName + " asks to trust this computer");

            var app = Path.Combine(_folder, bundleId);
            if (!Directory.Exists(app))
                throw new IOException(bundleId + " is not installed on " + DeviceName);
            return new iOSHouseArrest(app);
        }

        static void Poll(object state)
        {
            lock (WatchLock)
            {
                var handler = _deviceAddRemove;
                if (handler == null)
                    return;

                try
                {
                    var now = DeviceFolders.List(RootVariable);
                    foreach (var gone in _present.Keys.Where(q => !now.Contains(q)).ToList())
                    {
                        var device = _present[gone];
                        _present.Remove(gone);
                        handler(null, new iOSDeviceEventArgs { EventType = iOSDeviceEventType.Remove, Device = device });
                    }
                    foreach (var folder in now.Where(q => !_present.ContainsKey(q)))
                    {
                        var device = _present[folder] = new iOSDevice(folder);
                        handler(null, new iOSDeviceEventArgs { EventType = iOSDeviceEventType.Add, Device = device });
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler?.Invoke(ex);
                }
            }
        }
    }

    /// <summary>An app's documents on the device.</summary>
    public class iOSHouseArrest : IDisposable
    {
        readonly string _app;

        internal iOSHouseArrest(string app)
        {
            _app = app;
        }

        /// <summary>The app's files, as paths from its folder ("/Documents/SIData.db3").</summary>
        public IEnumerable<string> ListDocuments()
        {
            return Directory.GetFiles(_app, "*", SearchOption.AllDirectories)
                .Select(q => "/" + Path.GetRelativePath(_app, q).Replace('\\', '/'))
                .OrderBy(q => q, StringComparer.Ordinal)
                .ToList();
        }

        public Stream OpenFile(string path)
        {
            return File.OpenRead(Path.Combine(_app, path.TrimStart('/')));
        }

        public void Dispose()
        {
        }
    }
}
