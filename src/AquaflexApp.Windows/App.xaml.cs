/*
 * Runs the desktop application's startup and shutdown. Startup allows only one running instance
 * through a named mutex, sets up logging and locale from command-line switches, loads the saved
 * settings and creates the main view. It then starts update cleanup and update checks in the
 * background and opens the database asynchronously before showing the view. InitDatabase is shared
 * by first startup and by ChangeDatabasePath. It disables the view, keeps a ".bak" copy while a
 * schema upgrade runs, and its callers restore that copy when opening fails. The main view and the
 * settings are shared by all of these paths, and every change to the view is marshalled onto the
 * dispatcher thread.
 */
using HockeyApp;
using Velsavel.Data.Database;
using Velsavel.Products.AquaflexApp.Windows.Sync;
using Velsavel.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Velsavel.Data.Formatting;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created in OnStartup, so it is null until startup has passed the single-instance check.
        /// </summary>
        public UpdateManager UpdateManager { get; private set; }

        /// <summary>
        /// Assigned only when this process created and owns the mutex, so OnExit releases it only
        /// in that case.
        /// </summary>
        private Mutex _appMutex;
        private WindowsAppSettings appSettings;
        public WindowsAppSettings WindowsAppSettings { get { return appSettings; } }

        private ApplicationView appView;
        private Velsavel.Windows.LogFile logFile;
        private Dictionary<string, string> startupOptions;

        /// <summary>
        /// Reads the view's DataContext on the dispatcher thread, so background threads can call
        /// this. It returns null when the context is not an ApplicationViewModel.
        /// </summary>
        public ApplicationViewModel Model
        {
            get
            {
                ApplicationViewModel model = null;

                RunOnMainThreadAndWait(() =>
                {
                    model = appView.DataContext as ApplicationViewModel;
                });

                return model;
            }
        }

        public bool DebugEnabled { get; set; }

        public static string AssemblyVersion
        {
            get
            {
                // Reads the file version resource of the executing assembly's file, not the
                // assembly version attribute.
                var ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return ver.FileVersion;
            }
        }

        /// <summary>
        /// Hides Application.Current with the concrete type. It stays null in a second instance,
        /// because that instance returns before this is assigned.
        /// </summary>
        public static new App Current { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Needs to be configured as early as possible to trap any error
            HockeyClient.Current.Configure("YOUR_HOCKEYAPP_APP_ID");
            // Failures from sending stored crash reports are swallowed so that startup always
            // continues.
            try
            {
                HockeyClient.Current.SendCrashesAsync(true);
            }
            catch
            {
            }

            // The keys read later are "debug", "lang", "dbpath" and "testdata".
            var cmdLineArgs = ProgramArguments.ProcessArgs(e.Args);

            startupOptions = cmdLineArgs;

            bool created;
            // initiallyOwned is true, so created is true only when this process made the mutex and
            // now holds it. The Global prefix makes the name visible across sessions. A second
            // instance shows a message, shuts down and skips the rest of startup.
            var appMutex = new Mutex(true, @"Global\Aquaflex", out created);
            if (!created)
            {
                System.Windows.MessageBox.Show("Another instance of Aquaflex is already running.");
                this.Shutdown();
                appMutex.Dispose();
                return;
            }
            else
            {
                _appMutex = appMutex;
            }

            // The folders must exist before the log file is opened in the log folder and before
            // settings are loaded.
            WindowsAppSettings.InitFolders();

            logFile = new Velsavel.Windows.LogFile("AquaflexWindows", Velsavel.Products.AquaflexApp.Windows.WindowsAppSettings.ApplicationLogFolder);

            if (cmdLineArgs.ContainsKey("debug"))
            {
                DebugEnabled = true;
                Debug.LogLevel = DebugLevel.Verbose;
            }
            else
            {
                Debug.LogLevel = DebugLevel.Info;
            }

            // Routes all Debug output to the log file, so it must come after logFile is created.
            Debug.OnDebugWrite = (frmt, args) =>
            {
                logFile.WriteLine(frmt, args);
            };

            Current = this;
            AquacomDatabase.HasUTCTimestamps = true;

            VelsavelApp.ApplicationVersion = AssemblyVersion;

            // An explicit "lang" switch wins; otherwise the thread culture name, such as "en-US",
            // is used.
            if (cmdLineArgs.ContainsKey("lang"))
                L10n.SetLocale(cmdLineArgs["lang"]);
            else
            {
                // If no lang param then check thread
                var cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                L10n.SetLocale(cultureInfo.Name);
            }

            Debug.Info("Using Lang: {0}", L10n.LocaleCulture.Name);

            appSettings = new WindowsAppSettings();
            appSettings.Load();

            // The view is created here but shown only after the database opens in
            // DoAppViewStartUp.
            appView = new ApplicationView();
            appView.ApplyStartupLocation(appSettings);

            this.UpdateManager = new UpdateManager("AquaflexWindows", Assembly.GetEntryAssembly());

            // Installer cleanup starts two seconds later and its failures are ignored. Nothing
            // waits on the resulting task.
            System.Threading.Tasks.Task.Delay(2000)
                .ContinueWith(dt =>
                {
                    return this.UpdateManager.CleanInstallerAsync().ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            // Ignore error as Cleanup is non-critical
                        }
                    });
                });

            // The update check runs without being awaited; a fault is only logged with the inner
            // exception's message.
            this.UpdateManager.CheckForUpdateAsync()
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        Debug.Info("UpdateManager: DoCheckForUpdateAsync failed with {0}", t.Exception.InnerException.Message);
                    }
                });

            // Database path precedence is the "dbpath" switch first, then the saved setting, then
            // the default path when the saved value is blank.
            if (cmdLineArgs.ContainsKey("dbpath"))
                appSettings.DatabasePath = cmdLineArgs["dbpath"];
            else if (string.IsNullOrWhiteSpace(appSettings.DatabasePath))
                appSettings.DatabasePath = WindowsAppSettings.DefaultDbPath;

            DoAppViewStartUp(appView, appSettings.DatabasePath);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_appMutex != null)
                _appMutex.ReleaseMutex();

            base.OnExit(e);
        }

        /// <summary>
        /// Disables the view, then checks and upgrades the database. On success it re-enables the
        /// view and yields the database. On a fault it rethrows the inner exception, so the
        /// returned task faults and the view stays disabled until the caller handles it. During an
        /// upgrade the file is copied to path + ".bak", and that copy is deleted when the upgrade
        /// completes. A leftover ".bak" therefore means an upgrade began but never finished.
        /// </summary>
        public Task<AquacomDatabase> InitDatabase(string path)
        {
            var db = new AquacomDatabase( new SQLiteNetDbManager(path), false, false, true, false);

            db.UpgradeStarting += (s, e) =>
            {
                // Invoke blocks until the user dismisses the message, so the backup copy is made
                // only after that.
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(L10n.Localize("Settings_DatabaseMaintenanceMessage", null), L10n.Localize("Settings_DatabaseMaintenance", null), MessageBoxButton.OK);
                });
                File.Copy(path, path + ".bak", true);
            };
            db.UpgradeComplete += (s, e) =>
            {
                File.Delete(path + ".bak");
            };

            Dispatcher.Invoke(() => appView.IsEnabled = false);
            return db.CheckDatabaseAsync(true).ContinueWith(t =>
            {
                // This runs whether or not the database check faulted.
                SyncController.CheckDatabase(db);
                if (t.IsFaulted)
                    throw t.Exception.InnerException;
                else
                {
                    Dispatcher.Invoke(() => appView.IsEnabled = true);
                    return db;
                }
            });
        }

        /// <summary>
        /// On success, saves the new path and swaps in a new view model on the UI thread. The
        /// previous model is disposed only after the new one is assigned. On failure, restores the
        /// ".bak" copy over the file, re-enables the view and reports the error, leaving the saved
        /// path unchanged.
        /// </summary>
        public void ChangeDatabasePath(string newPath)
        {
            InitDatabase(newPath)
                .ContinueWith(t =>
                {
                    if (!t.IsFaulted)
                    {
                        Current.WindowsAppSettings.DatabasePath = newPath;
                        Current.WindowsAppSettings.Save();

                        Dispatcher.Invoke(() =>
                        {
                            var prevContext = appView.DataContext as ApplicationViewModel;

                            var context = new ApplicationViewModel(t.Result);
                            appView.DataContext = context;

                            if (prevContext != null)
                                prevContext.Dispose();

                            context.AppStartupComplete();
                        });
                    }
                    else
                    {
                        if (File.Exists(newPath + ".bak"))
                        {
                            File.Copy(newPath + ".bak", newPath, true);
                            File.Delete(newPath + ".bak");
                        }

                        Dispatcher.Invoke(() => appView.IsEnabled = true);

                        MessageBox.Show(String.Format("An error occured: {0}", t.Exception.InnerException.Message), L10n.Localize("Settings_DatabaseMaintenance", null), MessageBoxButton.OK);
                    }
                });
        }

        /// <summary>
        /// On success, saves the path, builds the view model off the UI thread, runs the test-data
        /// hook, then shows the view. On failure, restores any ".bak" copy and offers to start over
        /// with a new file. Declining shuts the application down.
        /// </summary>
        private void DoAppViewStartUp(ApplicationView appView, string dbPath)
        {
            InitDatabase(dbPath)
                .ContinueWith(t =>
                {
                    if (!t.IsFaulted)
                    {
                        Current.WindowsAppSettings.DatabasePath = dbPath;
                        Current.WindowsAppSettings.Save();

                        var db = t.Result;

                        var context = new ApplicationViewModel(db);

                        // Runs before the view is shown, so any test data is written before the
                        // user sees the data.
                        OnAppStartupComplete();

                        Dispatcher.Invoke(() =>
                        {
                            appView.DataContext = context;
                            appView.Show();
                        });
                        context.AppStartupComplete();
                    }
                    else
                    {
                        if (File.Exists(dbPath + ".bak"))
                        {
                            File.Copy(dbPath + ".bak", dbPath, true);
                            File.Delete(dbPath + ".bak");
                        }

                        Dispatcher.Invoke(() =>
                        {
                            if (MessageBox.Show(String.Format("An error occured: {0}\nWould you like to create a new database file?", t.Exception.InnerException.Message), L10n.Localize("Settings_DatabaseMaintenance", null), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                FileInfo fi;

                                // Finds the first free name beside the default file by removing
                                // its last four characters and adding a counter. For a default
                                // "data.db3" it tries "data.db3", then "data1.db3", then
                                // "data2.db3", stopping at the first that does not exist.
                                var newFile = new FileInfo(WindowsAppSettings.DefaultDbPath);
                                var dir = newFile.DirectoryName;
                                int i = 0;

                                do
                                {
                                    var fileName = string.Format("{0}{1}{2}", newFile.Name.Remove(newFile.Name.Length - 4), (i > 0 ? i.ToString() : ""), newFile.Extension);
                                    var file = Path.Combine(dir, fileName);
                                    fi = new FileInfo(file);

                                    i++;
                                } while (fi.Exists);

                                // Retries the whole startup with the fresh path, which is saved
                                // only if that attempt succeeds.
                                DoAppViewStartUp(appView, fi.FullName);
                            }
                            else
                                Shutdown();
                        });
                    }
                });
        }

        /// <summary>
        /// Populates the database with test data only when the "testdata" switch was given.
        /// </summary>
        private void OnAppStartupComplete()
        {
            if (startupOptions.ContainsKey("testdata"))
            {
                VelsavelApp.PopulateDbWithTestData();
            }
        }

        public void RunOnMainThreadAndWait(Action action)
        {
            // Invoke must be called from an alternative thread or it will deadlock
            if(Dispatcher.Thread == Thread.CurrentThread)
            {
                // Running directly on the dispatcher thread avoids blocking that thread on itself.
                action();
                return;
            }
            // Dispatcher.Invoke is synchronous. The event is signalled inside the delegate, so
            // WaitOne returns once the action has finished on the UI thread.
            using (ManualResetEvent resetEvent = new ManualResetEvent(false))
            {
                this.Dispatcher.Invoke(() =>
                {
                    action();
                    resetEvent.Set();
                });
                resetEvent.WaitOne();
            }
        }
    }
}
