/*
 * Extension methods on UpdateManager for the Windows app's self-update.
 * DownloadAndInstallUpdateAsync writes the latest installer to the temp folder. On success it
 * records the path in app settings, starts the installer silently and shuts the app down. On
 * failure it deletes the partial file. CleanInstallerAsync later deletes the installer at the
 * recorded path, which is why the path must be saved before the app exits.
 */
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;

using Velsavel;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public static class VelsavelExtensions
    {
        public static Task<bool> DownloadAndInstallUpdateAsync(this Velsavel.UpdateManager updateManager)
        {
            return Task.Run(() =>
            {
                // Falls back to a random name when the version info gives no file name, so the
                // download always has a target.
                var fileName = !string.IsNullOrWhiteSpace(updateManager.LatestVersionInfo.File) ? updateManager.LatestVersionInfo.File : System.IO.Path.GetRandomFileName();
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

                var downloadSuccess = false;
                // The stream is closed when this block ends, before the installer is launched, so
                // the new file is not held open by this process.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var task = updateManager.DownloadUpdateAsync(fs);
                    task.Wait();
                    downloadSuccess = task.Result;
                }

                if (downloadSuccess)
                {
                    App.Current.WindowsAppSettings.UpdateInstallerPath = path;
                    // Saved before shutdown, so a later CleanInstallerAsync call can find the
                    // installer and delete it.
                    App.Current.WindowsAppSettings.Save();

                    var startInfo = new System.Diagnostics.ProcessStartInfo(path);
                    startInfo.Arguments = "/S";
                    startInfo.UseShellExecute = true;

                    System.Diagnostics.Process.Start(startInfo);
                    // Shutdown has to run on the UI thread, so it goes through the dispatcher from
                    // this pool thread.
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        App.Current.Shutdown();
                    });
                }
                else
                {
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                }

                return downloadSuccess;
            });
        }

        public static Task CleanInstallerAsync(this Velsavel.UpdateManager updateManager)
        {
            return Task.Run(() =>
            {
                var path = App.Current.WindowsAppSettings.UpdateInstallerPath;
                // Also does nothing when no path was ever stored, because File.Exists returns
                // false for null or empty paths.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            });
        }

    }
}
