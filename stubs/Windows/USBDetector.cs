// Stand-in for the Windows USB device notifications: each USB device is a folder under the setting AQUAFLEX_USB_ROOT,
// named by its device id; its device.txt gives Name, Manufacturer, Description and Class (the class GUID; a portable
// device, {eec5ad98-8080-425f-922a-dabf3de3f69a}, when not given). A folder that appears or goes raises DeviceArrived
// or DeviceRemoved (the root is looked at every second).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Velsavel.Windows
{
    /// <summary>
    /// The last scan is kept in _present, and each second a fresh scan is compared with it by
    /// device id under a lock on the timer. DeviceRemoved is raised before DeviceArrived. A tick
    /// whose scan throws IOException leaves _present unchanged. Devices already present at
    /// construction raise no DeviceArrived, and SearchForDeviceClass scans afresh without an
    /// instance.
    /// </summary>
    public class USBDeviceEventArgs : EventArgs
    {
        public string DeviceId { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Description { get; set; }
        public string ClassGuid { get; set; }
    }

    public class USBDetector : IDisposable
    {
        const string RootVariable = "AQUAFLEX_USB_ROOT";
        const string PortableDeviceClass = "{eec5ad98-8080-425f-922a-dabf3de3f69a}";

        public event EventHandler<USBDeviceEventArgs> DeviceArrived;
        public event EventHandler<USBDeviceEventArgs> DeviceRemoved;

        readonly Timer _timer;
        Dictionary<string, USBDeviceEventArgs> _present;

        public USBDetector()
        {
            _present = Scan();
            _timer = new Timer(Poll, null, 1000, 1000);
        }

        /// <summary>The connected devices of the class.</summary>
        public static IEnumerable<USBDeviceEventArgs> SearchForDeviceClass(string classGuid)
        {
            return Scan().Values.Where(q => string.Equals(q.ClassGuid, classGuid, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static Dictionary<string, USBDeviceEventArgs> Scan()
        {
            var devices = new Dictionary<string, USBDeviceEventArgs>();
            foreach (var folder in DeviceFolders.List(RootVariable))
            {
                var info = DeviceFolders.ReadInfo(folder);
                string value;
                var id = System.IO.Path.GetFileName(folder);
                devices[id] = new USBDeviceEventArgs
                {
                    DeviceId = id,
                    Path = folder,
                    Name = info.TryGetValue("Name", out value) ? value : id,
                    Manufacturer = info.TryGetValue("Manufacturer", out value) ? value : "",
                    Description = info.TryGetValue("Description", out value) ? value : "",
                    ClassGuid = info.TryGetValue("Class", out value) ? value : PortableDeviceClass,
                };
            }
            return devices;
        }

        void Poll(object state)
        {
            lock (_timer)
            {
                Dictionary<string, USBDeviceEventArgs> now;
                try
                {
                    now = Scan();
                }
                catch (IOException)
                {
                    return;
                }

                var before = _present;
                _present = now;
                foreach (var gone in before.Where(q => !now.ContainsKey(q.Key)))
                    DeviceRemoved?.Invoke(this, gone.Value);
                foreach (var arrived in now.Where(q => !before.ContainsKey(q.Key)))
                    DeviceArrived?.Invoke(this, arrived.Value);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
