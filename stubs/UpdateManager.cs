// Stands in for the maker's update server: the updates of an app are read from a local feed folder named by the
// environment variable AQUAFLEX_UPDATE_FEED. The folder holds "<appName>.version" (first line: the latest version,
// e.g. 2.1.0.0; second line: the installer's file name in the same folder) and that installer.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Velsavel
{
    /// <summary>
    /// Every property setter raises PropertyChanged, even when the value has not changed.
    /// DownloadUpdateAsync returns false until a CheckForUpdateAsync call has set UpdateAvailable.
    /// The check throws when the feed variable is unset or when the version file is missing, empty
    /// or unparsable. Its timeout only cancels the file read. The download writes into the caller's
    /// stream without flushing or rewinding it, and reports progress in whole percent.
    /// </summary>
    public class UpdateManager : INotifyPropertyChanged
    {
        public class VersionInfo
        {
            public Version Version { get; set; }
            public string File { get; set; }
        }

        readonly string appName;
        readonly Version runningVersion;
        bool updateAvailable, updateCheckInProgress, downloadInProgress;
        int downloadProgress;
        VersionInfo latestVersionInfo;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool UpdateAvailable { get { return updateAvailable; } private set { Set(ref updateAvailable, value, "UpdateAvailable"); } }
        public bool UpdateCheckInProgress { get { return updateCheckInProgress; } private set { Set(ref updateCheckInProgress, value, "UpdateCheckInProgress"); } }
        public bool DownloadInProgress { get { return downloadInProgress; } private set { Set(ref downloadInProgress, value, "DownloadInProgress"); } }
        public int DownloadProgress { get { return downloadProgress; } private set { Set(ref downloadProgress, value, "DownloadProgress"); } }
        public VersionInfo LatestVersionInfo { get { return latestVersionInfo; } private set { Set(ref latestVersionInfo, value, "LatestVersionInfo"); } }

        public UpdateManager(string appName, Assembly assembly)
        {
            this.appName = appName;
            var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            runningVersion = fileVersion != null ? Version.Parse(fileVersion.Version) : assembly.GetName().Version;
        }

        static string FeedFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("AQUAFLEX_UPDATE_FEED");
                if (string.IsNullOrWhiteSpace(folder))
                    throw new InvalidOperationException("No update feed: AQUAFLEX_UPDATE_FEED is not set");
                return folder;
            }
        }

        public Task<bool> CheckForUpdateAsync()
        {
            return CheckForUpdateAsync(Timeout.Infinite);
        }

        /// <summary>Reads the feed's version file; the check is cancelled when it takes longer than timeoutMs.</summary>
        public async Task<bool> CheckForUpdateAsync(int timeoutMs)
        {
            UpdateCheckInProgress = true;
            try
            {
                using (var cancel = new CancellationTokenSource(timeoutMs))
                {
                    var lines = await File.ReadAllLinesAsync(Path.Combine(FeedFolder, appName + ".version"), cancel.Token);
                    var info = new VersionInfo { Version = Version.Parse(lines[0].Trim()), File = lines.Length > 1 ? lines[1].Trim() : null };
                    LatestVersionInfo = info;
                    UpdateAvailable = info.Version > runningVersion && !string.IsNullOrEmpty(info.File);
                    return UpdateAvailable;
                }
            }
            finally
            {
                UpdateCheckInProgress = false;
            }
        }

        /// <summary>Copies the latest version's installer from the feed into the stream, reporting DownloadProgress in percent.</summary>
        public async Task<bool> DownloadUpdateAsync(Stream stream)
        {
            if (!UpdateAvailable)
                return false;

            DownloadInProgress = true;
            DownloadProgress = 0;
            try
            {
                using (var source = File.OpenRead(Path.Combine(FeedFolder, LatestVersionInfo.File)))
                {
                    var buffer = new byte[81920];
                    long copied = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read);
                        copied += read;
                        DownloadProgress = (int)(copied * 100 / Math.Max(1, source.Length));
                    }
                }
                return true;
            }
            finally
            {
                DownloadInProgress = false;
            }
        }

        void Set<T>(ref T field, T value, string propertyName)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
