// Stand-in for the Windows Portable Devices (MTP) API: the device is its folder under AQUAFLEX_USB_ROOT (see USBDetector);
// its files and folders (all but device.txt) are the device's contents, each object's id its path inside the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Velsavel.Windows.PortableDevice
{
    public abstract class PortableDeviceObject
    {
        public string Id { get; private set; }

        public string Name { get; private set; }

        protected PortableDeviceObject(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class PortableDeviceFolder : PortableDeviceObject
    {
        public List<PortableDeviceObject> Files { get; private set; }

        public PortableDeviceFolder(string id, string name)
            : base(id, name)
        {
            Files = new List<PortableDeviceObject>();
        }
    }

    public class PortableDeviceFile : PortableDeviceObject
    {
        public PortableDeviceFile(string id, string name)
            : base(id, name)
        {
        }
    }

    public class PortableDevice
    {
        /// <summary>The id of the device's root folder.</summary>
        const string RootId = "DEVICE";

        readonly string _deviceId;
        string _folder;

        public PortableDevice(string deviceId)
        {
            _deviceId = deviceId;
        }

        /// <summary>Opens the device; fails when it is not connected.</summary>
        public void Connect()
        {
            _folder = DeviceFolders.Find("AQUAFLEX_USB_ROOT", _deviceId);
            if (_folder == null)
                throw new IOException("Portable device not connected: " + _deviceId);
        }

        public void Disconnect()
        {
            _folder = null;
        }

        /// <summary>The folder with everything under it.</summary>
        public PortableDeviceFolder GetContents(PortableDeviceFolder folder)
        {
            var result = new PortableDeviceFolder(folder.Id, folder.Name);
            var path = FullPath(folder.Id);
            foreach (var dir in Directory.GetDirectories(path).OrderBy(q => q, StringComparer.Ordinal))
                result.Files.Add(GetContents(new PortableDeviceFolder(ObjectId(dir), System.IO.Path.GetFileName(dir))));
            foreach (var file in Directory.GetFiles(path).OrderBy(q => q, StringComparer.Ordinal))
            {
                if (folder.Id == RootId && System.IO.Path.GetFileName(file) == DeviceFolders.InfoFileName)
                    continue;
                result.Files.Add(new PortableDeviceFile(ObjectId(file), System.IO.Path.GetFileName(file)));
            }
            return result;
        }

        /// <summary>Copies the file from the device to saveToPath.</summary>
        public void DownloadFile(PortableDeviceFile file, string saveToPath)
        {
            File.Copy(FullPath(file.Id), saveToPath, true);
        }

        string FullPath(string id)
        {
            if (_folder == null)
                throw new InvalidOperationException("Portable device is not connected");
            return id == RootId ? _folder : System.IO.Path.Combine(_folder, id);
        }

        string ObjectId(string path)
        {
            return System.IO.Path.GetRelativePath(_folder, path).Replace('\\', '/');
        }
    }
}
