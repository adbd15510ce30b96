/*
 * A one-page wizard model that adds a serial-port sync setting. The user picks a port and may run
 * the test command, which opens the port on a thread-pool task and detects a sensor connector. For
 * an SI95 or SI162 connector, it fills SensorModel with that sensor's readings for display. Next
 * saves a SyncSetting for the port to the database, refusing a blank port or one already stored,
 * then closes the window. The fields connectTask and cancelConnect are shared by TestPort, the
 * test task and OnClosing, so only one test runs at a time and closing waits for a running test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using Velsavel;
using Velsavel.Data;
using Velsavel.Data.Types;

using Velsavel.Products;
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using Velsavel.Products.AquaflexApp.Windows.Sync;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class SettingAddSyncSerialModel : WizardWindowViewModel
    {
        /// <summary>
        /// The single page; OnNext and OnPageChanged compare the current view to this instance by
        /// reference.
        /// </summary>
        UserControl startView;

        /// <summary>
        /// A snapshot of what a test connection read, bound for display; LogInterval holds seconds,
        /// converted from the connector's minutes.
        /// </summary>
        public class TestSensorModel
        {
            public DateTime DataStart { get; set; }
            public DateTime DataEnd { get; set; }
            public int LogInterval { get; set; }
            public DateTime Time { get; set; }
            public string Serial { get; set; }
            public string Version { get; set; }
            public string BatteryReading { get; set; }
            public string MoistureReading { get; set; }
            public string TemperatureReading { get; set; }
            /// <summary>
            /// An SI95 connection always fills this with LoggingAndProducts; an SI162 connection
            /// reports its own mode.
            /// </summary>
            public SI162SensorMode SensorMode { get; set; }
        }

        public Visibility ProgressVisibility { get; private set; }
        public double ProgressPercent { get; private set; }

        /// <summary>
        /// Filled once in the constructor, so a port that appears later is not listed for this
        /// window.
        /// </summary>
        public string[] SerialPortNames { get; private set; }
        public string SerialPortName { get; set; }
        public ICommand TestPortCommand { get; set; }
        /// <summary>
        /// Shared by all instances: each label maps to a log interval in seconds, for example "20m"
        /// to 20*60 = 1200.
        /// </summary>
        public static Dictionary<string,int> logIntervals = new Dictionary<string,int>() {
                    {"2h", 7200},
                    {"1h", 3600},
                    {"30m", 1800},
                    {"20m", 20*60},
                    {"15m", 15*60},
                    {"10m", 10*60},
                    {"5m", 5*60}
                };

        public static Dictionary<string, SI162SensorMode> sensorModes = new Dictionary<string, SI162SensorMode>() {
                    {"Logging", SI162SensorMode.LoggingAndProducts},
                    {"Reading only", SI162SensorMode.ReadingOnly}
                };

        /// <summary>
        /// These expose the static tables as instance properties so that views can bind to them.
        /// </summary>
        public Dictionary<string, int> LogIntervals { get { return logIntervals; } }
        public Dictionary<string, SI162SensorMode> SensorModes { get { return sensorModes; } }

        string testButtonText;
        public string TestButtonText
        {
            get { return testButtonText; }
            set
            {
                testButtonText = value;
                OnPropertyChanged("TestButtonText");
            }
        }

        string testDescriptionText;
        /// <summary>
        /// Only OnClosing sets this, and nothing resets it. The test task checks it after
        /// ConnectProduct and before showing a failure message.
        /// </summary>
        bool cancelConnect;
        /// <summary>
        /// Holds the most recent test task; TestPort starts a new test only when this is null or
        /// completed.
        /// </summary>
        Task connectTask;

        public string TestDescriptionText
        {
            get { return testDescriptionText; }
            set
            {
                testDescriptionText = value;
                OnPropertyChanged("TestDescriptionText");
            }
        }


        public Visibility SensorModelVisibility { get; private set; }
        TestSensorModel _testSensorModel;
        /// <summary>
        /// Setting this also sets SensorModelVisibility (null gives Hidden, anything else Visible)
        /// and raises change notifications for both properties.
        /// </summary>
        public TestSensorModel SensorModel
        {
            get { return _testSensorModel; }
            set
            {
                _testSensorModel = value;
                SensorModelVisibility = _testSensorModel == null ? Visibility.Hidden : Visibility.Visible;
                OnPropertyChanged("SensorModel");
                OnPropertyChanged("SensorModelVisibility");
            }
        }

        public SettingAddSyncSerialModel()
        {
            startView = new SettingAddSyncSerial();
            Width = 500;
            Height = 550;

            // The initial port is the one last saved in the app settings;
            // OpenAndConnectToSerialPort updates that setting on each test.
            SerialPortName = App.Current.WindowsAppSettings.SerialPort;
            SerialPortNames = System.IO.Ports.SerialPort.GetPortNames();
            TestButtonText = L10n.Localize("Label_Test");
            TestDescriptionText = "";

            Name = L10n.Localize("Settings_ConnectSensorWizardTitle");
            AddPage(startView);
            SensorModelVisibility = Visibility.Hidden;

            NextVisibilty = Visibility.Visible;
            NextButtonText = L10n.Localize("Label_Add");

            // The command parameter is ignored; the test always uses SerialPortName.
            TestPortCommand = new RelayCommand((item) =>
            {
                TestPort();
            });
        }

        /// <summary>
        /// If a test is still running, this asks it to stop and blocks until the task's finally
        /// block has disposed the connector and port.
        /// </summary>
        protected override void OnClosing()
        {
            if (connectTask != null && !connectTask.IsCompleted)
            {
                cancelConnect = true;
                connectTask.Wait();
            }
            base.OnClosing();
        }

        protected override void OnBack(UserControl view)
        {
            base.OnBack(view);
        }

        /// <summary>
        /// Next acts only on the start page. On success the window closes; a blank or duplicate
        /// port arrives here as an exception, which is shown while the window stays open.
        /// </summary>
        protected override void OnNext(UserControl view)
        {
            if (CurrentView == startView)
            {
                try
                {
                    AddToSyncList();
                    this.Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Adding sync item failed");
                }
                return;
            }
        }

        protected override void OnCancel(UserControl view)
        {
            base.OnCancel(view);
        }

        /// <summary>
        /// Whenever the start page is shown, the Next button is relabelled with the Label_Connect
        /// text.
        /// </summary>
        protected override void OnPageChanged(UserControl view)
        {
            base.OnPageChanged(view);
            if (view == startView)
            {
                NextButtonText = L10n.Localize("Label_Connect");
            }
        }

        /// <summary>
        /// The port name is saved to the app settings before the test starts, so it is kept even if
        /// the test fails. The returned task is also stored in connectTask.
        /// </summary>
        private Task OpenAndConnectToSerialPort(string portName)
        {
            App.Current.WindowsAppSettings.SerialPort = portName;
            connectTask = Task.Run(() =>
            {
                // Opened at 9600 baud with no parity, 8 data bits and one stop bit; AddToSyncList
                // stores the same baud rate.
                var port = new System.IO.Ports.SerialPort(portName, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);

                // Controls stay disabled for the whole test; the finally block re-enables them on
                // every path.
                ControlsEnabled = false;

                IProductConnector connector = null;
                try
                {
                    TestDescriptionText = L10n.Localize("Settings_SyncAddTestDescriptionScan");

                    port.Open();

                    // When no product answers, the exception sends the code to the same catch as
                    // any other failure, which shows the failure text and a message.
                    if (port.TryConnectToVelsavelProduct(out connector))
                    {
                        connector.ConnectProduct();
                        // After cancellation this returns early; the scan description stays, and
                        // the finally block still releases the connector and port.
                        if (cancelConnect)
                            return;

                        // A connector that is neither SI95 nor SI162 leaves SensorModel unchanged,
                        // yet the test still ends without an error.
                        if (connector is SI95ProductConnector)
                        {
                            var SI95 = connector as SI95ProductConnector;
                            SensorModel = PopulateModel(SI95, new TestSensorModel());
                        }

                        if (connector is SI162ProductConnector)
                        {
                            var SI162 = connector as SI162ProductConnector;
                            SensorModel = PopulateModel(SI162, new TestSensorModel());
                        }
                    }
                    else
                    {
                        throw new Exception("Sensor not detected");
                    }

                    TestDescriptionText = "";
                }
                catch (Exception e)
                {
                    if (port != null)
                    {
                        port.Close();
                        port.Dispose();
                    }

                    TestDescriptionText = L10n.Localize("Settings_SyncAddTestDescriptionFailed");
                    Velsavel.Debug.Error("Connect: connect sensor failed with {0}", e.Message);
                    // Failures are always logged, but the message box is skipped once closing has
                    // set cancelConnect.
                    if (!cancelConnect)
                        MessageBox.Show(string.Format("Could not connect to the sensor for the following reason: {0}", e.Message), "Connect failed");
                }
                finally
                {
                    ControlsEnabled = true;
                    // The empty using block disposes the connector. Together with the port
                    // disposal below, this releases both on success, failure and early return.
                    if (connector != null)
                        using (connector)
                        { }
                    if (port != null)
                        port.Dispose();
                }
            });
            return connectTask;
        }

        void TestPort()
        {
            // Clicks made while a test is running are ignored, not queued.
            if (connectTask == null || connectTask.IsCompleted)
            {
                OpenAndConnectToSerialPort(SerialPortName);
            }
        }

        /// <summary>
        /// Throws on a blank port or an existing setting; OnNext turns either into a message. The
        /// uid joins "SERIAL" and the port, so COM3 gives "SERIALCOM3" and the name "Aquaflex on
        /// COM3".
        /// </summary>
        void AddToSyncList()
        {
            if (string.IsNullOrWhiteSpace(SerialPortName))
            {
                throw new Exception("Port name must not be null");
            }

            var portName = SerialPortName;

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                var uid = "SERIAL" + portName;
                // A setting counts as a duplicate only when both SyncType is "SERIAL" and the uid
                // matches.
                var existingSetting = db.Select<SyncSetting>(q => q.SyncType == "SERIAL" && q.Uid == uid).FirstOrDefault();
                if (existingSetting != null)
                {
                    throw new Exception("Sync setting already exists");
                }

                // A pull-mode setting with SyncInterval 60*60 = 3600 and SyncPeriodSeconds set to
                // -1.
                var setting = new SyncSetting()
                {
                    Created = DateTime.UtcNow,
                    Uid = uid,
                    Name = "Aquaflex on " + portName,
                    Mode = SyncSetting.SyncMode.Pull,
                    SyncType = "SERIAL",
                    SyncInterval = 60 * 60,
                    SyncPeriodSeconds = -1
                };

                // The port name and baud rate are kept as typed preferences on the setting, so the
                // sync device can reopen the same port.
                setting.SetPreferences<SerialPortSyncDevice.SerialPortPreferences>(new SerialPortSyncDevice.SerialPortPreferences()
                {
                    Buad = 9600,
                    PortName = portName
                });

                db.Save<SyncSetting>(setting);
            }

            // Runs only after the database connection is disposed; if there is no app model, the
            // refresh is skipped.
            var model = App.Current.Model;
            if (model != null)
                model.RefreshSettings();
        }

        /// <summary>
        /// Wakes the sensor, then reads battery voltage from config block 0, the board version,
        /// serial, log interval, clock and a Standard-soil current reading. Any failed step throws
        /// to the test task's catch, and the model is returned only when complete.
        /// </summary>
        TestSensorModel PopulateModel(SI95ProductConnector connector, TestSensorModel model)
        {
            try
            {
                if (!connector.WakeSensor()) { throw new Exception("Failed to wake sensor"); }

                var block = connector.GetConfigBlock(0);

                var batteryVolts = block.BatteryVoltage;
                var version = connector.BoardVersion.ToString();
                var serial = connector.ProductSerial;
                var logInterval = connector.LoggingInterval;
                var time = connector.GetTime();

                AquaflexData currentData = null;
                if (!connector.TakeCurrentReading(ref currentData, Velsavel.Data.Enumerations.AquaflexSoilType.Standard))
                {
                    throw new Exception("Failed current reading");
                }

                var dltime = time.IsDaylightSavingTime();

                model.SensorMode = SI162SensorMode.LoggingAndProducts;
                model.Time = time;
                // The connector's interval is in minutes, so 15 becomes 900 seconds.
                model.LogInterval = logInterval * 60;
                // Formatted with two decimals and a V suffix, so 3.6 becomes "3.60V" (the decimal
                // separator follows the current culture).
                model.BatteryReading = string.Format("{0}V", batteryVolts.ToString("F2"));
                model.Version = version;
                model.Serial = serial;
                model.MoistureReading = currentData.MoistureToString(false);
                model.TemperatureReading = currentData.TemperatureToString(false);

            }
            catch (Exception e)
            {
                throw e;
            }

            return model;
        }

        /// <summary>
        /// Same steps as the SI95 overload, but mode, battery voltage and version come straight
        /// from SI162 connector properties instead of a config block.
        /// </summary>
        TestSensorModel PopulateModel(SI162ProductConnector connector, TestSensorModel model)
        {
            try
            {
                if (!connector.WakeSensor()) { throw new Exception("Failed to wake sensor"); }

                var sensorMode = connector.SensorMode;
                var batteryVolts = connector.BatteryVolts;
                var version = connector.Version;
                var serial = connector.ProductSerial;
                var logInterval = connector.LoggingInterval;
                var time = connector.GetTime();

                AquaflexData currentData = null;
                if (!connector.TakeCurrentReading(ref currentData, Velsavel.Data.Enumerations.AquaflexSoilType.Standard))
                {
                    throw new Exception("Failed current reading");
                }

                var dltime = time.IsDaylightSavingTime();

                model.SensorMode = sensorMode;
                model.Time = time;
                model.LogInterval = logInterval * 60;
                model.BatteryReading = string.Format("{0}V", batteryVolts.ToString("F2"));
                model.Version = version;
                model.Serial = serial;
                model.MoistureReading = currentData.MoistureToString(false);
                model.TemperatureReading = currentData.TemperatureToString(false);

            }
            catch (Exception e)
            {
                throw e;
            }

            return model;
        }
    }
}
