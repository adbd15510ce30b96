// Stands in for HockeySDK.WPF's HockeyClient (crash reports sent to the HockeyApp service, which is not served here):
// Configure keeps the app id and writes each unhandled exception as a crash report in a local folder;
// SendCrashesAsync has no service to send to, so it keeps the reports there and says whether any are waiting.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace HockeyApp
{
    public class HockeyClient
    {
        static readonly HockeyClient current = new HockeyClient();

        string crashFolder;

        public static HockeyClient Current { get { return current; } }

        public HockeyClient Configure(string appId)
        {
            crashFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HockeyApp", appId);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Directory.CreateDirectory(crashFolder);
                File.WriteAllText(Path.Combine(crashFolder, string.Format("crash-{0:yyyyMMdd-HHmmss}.log", DateTime.UtcNow)), e.ExceptionObject.ToString());
            };
            return this;
        }

        public Task<bool> SendCrashesAsync(bool sendAutomatically = false)
        {
            return Task.Run(() => crashFolder != null && Directory.Exists(crashFolder) && Directory.EnumerateFiles(crashFolder, "crash-*.log").Any());
        }
    }
}
