// Stand-in helper for the USB, MTP and iOS device stand-ins: a connected device is a folder under a root folder
// that a setting names; an optional "device.txt" in it holds "Key=Value" lines (Name, Manufacturer, Description, Class).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Velsavel.Windows
{
    internal static class DeviceFolders
    {
        public const string InfoFileName = "device.txt";

        /// <summary>The device folders under the root the variable names; none when it is unset or missing.</summary>
        public static string[] List(string variable)
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return new string[0];
            return Directory.GetDirectories(root).OrderBy(q => q, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The device folder of that name, or null.</summary>
        public static string Find(string variable, string name)
        {
            return List(variable).FirstOrDefault(q => Path.GetFileName(q) == name);
        }

        /// <summary>The folder's device.txt values (keys ignore case).</summary>
        public static Dictionary<string, string> ReadInfo(string folder)
        {
            var info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var file = Path.Combine(folder, InfoFileName);
            if (File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var split = line.IndexOf('=');
                    if (split > 0)
                        info[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return info;
        }
    }
}
