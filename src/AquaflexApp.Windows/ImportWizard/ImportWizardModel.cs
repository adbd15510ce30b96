/*
 * Runs a three-page wizard that imports sensor data from a file the user picks. The pages go file
 * choice, then sensor selection, then a result page. OnNext opens the file through a dialog and
 * scans it into SensorProfiles. It then starts a background import task limited to the ticked
 * sensors and the chosen date range. All import tasks share one CancellationTokenSource, and a
 * continuation shows the result page and refreshes the application model when the task ends.
 * OnPageChanged sets the button captions and the result message for whichever page is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using Velsavel.Windows;
using Velsavel.Data.Formatting;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using Velsavel.Data.Types;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Windows.Aquaflex;
using Velsavel.Windows.Aquaflex.Tables;
using System.Windows.Input;
using System.IO;
using System.Collections.ObjectModel;
using Velsavel.Data.Sync;


namespace Velsavel.Products.AquaflexApp.Windows.ImportWizard
{
    public class ImportWizardModel : WizardWindowViewModel
    {
        /// <summary>
        /// The three pages are added in this order in the constructor. Navigation compares
        /// CurrentView against these exact references, so the same instances must stay in use for
        /// the wizard's lifetime.
        /// </summary>
        UserControl fileSelectView;
        UserControl sensorSelectView;
        UserControl completeView;

        /// <summary>
        /// From and To hold the import range. OnNext keeps only the date part of each and moves To
        /// to 23:59:59 of its day. Min and Max are the bounds set in the constructor.
        /// </summary>
        public DateTime From { get; private set; }
        public DateTime To { get; private set; }
        public DateTime Min { get; private set; }
        public DateTime Max { get; private set; }

        /// <summary>
        /// The setter is private and raises no notification, so every assignment is followed by an
        /// explicit OnPropertyChanged call.
        /// </summary>
        public string ImportCompleteMessage { get; private set; }

        string openFileText;
        public Visibility ProgressVisibility { get; private set; }
        public double ProgressPercent { get;private set; }

        public string FileName { get; private set; }
        /// <summary>
        /// Keeps the last 57 characters behind "...", so the result is at most 60 characters. For
        /// an 80-character path the first 23 characters are replaced by "..." and the total length
        /// is exactly 60.
        /// </summary>
        public string FileNameShort
        {
            get
            {
                var fn = FileName;
                if(fn.Length > 60)
                {
                    fn = "..." + fn.Substring(fn.Length - 57, 57);
                }

                return fn;
            }
        }

        public ICommand OpenFileCommand { get; set; }
        public ICommand SensorSelectedCommand { get; set; }

        public ObservableCollection<SensorProfileForImport> SensorProfiles { get; private set; }

        /// <summary>
        /// The getter returns true only when every profile allows import. For an empty collection,
        /// All returns true.
        /// </summary>
        public bool IsAllSelected
        {
            get
            {
                if(SensorProfiles != null)
                {
                   return SensorProfiles.All(q => q.AllowImport);
                }
                return false;
            }
            // The assigned value is ignored and the selection is toggled instead. If every row is
            // ticked, all are cleared; if even one is unticked, all are ticked.
            set
            {
                if(SensorProfiles != null)
                {
                    var current = IsAllSelected;
                    foreach(var item in SensorProfiles)
                    {
                        item.AllowImport = !current;
                    }
                }

                OnPropertyChanged("IsAllSelected");
            }
        }

        /// <summary>
        /// One token source is created per wizard and passed to whichever import task runs. It is
        /// disposed in OnClosing and OnCancel and is not recreated.
        /// </summary>
        CancellationTokenSource importCancelSource;
        Task importTask;

        public ImportWizardModel()
        {
            importCancelSource = new CancellationTokenSource();

            fileSelectView = new ImportWizardFileSelect();
            sensorSelectView = new ImportWizardSensorSelect();
            completeView = new ImportWizardComplete();

            Width = 500;
            Height = 500;

            SensorProfiles = new ObservableCollection<SensorProfileForImport>();

            // The default range runs from eight years before now up to now.
            Max = DateTime.Now;
            Min = new DateTime(2001,1,1);

            To = DateTime.Now;
            From = DateTime.Now.AddYears(-8);

            openFileText = L10n.Localize("Label_Open");

            Name = L10n.Localize("Settings_ConnectSensorWizardTitle");

            AddPage(fileSelectView);            
            AddPage(sensorSelectView);
            AddPage(completeView);

            // Routes through OnNext, which checks CurrentView rather than its argument, so the
            // command only opens a file while the file page is current.
            OpenFileCommand = new RelayCommand((object item) =>
            {
                OnNext(fileSelectView);
            });

            // Each row's checkbox change re-raises IsAllSelected so the header checkbox follows
            // the per-row state.
            SensorSelectedCommand = new RelayCommand((object item) =>
            {
                OnPropertyChanged("IsAllSelected");
            });

            // ProgressPercent already starts at 0, so this call only switches the progress bar to
            // Hidden and notifies that change.
            SetProgress(0, Visibility.Hidden);
            
        }

        protected override void OnClosing()
        {
            importCancelSource.Dispose();
            base.OnClosing();
        }

        /// <summary>
        /// Steps one page back from the current page: sensor selection goes back to file choice,
        /// and the result page goes back to sensor selection. On the file page nothing extra is
        /// shown.
        /// </summary>
        protected override void OnBack(UserControl view)
        {
            if(CurrentView != fileSelectView)
            {
                if(CurrentView == sensorSelectView)
                {
                    ShowPage(fileSelectView);                    
                }
                else if(CurrentView == completeView)
                {
                    ShowPage(sensorSelectView);
                }
            }

            base.OnBack(view);
        }

        /// <summary>
        /// Acts on the page currently shown. On the file page it opens and scans a file. On the
        /// sensor page it starts the import.
        /// </summary>
        protected override void OnNext(UserControl view)
        {
            if(CurrentView == fileSelectView)
            {
                //Open file

                try
                {

                    OpenFile();
                }
                catch(Exception ex)
                {
                    ShowPage(completeView);
                    ImportCompleteMessage = "Opening the file failed with error:\r\n";
                    ImportCompleteMessage += ex.Message.ToString();
                    OnPropertyChanged("ImportCompleteMessage");
                    HideBack();
                    HideNext();
                }
            }
            else if(CurrentView == sensorSelectView)
            {
                //Start Import

                HideNext();
                // Navigation is hidden while the import runs, so the import cannot be started
                // twice or left by stepping back.
                HideBack();

                string fname = FileName;

                // Where is deferred, so this query is re-evaluated against the live collection
                // each time the import task counts or enumerates it.
                var sensors = SensorProfiles.Where(q => q.AllowImport);

                var from = this.From.Date;
                var to = this.To.Date;

                // Extends the end to the last whole second of the chosen day. For example, To = 5
                // March 14:10 becomes 5 March 23:59:59. The imports filter with "< to", so rows
                // stamped inside that final second are not included.
                to = to.AddHours(23);
                to = to.AddMinutes(59);
                to = to.AddSeconds(59);

                ImportFile(fname, sensors, from, to);

                
               
            }
        }

        /// <summary>
        /// Signals cancellation, then gives a running import up to two seconds to stop. The import
        /// loops check the token only between sensor profiles, so a profile already in progress
        /// finishes first. The token source is disposed only after the wait.
        /// </summary>
        protected override void OnCancel(UserControl view)
        {
            importCancelSource.Cancel();


            if (importTask != null && importTask.IsCompleted == false)
            {
                importTask.Wait(2000);
            }

            importCancelSource.Dispose();
            base.OnCancel(view);
        }

        /// <summary>
        /// Sets button visibility and captions for the page now showing. The result page's message
        /// depends on how importTask ended.
        /// </summary>
        protected override void OnPageChanged(UserControl view)
        {
            base.OnPageChanged(view);

            if (CurrentView == fileSelectView)
            {
                ShowNext();
                HideBack();

                NextButtonText = openFileText;
                
            }
            else if(CurrentView == completeView)
            {
                HideNext();
                HideBack();

                CancelButtonText = L10n.Localize("Label_Close");

                // A faulted task wraps its error in an AggregateException, so the message uses the
                // inner exception's full text. A task that is null or did not fault gets the
                // success text.
                if(importTask != null && importTask.IsFaulted)
                {
                    ImportCompleteMessage = "The import has finished with an error:\r\n";
                    ImportCompleteMessage += importTask.Exception.InnerException.ToString();
                }
                else
                {
                    ImportCompleteMessage = "The import has completed successfully";
                }                
                OnPropertyChanged("ImportCompleteMessage");

            }
            else
            {
                //Sensor select view

                ShowNext();
                ShowBack();
               
                NextButtonText = L10n.Localize("Label_Next");
                CancelButtonText = L10n.Localize("Label_Cancel");
            }
        }


        /// <summary>
        /// Raises notifications only when a value actually changes. Because the default visibility
        /// is Visible, any progress call from an import task also makes the bar appear. The import
        /// tasks call it from their background threads.
        /// </summary>
        void SetProgress(double percent, Visibility vis = Visibility.Visible)
        {
            if(percent != ProgressPercent)
            {
                ProgressPercent = percent;
                OnPropertyChanged("ProgressPercent");
            }

            if(vis != ProgressVisibility)
            {
                ProgressVisibility = vis;
                OnPropertyChanged("ProgressVisibility");
            }
            
        }
        void OpenFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // The dialog offers three file types. ScanFile only recognises .aqd and .csv, so a
            // .db3 file reaches the sensor page with an empty list.
            ofd.Filter = "Aquaflex Data Manager files (*.aqd)|*.aqd|Aquaflex Mobile data base files (*.db3)|*.db3|CSV files (*.csv)|*.csv";

            // ShowDialog returns a nullable bool. Any result other than true, such as a cancelled
            // dialog, leaves the wizard on the file page with nothing changed.
            if (ofd.ShowDialog() == true)
            {
                FileName = ofd.FileName;
                OnPropertyChanged("FileName");
                // FileNameShort is computed from FileName, so it needs its own notification.
                OnPropertyChanged("FileNameShort");

                // The page is switched before scanning. An exception from the scan still reaches
                // the catch in OnNext, which then moves on to the result page.
                ShowPage(sensorSelectView);

                ScanFile(FileName);
            }

        }

        void ScanFile(string filename)
        {
            // Clearing first means opening another file replaces the earlier list instead of
            // adding to it.
            SensorProfiles.Clear();

            var fi = new FileInfo(filename);
            // The extension is compared in lower case, so ".AQD" and ".aqd" are treated the same.
            // Extensions other than .aqd and .csv leave the list empty.
            switch (fi.Extension.ToLower())
            {                
                case ".aqd":
                    ScanAQDFile(filename);
                    break;
                case ".csv":
                    ScanCSVFile(filename);
                    break;
            }
        }

        void ScanCSVFile(string filename)
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                CSVImport csv = new CSVImport(stream, filename);

                var sensors = csv.Sensors;

                foreach (var sensor in sensors)
                {
                    var prof = new SensorProfileForImport(sensor);
                    prof.SourceFile = filename;
                    // The CSV sensor object is kept as the SourceObject. ImportAQDFile only uses
                    // SourceObject when it is a tblLocationConfig.
                    prof.SourceObject = sensor;                   
                    SensorProfiles.Add(prof);
                }
            }
        }
        /// <summary>
        /// Reads every location configuration row from the .aqd database and turns each one into a
        /// selectable profile.
        /// </summary>
        void ScanAQDFile(string filename)
        {
            AquaflexDatabaseManager db = new AquaflexDatabaseManager(filename);
            using (var conn = db.OpenConnection())
            {
                var sensors = conn.Select<tblLocationConfig>();

                foreach (var q in sensors)
                {
                    // The row named "All Sensors" is left out of the list.
                    if (q.LOCATION_NAME == "All Sensors")
                    {
                        continue;
                    }

                    tblLocationData first = null;

                    var profile = q.ToSensorProfile();

                    var prof = new SensorProfileForImport(profile);
                    prof.SourceFile = filename;
                    // The raw configuration row is kept so ImportAQDFile can cast SourceObject
                    // back to tblLocationConfig when it builds chart traces.
                    prof.SourceObject = q;
                    prof.DataStart = first != null ? first.DATE_TIME : DateTime.MinValue;

                    SensorProfiles.Add(prof);

                }
            }
        }

        /// <summary>
        /// Picks the importer by file extension and stores the resulting task in importTask.
        /// OnCancel and OnPageChanged read that field later.
        /// </summary>
        void ImportFile(string filename, IEnumerable<SensorProfileForImport> importProfiles, DateTime from, DateTime to)
        {
            var fi = new FileInfo(filename);
            switch (fi.Extension.ToLower())
            {
                case ".aqd":
                    importTask = ImportAQDFile(filename, importProfiles, from, to);
                    break;
                case ".csv":
                    importTask = ImportCSVFile(filename, importProfiles, from, to);
                    break;
                case ".db3":
                    importTask = ImportDB3File(filename);
                    break;
            }

            if(importTask != null)
            {
                // ContinueWith with no options runs after success, fault or cancellation alike.
                // The result page is shown in every case, and it chooses its message from
                // importTask's state.
                importTask.ContinueWith(t =>
                {
                    ShowPage(completeView);

                    HideBack();
                    HideNext();

                    var model = App.Current.Model;
                    if(model != null)
                    {
                        model.RefreshSettings();
                        model.RefreshChart();
                    }
                });
            }

        }

        /// <summary>
        /// Imports a whole .db3 database through SyncDevice. The sensor selection and the date
        /// range are not passed in.
        /// </summary>
        Task ImportDB3File(string filename)
        {
            return Task.Run(() =>
            {

                // Describes a one-off pull sync. The fixed uid, name and the -1 interval and
                // period values are handed straight to SyncDeviceDatabase.
                var sync = new SyncSetting
                {
                    Created = DateTime.UtcNow,
                    Uid = "TEMP001",
                    Name = this.Name,
                    Mode = SyncSetting.SyncMode.Pull,
                    SyncType = "DirectImportDB3",
                    SyncInterval = -1,
                    SyncPeriodSeconds = -1,
                };


                SetProgress(0);

                var localDbManager = VelsavelApp.Current.Db.DatabaseManager;
                SetProgress(10);
                SQLiteNetDbManager deviceDbManager = new SQLiteNetDbManager(filename);
                try
                {
                    var to = DateTime.Now.ToUniversalTime();
                    // 157,680,000 seconds is 1,825 days, so the sync window reaches that far back
                    // from the current UTC time.
                    var from = to.AddSeconds(-157680000);
                    SyncDevice.SyncDeviceDatabase(localDbManager, deviceDbManager, sync, from, to,importCancelSource.Token);
                }
                catch (Exception ex)
                {
                    // The error is shown in a message box and then rethrown. The task therefore
                    // faults, and the result page reports the error too.
                    MessageBox.Show(String.Format("Import DB3 error: {0}", ex.ToString()));
                    throw;
                }

                SetProgress(0,Visibility.Hidden);
            }, importCancelSource.Token);

        }

        /// <summary>
        /// Reads all sensor data from the CSV file first, then writes each selected profile into
        /// the local database.
        /// </summary>
        Task ImportCSVFile(string filename, IEnumerable<SensorProfileForImport> importProfiles, DateTime from, DateTime to)
        {
            return Task.Run(() =>
            {
                SetProgress(0);

                SensorDataCollection data = null;
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    CSVImport csv = new CSVImport(stream, filename);
                    // GetSensorsData reads the same stream, which must still be open, so the call
                    // stays inside the using block.
                    data = csv.GetSensorsData(stream);
                }

                double progress = 0;
                double max = importProfiles.Count();

                 using( var conn = VelsavelApp.Current.OpenDbConnection())
                 {

                     var localProfiles = conn.Select<ChartProfile>();
                     var localAnnotations = conn.List<ChartAnnotation>("Select Id, SensorId, Timestamp FROM ChartAnnotation");

                     foreach (var importprofile in importProfiles)
                     {
                         // Progress is advanced before the cancel check. With 4 selected profiles
                         // the steps are 25, 50, 75 and 100 percent.
                         SetProgress(((++progress) / max) * 100);

                         if (importCancelSource.IsCancellationRequested)
                         {
                             break;
                         }

                         // An existing local sensor is matched by Uid. Otherwise a new profile is
                         // built from the imported one's name, data type, tag and Uid.
                         var localProfile = conn.Select<SensorProfile>(q => q.Uid == importprofile.Uid).FirstOrDefault();

                         if (localProfile == null)
                         {
                             localProfile = new SensorProfile
                             {
                                 Name = importprofile.Name,
                                 Created = DateTime.UtcNow,
                                 DataType = importprofile.DataType,
                                 DataTypeTag = importprofile.DataTypeTag,
                                 Uid = importprofile.Uid
                             };
                         }

                         // A sensor whose stored data type differs from the file's is skipped
                         // entirely, so nothing is saved for it.
                         if (localProfile.DataType != importprofile.DataType)
                         {
                             //type mis-match not allowed
                             continue;
                         }

                         // Takes the imported series for this Uid and keeps readings inside [from,
                         // to), with both bounds converted to UTC before comparing.
                         var dataProfile = data.Where(q => q.Key.Uid == importprofile.Uid).Select(q => q.Value).FirstOrDefault()
                             .Where(q => q.DataDateTimeUtc >= from.ToUniversalTime() && q.DataDateTimeUtc < to.ToUniversalTime()).ToList();
                         
                         // LatestDataTimeStamp only moves forward. It becomes the last kept
                         // reading's time when it was null or earlier, so an older import never
                         // lowers it.
                         var latest = localProfile.LatestDataTimeStamp;
                         if (dataProfile.Count > 0)
                         {
                             if (latest == null || latest < dataProfile.Last().DataDateTimeUtc)
                             {
                                 latest = dataProfile.Last().DataDateTimeUtc;
                             }
                         }

                         localProfile.LatestDataTimeStamp = latest;

                         conn.Save<SensorProfile>(localProfile, false);
                         conn.InsertSensorData(localProfile, dataProfile, false);
                     }
                 }

                    SetProgress(0, Visibility.Hidden);
                }, importCancelSource.Token);
        }
        /// <summary>
        /// Copies selected sensors, their readings, their annotations and their charts from an .aqd
        /// database into the local database.
        /// </summary>
        Task ImportAQDFile(string filename, IEnumerable<SensorProfileForImport> importProfiles, DateTime from, DateTime to)
        {
            return Task.Run(() =>
            {
                SetProgress(0);


                double progress = 0;
                double max = importProfiles.Count();

                var db = new AquaflexDatabaseManager(filename);

                using (var conn = db.OpenConnection())
                {
                    // The token is attached to the source connection before all configuration,
                    // graph, trace and annotation rows are loaded into memory up front.
                    conn.CancelToken = importCancelSource.Token;
                    var configurations = conn.Select<tblLocationConfig>();
                    var charts = conn.Select<tblGraph>();
                    var chartTraces = conn.Select<tblTraceData>();
                    var annotations = conn.Select<tblXAxisAnnotations>();
                    using (var localDb = VelsavelApp.Current.OpenDbConnection())
                    {
                        var localProfiles = localDb.Select<ChartProfile>();
                        var localAnnotations = localDb.List<ChartAnnotation>("Select Id, SensorId, Timestamp FROM ChartAnnotation");

                        foreach (var importprofile in importProfiles)
                        {
                            // Progress is advanced before the cancel check, as in the CSV
                            // importer: one step of 100/max percent per selected profile.
                            SetProgress(((++progress) / max) * 100);

                            if (importCancelSource.IsCancellationRequested)
                            {
                                break;
                            }

                            // The profile's ConnectionId is matched to the configuration's
                            // LOCATION_ID. A missing configuration or one whose Type is 0 is
                            // skipped.
                            var config = configurations.FirstOrDefault(q => q.LOCATION_ID == importprofile.ConnectionId);

                            if (config == null || config.Type == 0)
                            {
                                continue;
                            }

                            // An existing local sensor is matched by Uid. Otherwise a new profile
                            // is built from the configuration row.
                            var localProfile = localDb.Select<SensorProfile>(q => q.Uid == importprofile.Uid).FirstOrDefault();

                            if (localProfile == null)
                            {
                                localProfile = config.ToSensorProfile();
                            }

                            if (localProfile.DataType != importprofile.DataType)
                            {
                                //type mis-match not allowed
                                continue;
                            }

                            // Rows are limited to [from, to) on DATE_TIME and sorted by time. That
                            // sort makes the last converted item the newest reading when
                            // LatestDataTimeStamp is updated below.
                            var locationData = conn.Select<tblLocationData>(q => q.LOCATION_ID == config.LOCATION_ID && q.DATE_TIME >= from && q.DATE_TIME < to);
                            var dataProfile = new List<ISensorData>();
                            foreach (var ld in locationData.OrderBy(q => q.DATE_TIME))
                            {
                                dataProfile.Add(ld.ToSensorData(config.Type, config.METER_ID, localProfile.Id));
                            }

                            var latest = localProfile.LatestDataTimeStamp;
                            if (dataProfile.Count > 0)
                            {
                                if (latest == null || latest < dataProfile.Last().DataDateTimeUtc)
                                {
                                    latest = dataProfile.Last().DataDateTimeUtc;
                                }
                            }

                            localProfile.LatestDataTimeStamp = latest;

                            // The profile is saved before its readings and annotations are written
                            // against localProfile.Id.
                            localDb.Save<SensorProfile>(localProfile, false);
                            localDb.InsertSensorData(localProfile, dataProfile, false);

                            var annos = (from q in annotations
                                         where q.LOCATION_ID == config.LOCATION_ID
                                         select q);


                            // Annotations are matched by sensor id and whole-second UTC timestamp
                            // against the list read before the loop started. Only those without a
                            // match are saved, each at a fixed YPosition of 10.
                            foreach (var anno in annos)
                            {
                                var unixTime = (int)(anno.Date.ToUtcTimestamp());

                                var exist = (from q in localAnnotations
                                             where q.Timestamp == unixTime && q.SensorId == localProfile.Id
                                             select q).FirstOrDefault();

                                if (exist == null)
                                {
                                    exist = new ChartAnnotation
                                    {
                                        SensorId = localProfile.Id,
                                        Timestamp = (int)anno.Date.ToUtcTimestamp(),
                                        Content = anno.Text,
                                        YPosition = 10
                                    };

                                    localDb.Save<ChartAnnotation>(exist, false);
                                }
                            }
                        }

                        // Each source graph becomes a local chart profile built only from traces
                        // whose sensor was selected for import and already exists locally.
                        foreach (var chart in charts)
                        {
                            var traces = from q in chartTraces
                                         where q.GRAPH_ID == chart.GRAPH_ID
                                         select q;

                            var sensorTraces = new List<ChartTraceForImport>();

                            foreach (var trace in traces)
                            {
                                // Traces are linked to a selected profile through LOCATION_ID.
                                // Unselected sensors, non-configuration sources and sensors
                                // missing from the local database are all skipped.
                                var importprofile = importProfiles.FirstOrDefault(q => q.ConnectionId == trace.LOCATION_ID);

                                if (importprofile == null)
                                {
                                    continue;
                                }

                                var config = importprofile.SourceObject as tblLocationConfig;

                                if (config == null)
                                {
                                    continue;
                                }

                                var localProfile = localDb.Select<SensorProfile>(q => q.Uid == importprofile.Uid).FirstOrDefault();

                                if (localProfile == null)
                                {
                                    continue;
                                }

                                sensorTraces.Add(new ChartTraceForImport
                                {
                                    LocalProfile = localProfile,
                                    SensorConfig = config,
                                    Trace = trace
                                });
                            }

                            // Builds a stable id from the source connection name with spaces
                            // removed and the graph id. For example, "Farm A" with graph 7 gives
                            // "FarmA.7".
                            var importid = conn.Name.Replace(" ", "") + "." + chart.GRAPH_ID.ToString();

                            // An existing chart is found by searching its stored preference JSON
                            // for "ImportId":"<id>". A match is left untouched, so importing the
                            // same file again does not add the chart twice.
                            var local = (from q in localProfiles
                                         where q.Preferences != null && q.Preferences.Contains("\"ImportId\":\"" + importid + "\"")
                                         select q).FirstOrDefault();

                            if (local == null)
                            {
                                local = new ChartProfile
                                {
                                    Created = DateTime.UtcNow,
                                    Name = chart.NAME
                                };


                                foreach (var st in sensorTraces)
                                {
                                    int profileId = st.LocalProfile.Id;

                                    string colour = null;

                                    // Adds one sensor trace per data index of the source trace,
                                    // with the colour left null.
                                    foreach (var i in st.Trace.GetDataIndices())
                                    {
                                        local.AddSensorTrace(new ChartProfileTrace
                                        {
                                            Colour = colour,
                                            DataIndex = i,
                                            Id = profileId,
                                            Uid = st.LocalProfile.Uid
                                        });
                                    }

                                    // Each of the two fill-line settings that is enabled becomes a
                                    // black horizontal line. It is named after its comment and the
                                    // sensor Uid.
                                    if (st.SensorConfig.FILL_LINE_ENABLED_1)
                                    {
                                        local.AddStaticTrace(new ChartProfileStaticTrace
                                        {
                                            Colour = "Black",
                                            Name = st.SensorConfig.FILL_LINE_COMMENT_1 + " " + st.LocalProfile.Uid,
                                            YValue = st.SensorConfig.FILL_LINE_VALUE_1
                                        });
                                    }
                                    if (st.SensorConfig.FILL_LINE_ENABLED_2)
                                    {
                                        local.AddStaticTrace(new ChartProfileStaticTrace
                                        {
                                            Colour = "Black",
                                            Name = st.SensorConfig.FILL_LINE_COMMENT_2 + " " + st.LocalProfile.Uid,
                                            YValue = st.SensorConfig.FILL_LINE_VALUE_2
                                        });
                                    }
                                }

                                // MIN_X and MAX_X are read as OLE Automation dates and converted
                                // to UTC to form the chart's initial range. The ImportId stored
                                // here is what the lookup above searches for.
                                var preferences = new ChartPreferences
                                {
                                    ImportId = importid,
                                    FromUtc = DateTime.FromOADate(chart.MIN_X).ToUniversalTime(),
                                    ToUtc = DateTime.FromOADate(chart.MAX_X).ToUniversalTime()
                                };

                                local.SetPreferences<ChartPreferences>(preferences);

                                localDb.Save<ChartProfile>(local, false);
                            }

                        }


                    }
                }
                
                SetProgress(0, Visibility.Hidden);
            }, importCancelSource.Token);
                

        }
        /// <summary>
        /// Pairs a source trace row with its source configuration and the matching local sensor
        /// profile while a chart is being assembled.
        /// </summary>
        public class ChartTraceForImport
        {
            public SensorProfile LocalProfile { get; set; }
            public tblLocationConfig SensorConfig { get; set; }
            public tblTraceData Trace { get; set; }
        }
        /// <summary>
        /// Wraps a SensorProfile for the selection list. It copies the identifying and connection
        /// fields and adds the selection flag and the source the sensor came from.
        /// </summary>
        public class SensorProfileForImport : SensorProfile
        {
            bool _allowImport;
            public bool AllowImport
            {
                get
                {
                    return _allowImport;
                }
                set
                {
                    // The setter notifies on every assignment, even when the value is unchanged.
                    _allowImport = value;
                    OnPropertyChanged("AllowImport");
                }
            }

            public string SourceFile { get; set; }
            public object SourceObject { get; set; }

            public DateTime DataStart { get; set; }

            public SensorProfileForImport(SensorProfile profile)
            {
                // Every scanned sensor starts ticked, so IsAllSelected is true right after a scan.
                AllowImport = true;

                Id = profile.Id;
                Name = profile.Name;
                DataType = profile.DataType;
                DataTypeTag = profile.DataTypeTag;
                Uid = profile.Uid;
                Preferences = profile.Preferences;
                LatestDataTimeStamp = profile.LatestDataTimeStamp;

                ConfigId = profile.ConfigId;
                ConfigType = profile.ConfigType;
                ConnectionId = profile.ConnectionId;
                ConnectionType = profile.ConnectionType;
            }
        }
    }
}
