using System;
using System.Globalization;
using System.IO;

namespace Velsavel.Windows
{
    /// <summary>
    /// A log file named after the program in the given folder: each WriteLine appends one line with the time it was written.
    /// </summary>
    public class LogFile
    {
        readonly object _lock = new object();

        public string FilePath { get; private set; }

        public LogFile(string name, string folder)
        {
            Directory.CreateDirectory(folder);
            FilePath = Path.Combine(folder, name + ".log");
        }

        public void WriteLine(string format, params object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine;

            lock (_lock)
            {
                File.AppendAllText(FilePath, line);
            }
        }
    }
}
