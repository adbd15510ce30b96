using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Velsavel.Products.SI162;
using Velsavel.Products.SI177;
using System.Threading.Tasks;
using Velsavel.Products.AquaflexApp.Windows.Bluetooth;
using System.ComponentModel;
using Velsavel.Products.SI95;
using System.IO.Ports;
using Microsoft.Win32;
using ServiceStack.Text;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Threading;
using Velsavel.Windows.Aquaflex;



namespace Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard
{
    /// <summary>
    /// Navigation between pages is driven by connection results through ShowPage rather than by the
    /// Next button, which every page handled here keeps hidden.
    /// </summary>
    public class ConnectSensorWizardModel : WizardWindowViewModel
    {
        public static bool IsBluetoothAvailable
        {
            get
            {
                // Any exception while asking the logger type whether Bluetooth is usable is
                // treated as "not available", so the wizard falls back to listing serial ports
                // only.
                try
                {
                    return WindowsSI177ConnectableLogger.IsAvailable;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Page instances are created once in the constructor and compared by reference in OnNext
        /// and OnPageChanged, so they must not be recreated.
        /// </summary>
        private readonly UserControl startView;
        private readonly UserControl si95View;
        private readonly UserControl si162View;
        private readonly UserControl si177View;
        private readonly UserControl completeView;

        /// <summary>
        /// Set by a second press of Download or by OnClosing; each progress event copies it into
        /// its Cancel flag, and each download start resets it to false.
        /// </summary>
        private bool cancelDownload = false;
        /// <summary>
        /// Inverse backing field of CanConnect: true while a connect task is running.
        /// </summary>
        private bool isConnecting = false;
        private string downloadButtonText;
        private string downloadDescriptionText;
        /// <summary>
        /// downloadTask is shared by DownloadData and DumpMemory, so only one of them runs at a
        /// time; OnClosing waits on it.
        /// </summary>
        private Task connectTask;
        private Task downloadTask;

        public Visibility ProgressVisibility
        {
            get;
            private set;
        }

        public double ProgressPercent
        {
            get;
            private set;
        }

        /// <summary>
        /// Serial ports are added in the constructor; Bluetooth loggers are added later on the
        /// dispatcher thread when the scan finishes.
        /// </summary>
        public ObservableCollection<IConnectedDeviceModel> ConnectableDevices
        {
            get;
            private set;
        }

        /// <summary>
        /// Default view of ConnectableDevices sorted descending by DeviceType; since "ComPort"
        /// sorts after "Bluetooth", serial port entries are listed first.
        /// </summary>
        public CollectionView ConnectableDevicesView
        {
            get;
            private set;
        }

        /// <summary>
        /// Read once from the app settings in the constructor; OpenAndConnectToSerialPort writes
        /// the setting but does not update this property.
        /// </summary>
        public string SerialPortName
        {
            get;
            private set;
        } 
        public ICommand ConnectDeviceCommand
        {
            get;
            set;
        }

        public ICommand OpenFileCommand
        {
            get;
            set;
        }

        public ICommand RefreshCommand
        {
            get;
            set;
        }

        public ICommand SetTimeCommand
        {
            get;
            set;
        }

        public ICommand DumpCommand
        {
            get;
            set;
        }

        public ICommand DownloadDataCommand
        {
            get;
            set;
        }

        public ICommand LogIntervalChangedCommand
        {
            get;
            set;
        }

        public ICommand SensorModeChangedCommand
        {
            get;
            set;
        }
      

        /// <summary>
        /// Exposes the static label-to-seconds table for binding in the interval selector.
        /// </summary>
        public Dictionary<string, int> LogIntervals
        {
            get { return logIntervals; }
        }

        public Dictionary<string, SI162SensorMode> SensorModes
        {
            get { return sensorModes; }
        }

        /// <summary>
        /// The model the device pages show; it is a new object built by SetConnectedProduct, not
        /// the list entry the user selected.
        /// </summary>
        private IConnectedDeviceModel connectedModel;
        /// <summary>
        /// The one connector currently held open; disposed before being replaced and when the
        /// wizard closes.
        /// </summary>
        private Velsavel.Products.IProductConnector connectedProduct;
        /// <summary>
        /// Holds the most recent Bluetooth scan result so the loggers can be disposed on close.
        /// </summary>
        private List<ConnectableDevice> discoveredDevices;

        /// <summary>
        /// Also serves as the progress display: download and dump set it to a value such as "42%",
        /// and their continuations reset it to the localized label.
        /// </summary>
        public string DownloadButtonText
        {
            get { return downloadButtonText; }
            set
            {
                downloadButtonText = value;
                OnPropertyChanged("DownloadButtonText");
            }
        }
        public string DownloadDescriptionText
        {
            get { return downloadDescriptionText; }
            set
            {
                downloadDescriptionText = value;
                OnPropertyChanged("DownloadDescriptionText");
            }
        }

        /// <summary>
        /// Inverted view of isConnecting; ConnectModel sets it false before starting and its
        /// continuation sets it true again whether or not the connection succeeded.
        /// </summary>
        public bool CanConnect
        {
            get { return !isConnecting; }
            set 
            { 
                isConnecting = !value;
                OnPropertyChanged("CanConnect");
            }
        }

        /// <summary>
        /// Selecting an entry starts a connection attempt right away; the backing field is not
        /// assigned here but in SetConnectedProduct once the device answers, so the getter returns
        /// the connected model rather than the selection.
        /// </summary>
        public IConnectedDeviceModel ConnectedModel
        {
            get { return connectedModel; }
            set
            {
                ConnectModel(value);
                OnPropertyChanged("ConnectedModel");
            }
        }

        /// <summary>
        /// DeviceType is the string ConnectModel switches on: "ComPort" or "Bluetooth".
        /// </summary>
        public interface IConnectedDeviceModel
        {
            string DeviceType { get; }
            string Name { get; }
            Velsavel.Products.IProductConnector Connector { get; }
        }

        /// <summary>
        /// Serves both as a name-only list entry for a serial port and, after connecting, as the
        /// filled model holding the connector, readings, settings and stored profile.
        /// </summary>
        public class ConnectedAquaflexModel : IConnectedDeviceModel
        {
            /// <summary>
            /// Used for serial port list entries: Connector and Profile stay null until a
            /// connection is made.
            /// </summary>
            public ConnectedAquaflexModel(string name)
                : this(null, null, name)
            {
            }

            /// <summary>
            /// Used by SetConnectedProduct with an empty name; PopulateModel then fills the
            /// readings and profile.
            /// </summary>
            public ConnectedAquaflexModel(Velsavel.Products.IProductConnector con)
                : this(con, null, "")
            {

            }

            public ConnectedAquaflexModel(Velsavel.Products.IProductConnector con, SensorProfile pro, string name)
            {
                Name = name;
                // Every instance reports "ComPort", whichever connector it wraps.
                DeviceType = "ComPort";
                Connector = con;
                Profile = pro;
                IconSource = iconSource;
            }

            public Velsavel.Products.IProductConnector Connector
            {
                get;
                set;
            }

            public SensorProfile Profile
            {
                get;
                set;
            }

            public string DeviceType
            {
                get;
                private set;
            }

            public string Name
            {
                get;
                private set;
            }

            public BitmapImage IconSource
            {
                get;
                private set;
            }

            public DateTime DataStart
            {
                get;
                set;
            }

            public DateTime DataEnd
            {
                get;
                set;
            }

            /// <summary>
            /// Held in seconds: PopulateModel multiplies the device's minutes by 60 and
            /// LogIntervalChanged divides by 60 before writing back, so 15 device minutes show as
            /// 900, which matches the "15m" entry of logIntervals.
            /// </summary>
            public int LogInterval
            {
                get;
                set;
            }

            /// <summary>
            /// The device clock as last read with GetTime; refreshed after every clock, interval or
            /// mode change.
            /// </summary>
            public DateTime Time
            {
                get;
                set;
            }

            public string Serial
            {
                get;
                set;
            }

            public string Version
            {
                get;
                set;
            }

            public string BatteryReading
            {
                get;
                set;
            }

            public string MoistureReading
            {
                get;
                set;
            }

            public string TemperatureReading
            {
                get;
                set;
            }

            public SI162SensorMode SensorMode
            {
                get;
                set;
            }

            /// <summary>
            /// Loaded once from an embedded image and shared by every instance.
            /// </summary>
            private static BitmapImage iconSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconPort128.png");
        }

        /// <summary>
        /// Wraps a Bluetooth logger, which serves both as Connector and as Logger; its DeviceType
        /// "Bluetooth" routes it to OpenAndConnectToSI177.
        /// </summary>
        public class ConnectedSI177LoggerModel : IConnectedDeviceModel
        {
            /// <summary>
            /// logger must not be null, because its Name is read here.
            /// </summary>
            public ConnectedSI177LoggerModel(WindowsSI177ConnectableLogger logger)
            {
                DeviceType = "Bluetooth";
                Connector = logger;

                Logger = logger;

                Name = logger.Name;
                IconSource = iconSource;
            }

            public IProductConnector Connector
            {
                get;
                protected set;
            }

            public WindowsSI177ConnectableLogger Logger
            {
                get;
                private set;
            }

            public string DeviceType
            {
                get;
                private set;
            }

            public string Name
            {
                get;
                private set;
            }

            public BitmapImage IconSource
            {
                get;
                private set;
            }

            private static BitmapImage iconSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconBLE128.png");
        }

        /// <summary>
        /// Maps the interval labels to seconds, for example "1h" to 3600, "1d" to 86400 and "28d"
        /// to 2419200, in the same unit as ConnectedAquaflexModel.LogInterval.
        /// </summary>
        public static Dictionary<string, int> logIntervals = new Dictionary<string, int>()
        {
            {"5m",		(int)TimeSpan.FromMinutes(5).TotalSeconds},
            {"10m",		(int)TimeSpan.FromMinutes(10).TotalSeconds},
            {"15m",		(int)TimeSpan.FromMinutes(15).TotalSeconds},
            {"20m",		(int)TimeSpan.FromMinutes(20).TotalSeconds},
            {"30m",		(int)TimeSpan.FromMinutes(30).TotalSeconds},
            {"1h",		(int)TimeSpan.FromHours(1).TotalSeconds},
            {"2h",		(int)TimeSpan.FromHours(2).TotalSeconds},
            {"6h",		(int)TimeSpan.FromHours(6).TotalSeconds},
            {"12h",		(int)TimeSpan.FromHours(12).TotalSeconds},
            {"1d",		(int)TimeSpan.FromDays(1).TotalSeconds},
            {"2d",		(int)TimeSpan.FromDays(2).TotalSeconds},
            {"7d",		(int)TimeSpan.FromDays(7).TotalSeconds},
            {"14d",		(int)TimeSpan.FromDays(14).TotalSeconds},
            {"28d",		(int)TimeSpan.FromDays(28).TotalSeconds}
        };

        /// <summary>
        /// Maps the mode labels to the SI162 modes offered in the mode selector.
        /// </summary>
        public static Dictionary<string, SI162SensorMode> sensorModes = new Dictionary<string, SI162SensorMode>()
        {
            {"Logging",  SI162SensorMode.Logging},
            {"Reading only", SI162SensorMode.ReadingOnly}
        };

        public ConnectSensorWizardModel()
        {
            startView = new ConnectSensorWizardStart();
            si95View = new ConnectSensorSI95();
            si162View = new ConnectSensorSI162();
            si177View = new ConnectLoggerSI177();
            completeView = new ConnectSensorWizardComplete();
            Width = 500;
            Height = 550;
            // Starts from the last port saved by a previous connection attempt.
            SerialPortName = App.Current.WindowsAppSettings.SerialPort;
            DownloadButtonText = L10n.Localize("Label_Download");
            DownloadDescriptionText = L10n.Localize("Connect_DownloadStart");
            Name = L10n.Localize("Settings_ConnectSensorWizardTitle");
            // A connection is started by choosing a device, not with Next, so both buttons start
            // hidden.
            NextVisibilty = Visibility.Hidden;
            BackVisibilty = Visibility.Hidden;
            ConnectableDevices = new ObservableCollection<IConnectedDeviceModel>();
            // GetDefaultView returns the view shared by bindings to this collection, so the sort
            // also applies to lists bound straight to ConnectableDevices.
            ConnectableDevicesView = (CollectionView)CollectionViewSource.GetDefaultView(ConnectableDevices);
            ConnectableDevicesView.SortDescriptions.Add(new SortDescription ("DeviceType", ListSortDirection.Descending));
            discoveredDevices = new List<ConnectableDevice>();

            // Pages are registered in this order: start, SI.95, SI.162, complete.
            AddPage(startView);
            AddPage(si95View);
            AddPage(si162View);
            AddPage(completeView);

            // Retries with whatever ConnectedModel currently holds; ConnectModel does nothing when
            // it is null.
            ConnectDeviceCommand = new RelayCommand((item) =>
            {
                ConnectModel(ConnectedModel);
            });

            RefreshCommand = new RelayCommand((item) =>
            {
                UpdateModel(ConnectedModel);
            });
            SetTimeCommand = new RelayCommand((item) =>
            {
                SetTime(ConnectedModel);
            });

            DownloadDataCommand = new RelayCommand((item) =>
            {
                DownloadData(ConnectedModel);
            });

            LogIntervalChangedCommand = new RelayCommand((item) =>
            {
                LogIntervalChanged(ConnectedModel);
            });

            SensorModeChangedCommand = new RelayCommand((item) =>
            {
                SensorModeChanged(ConnectedModel);
            });

            OpenFileCommand = new RelayCommand((item) =>
            {
            });

            DumpCommand = new RelayCommand((item) =>
            {
                DumpMemory(ConnectedModel);
            });

            // Every port name from SerialPort.GetPortNames becomes a name-only entry; no port is
            // opened or probed until the user selects it.
            foreach (var q in SerialPort.GetPortNames().Select((q) => { return new ConnectedAquaflexModel(q); }))
                ConnectableDevices.Add(q);

            if (IsBluetoothAvailable)
            {
                // The continuation runs on a thread pool thread; a faulted scan is only logged and
                // leaves the list as it was.
                WindowsSI177ConnectableLogger.StartScanAsync().ContinueWith((st) =>
                    {
                        if (st.IsFaulted)
                        {
                            Debug.WriteException(st, "WindowsSI177ConnectableLogger.StartScanAsync");
                            return;
                        }

                        // Replaces the previous scan result so OnClosing disposes exactly the
                        // loggers from the latest scan.
                        discoveredDevices.Clear();
                        discoveredDevices.AddRange(st.Result);
                        // The bound collection is changed on the dispatcher thread; a logger whose
                        // Name equals an existing entry, including a serial port of the same name,
                        // is skipped, so each name is listed once.
                        App.Current.Dispatcher.Invoke(() =>
                            {
                                foreach (var d in discoveredDevices)
                                {
                                    var item = ConnectableDevices.FirstOrDefault((q) => { return q.Name == d.Name; });

                                    if (item == null)
                                        ConnectableDevices.Add(
                                            new ConnectedSI177LoggerModel(d as WindowsSI177ConnectableLogger));
                                }
                            });
                    });
                    
            }

        }

        protected override void OnClosing()
        {
            // The download is cancelled and awaited before the connector is disposed below, so the
            // connector is not torn down in the middle of a transfer.
            if (downloadTask != null && !downloadTask.IsCompleted)
            {
                cancelDownload = true;
                // Blocks the closing thread until the download task ends; it stops early only when
                // the connector reacts to the Cancel flag at its next progress event.
                downloadTask.Wait();
            }

            if (connectedProduct != null)
            {
                connectedProduct.Dispose();
            }

            try
            {
                // ToArray takes a snapshot, and errors from disposing loggers are swallowed so the
                // base close still runs.
                foreach (var p in discoveredDevices.ToArray())
                    if (p is IDisposable)
                        (p as IDisposable).Dispose();
            }
            catch { }

            base.OnClosing();
        }


        protected override void OnBack(UserControl view)
        {
            base.OnBack(view);
        }

        protected override void OnNext(UserControl view)
        {
            // Next does nothing on the start page; leaving it happens only through ShowPage after
            // a successful connection.
            if (CurrentView == startView)
            {
                return;
            }

            base.OnNext(view);
        }

        protected override void OnCancel(UserControl view)
        {
            base.OnCancel(view);
        }

        /// <summary>
        /// Every page handled here hides Back and Next; the start page also sets the Next caption
        /// to the localized "Connect" label.
        /// </summary>
        protected override void OnPageChanged(UserControl view)
        {
            base.OnPageChanged(view);
            if (view == startView)
            {
                this.BackVisibilty = System.Windows.Visibility.Hidden;
                this.NextVisibilty = Visibility.Hidden;
                this.NextButtonText = L10n.Localize("Label_Connect");
            }
            if (view == completeView)
            {
                this.BackVisibilty = System.Windows.Visibility.Hidden;
                this.NextVisibilty = Visibility.Hidden;
            }
            if (view == si95View)
            {
                this.BackVisibilty = System.Windows.Visibility.Hidden;
                this.NextVisibilty = Visibility.Hidden;
            }

            if (view == si162View)
            {
                this.BackVisibilty = System.Windows.Visibility.Hidden;
                this.NextVisibilty = Visibility.Hidden;
            }
            if (view == si177View)
            {
                this.BackVisibilty = System.Windows.Visibility.Hidden;
                this.NextVisibilty = Visibility.Hidden;
            }
        }
    

        Task OpenAndConnectToSerialPort(ConnectedAquaflexModel conModel)
        {
            // The port name is saved before the attempt, so it is remembered even when the
            // connection fails.
            App.Current.WindowsAppSettings.SerialPort = conModel.Name;
            return Task.Run(() =>
                {                    
                    // Opens the port at 9600 baud, 8 data bits, no parity and one stop bit.
                    var serialPort = new SerialPort(conModel.Name, 9600, Parity.None, 8, StopBits.One);
                    // Controls stay disabled for the whole attempt; the finally block turns them
                    // back on on every path.
                    ControlsEnabled = false;
                    try
                    {
                        serialPort.Open();
                        IProductConnector connector;
                        // On success the connector is stored on the selected list entry,
                        // connected, and then handed to SetConnectedProduct, which reads the
                        // device and shows its page; the port is left open and is not disposed
                        // here.
                        if (serialPort.TryConnectToVelsavelProduct(out connector))
                        {
                            conModel.Connector = connector;
                            connector.ConnectProduct();
                            SetConnectedProduct(connector);
                        }
                        else
                        {
                            throw new Exception("Sensor not detected");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures when opening the port, detecting no sensor, or reading the
                        // device in SetConnectedProduct all close and dispose the port and are
                        // reported in a message box; the task then completes normally, so
                        // ConnectModel's continuation still re-enables Connect.
                        if (serialPort != null)
                        {
                            serialPort.Close();
                            serialPort.Dispose();
                        }
                        Debug.Error("Connect: connect sensor failed with {0}", ex.Message);
                        System.Windows.MessageBox.Show(
                            String.Format("Could not connect to the sensor for the following reason: {0}",
                                ex.Message), "Connect failed");
                        return;
                    }
                    finally
                    {
                        ControlsEnabled = true;
                    }
                });
        }

        Task OpenAndConnectToSI177(ConnectedSI177LoggerModel conModel)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Blocks the worker until the Bluetooth connect finishes; a logger still
                    // Disconnected afterwards is reported as possibly unpaired.
                    conModel.Logger.ConnectAsync().Wait();
                    if (conModel.Logger.State == ConnectableDeviceState.Disconnected)
                        throw new Exception("Please check device is paired");

                    SetConnectedProduct(conModel.Logger);
                }
                catch (Exception ex)
                {
                    Debug.Error("Connect: connect device failed with {0}", ex.Message);
                    System.Windows.MessageBox.Show(
                        String.Format("Could not connect to the device for the following reason: {0}",
                            ex.Message), "Connect failed");
                    return;
                }
                finally
                {
                    // Runs on every path, including a failed connection.
                    ControlsEnabled = true;
                }
            });
        }

        /// <summary>
        /// The previous connector is disposed first. connectedProduct is assigned before
        /// PopulateModel runs, so if reading the device throws, the new connector is kept (and
        /// disposed later) while connectedModel keeps its old value; the exception reaches the
        /// caller's catch and is shown to the user.
        /// </summary>
        void SetConnectedProduct(IProductConnector product)
        {
            if (connectedProduct != null)
                connectedProduct.Dispose();

            if (product is SI95ProductConnector)
            {
                connectedProduct = product;
                connectedModel = PopulateModel(product as SI95ProductConnector, new ConnectedAquaflexModel(product));
                ShowPage(si95View);
            }
            else if (product is SI162ProductConnector)
            {
                connectedProduct = product;
                connectedModel = PopulateModel(product as SI162ProductConnector, new ConnectedAquaflexModel(product));
                ShowPage(si162View);
            }
            else if (product is SI177ConnectableLogger)
            {
                connectedProduct = product;
                connectedModel = new ConnectedSI177LoggerModel(product as WindowsSI177ConnectableLogger);
                ShowPage(si177View);
            }
            else
            {
                // Unknown connector types are reported to the caller's catch as a connection
                // failure.
                throw new Exception("Unhandled product connector found");
            }
        }

        /// <summary>
        /// Entries are routed by their DeviceType string; a null model or any other type value is
        /// ignored. The cast must match the type, since the open methods read properties of the
        /// model they are given.
        /// </summary>
        void ConnectModel(IConnectedDeviceModel connModel)
        {
            if (connModel != null)
            {
                if (connModel.DeviceType == "ComPort")
                {
                    CanConnect = false;

                    connectTask = OpenAndConnectToSerialPort(connModel as ConnectedAquaflexModel)
                        .ContinueWith<bool>((ct) =>
                        {
                            // Runs whether the connect task succeeded or not, so Connect is always
                            // enabled again afterwards; the bool is only the value of the
                            // assignment.
                            return CanConnect = true;
                        });
                }
                else if (connModel.DeviceType == "Bluetooth")
                {
                    CanConnect = false;
                    connectTask = OpenAndConnectToSI177(connModel as ConnectedSI177LoggerModel)
                        .ContinueWith<bool>((ct) =>
                        {
                            return CanConnect = true;
                        });
                }
            }
        }

        /// <summary>
        /// Dispatches on the runtime connector type; any other connector, such as a Bluetooth
        /// logger, gives null without touching the device.
        /// </summary>
        ConnectedAquaflexModel PopulateModel(IProductConnector connector, IConnectedDeviceModel model)
        {
            if (connector is SI95ProductConnector)
            {
                return PopulateModel((connector as SI95ProductConnector), model as ConnectedAquaflexModel);
            }
            else if (connector is SI162ProductConnector)
            {
                return PopulateModel((connector as SI162ProductConnector), model as ConnectedAquaflexModel);
            }
            return null;
        }

        /// <summary>
        /// The sensor must be woken before any read. Every device value is read into locals first,
        /// so if a read or the current reading fails the exception is rethrown before the model is
        /// touched. The stored profile is matched by serial as Uid and is null for a sensor that
        /// has never been stored.
        /// </summary>
        ConnectedAquaflexModel PopulateModel(SI95ProductConnector connector, ConnectedAquaflexModel model)
        {
            try
            {
                if (!connector.WakeSensor())
                {
                    throw new Exception("Failed to wake sensor");
                }

                var cb = connector.GetConfigBlock();

                var batteryReading = cb.BatteryVoltage;
                var boardVersion = connector.BoardVersion.ToString();
                var serial = connector.ProductSerial;
                var interval = connector.LoggingInterval;

                var d = connector.GetTime();
                AquaflexData r = null;
                if (!connector.TakeCurrentReading(ref r))
                {
                    throw new Exception("Failed current reading");
                }

                // The SI.95 path always reports Logging mode.
                model.SensorMode = SI162SensorMode.Logging;
                model.Time = d;
                // The device reports minutes; for example 30 becomes 1800 seconds.
                model.LogInterval = interval * 60;
                // Two decimals with a "V" suffix, for example 3.456 becomes "3.46V".
                model.BatteryReading = String.Format("{0}V", batteryReading.ToString("F2"));
                model.Version = boardVersion;
                model.Serial = serial;
                model.MoistureReading = r.MoistureToString(false);
                model.TemperatureReading = r.TemperatureToString(false);

                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    model.Profile = db.Select<SensorProfile>((q) => q.Uid == serial).FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return model;
        }

        /// <summary>
        /// Same sequence as the SI.95 overload, except that the mode, battery voltage and version
        /// come straight from the connector instead of a config block.
        /// </summary>
        ConnectedAquaflexModel PopulateModel(SI162ProductConnector connector, ConnectedAquaflexModel model)
        {
            try
            {
                if (!connector.WakeSensor())
                {
                    throw new Exception("Failed to wake sensor");
                }

                var sensorMode = connector.SensorMode;
                var batteryReading = connector.BatteryVolts;
                var version = connector.Version;
                var serial = connector.ProductSerial;
                var interval = connector.LoggingInterval;
                var time = connector.GetTime();

                AquaflexData r = null;
                if (!connector.TakeCurrentReading(ref r))
                {
                    throw new Exception("Failed current reading");
                }

                model.SensorMode = sensorMode;
                model.Time = time;
                model.LogInterval = interval * 60;
                model.BatteryReading = String.Format("{0}V", batteryReading.ToString("F2"));
                model.Version = version;
                model.Serial = serial;
                model.MoistureReading = r.MoistureToString(false);
                model.TemperatureReading = r.TemperatureToString(false);

                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    model.Profile = db.Select<SensorProfile>((q) => q.Uid == serial).FirstOrDefault();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return model;
        }

        /// <summary>
        /// Dispatches on the connector type; any other connector returns null.
        /// </summary>
        SensorDataCollection DownloadDataFromConnector(IProductConnector connector, DateTime? from, DateTime? to = null)
        {
            if (connector is SI95ProductConnector)
            {
                return DownloadDataFromSI95(connector as SI95ProductConnector, from, to);
            }
            else if (connector is SI162ProductConnector)
            {
                return DownloadDataFromSI162(connector as SI162ProductConnector, from, to);
            }

            return null;
        }

        /// <summary>
        /// The progress handler is attached only for this call and removed in finally, so repeated
        /// downloads never leave it attached twice. cancelDownload is reset here, at the start of
        /// the transfer.
        /// </summary>
        SensorDataCollection DownloadDataFromSI95(SI95ProductConnector connector, DateTime? from = null, DateTime? to = null)
        {
            connector.OnDownloadProgressChanged += DownloadDataConnectorDownloadProgressChanged;
            try
            {
                cancelDownload = false;
                return connector.DownloadData(from, to);
            }
            finally
            {
               connector.OnDownloadProgressChanged -= DownloadDataConnectorDownloadProgressChanged;
            }
        }

        /// <summary>
        /// Same pattern as the SI.95 download: attach the handler, reset the cancel flag, download,
        /// then detach.
        /// </summary>
        SensorDataCollection DownloadDataFromSI162(SI162ProductConnector connector, DateTime? from = null, DateTime? to = null)
        {
            connector.OnDownloadProgressChanged += DownloadDataConnectorDownloadProgressChanged;
            try
            {
                cancelDownload = false;
                return connector.DownloadData(from, to);
            }
            finally
            {
                connector.OnDownloadProgressChanged -= DownloadDataConnectorDownloadProgressChanged;
            }
        }


        /// <summary>
        /// data starts empty and is replaced by the collection delivered with the DownloadComplete
        /// event; that event is also forwarded to the shared progress handler as a block, so the
        /// final data is stored. The call blocks on DownloadDataAsync, and both handlers are
        /// detached in finally.
        /// </summary>
        SensorDataCollection DownloadDataFromSI177(WindowsSI177ConnectableLogger logger, DateTime? from = null, DateTime? to = null)
        {
            SensorDataCollection data = new SensorDataCollection();

            logger.DownloadProgressChanged += Logger_DownloadProgressChanged;
            EventHandler<DownloadProgressChangedEventArgs> downloadComplete = (s, e) =>
            {
                data = e.Data;

                DownloadBlockProgressEventArgs blockProgress = new DownloadBlockProgressEventArgs()
                {
                    PercentComplete = e.Percent,
                    Cancel = e.Cancel,
                    BlockSensorDataCollection = e.Data
                };
                DownloadDataConnectorDownloadProgressChanged(logger, blockProgress);
            };
            logger.DownloadComplete += downloadComplete;

            try
            {
                // With no start given, the download resumes from the station's LatestDataTimeUtc,
                // which the progress handler advances; a logger with no station record passes
                // null.
                if (from == null)
                {
                    using (var db = VelsavelApp.Current.OpenDbConnection())
                    {
                        var s = db.Select<StationProfile>((q) => q.UID == logger.Serial).FirstOrDefault();
                        from = s == null ? null : s.LatestDataTimeUtc;
                    }
                }

                cancelDownload = false;
                logger.DownloadDataAsync(from).Wait();
            }
            finally
            {
                logger.DownloadProgressChanged -= Logger_DownloadProgressChanged;
                logger.DownloadComplete -= downloadComplete;
            }
            return data;
        }

        /// <summary>
        /// Adapts the logger's progress event to the block form used by the serial connectors, then
        /// copies Cancel back so the logger sees the cancel flag.
        /// </summary>
        void Logger_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var blockProgress = new DownloadBlockProgressEventArgs()
            {
                PercentComplete = e.Percent,
                Cancel = e.Cancel,
                BlockSensorDataCollection = e.Data
            };

            DownloadDataConnectorDownloadProgressChanged(sender, blockProgress);
            e.Cancel = blockProgress.Cancel;
        }


        /// <summary>
        /// Shared sink for every connector's progress events, running on whichever thread raises
        /// them. The button shows the percentage, for example 42 as "42%", and Cancel is
        /// overwritten from cancelDownload on every event. For block events, each key with data is
        /// stored under its sensor profile, which is created when missing.
        /// </summary>
        void DownloadDataConnectorDownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            DownloadButtonText = String.Format("{0}%", e.PercentComplete);
            e.Cancel = cancelDownload;

            if (e is DownloadBlockProgressEventArgs)
            {
                var data = (e as DownloadBlockProgressEventArgs).BlockSensorDataCollection;
                // Progress events without block data only update the percentage and the cancel
                // flag.
                if (data == null)
                    return;
                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    foreach (var dp in data.Keys)
                    {
                        var deviceData = data[dp];
                        // Empty lists are skipped, which also guarantees a last entry for the
                        // station timestamp check below.
                        if (deviceData.Count == 0)
                            continue;

                        var profile = db.Select<SensorProfile>((q) => q.Uid == dp.Uid).FirstOrDefault();
                        // A missing profile is created and saved with a name built from the sender
                        // type and the Uid, for example Uid "1234" from an SI.95 gives "Aquaflex
                        // SI.95 1234"; only the logger path also stores DataTypeTag.
                        if (profile == null)
                        {
                            if (sender is SI95ProductConnector)
                            {
                                profile = new SensorProfile()
                                {
                                    Uid = dp.Uid,
                                    Created = DateTime.Now,
                                    Name = String.Format("Aquaflex SI.95 {0}", dp.Uid),
                                    DataType = dp.DataType,
                                };
                                db.Save(profile);
                            }
                            else if (sender is SI162ProductConnector)
                            {
                                profile = new SensorProfile()
                                {
                                    Uid = dp.Uid,
                                    Created = DateTime.Now,
                                    Name = String.Format("Aquaflex SI.162 {0}", dp.Uid),
                                    DataType = dp.DataType,
                                };
                                db.Save(profile);
                            }
                            else if (sender is SI177ConnectableLogger)
                            {
                                profile = new SensorProfile()
                                {
                                    Uid = dp.Uid,
                                    Created = DateTime.Now,
                                    Name = String.Format("Aquaflex {0}", dp.Uid),
                                    DataType = dp.DataType,
                                    DataTypeTag = dp.DataTypeTag
                                };
                                db.Save(profile);
                                

                            }
                        }

                        if (sender is SI177ConnectableLogger )
                        {
                            var logger = sender as SI177ConnectableLogger;

                            // we'll make sure we have a station for this logger
                            var station = db.Select<StationProfile>((q) => q.UID == logger.Serial).FirstOrDefault();
                            // A station missing for this logger's serial is created with product
                            // code "SI.177"; it is written by the Save below.
                            if (station == null)
                            {
                                station = new StationProfile()
                                {
                                    ProductCode = "SI.177",
                                    UID = logger.Serial,
                                    Name = logger.Name,
                                };
                                
                            }

                            // The contact time is updated for every stored block, not only when
                            // newer data arrives.
                            station.LastContactTimeUtc = DateTime.UtcNow;

                            // make sure we have the latest timestamp
                            var dbdata = data[dp].LastOrDefault();
                            // LatestDataTimeUtc moves only forward, to the timestamp of the last
                            // entry in this block, or is set from it when still empty;
                            // DownloadDataFromSI177 uses it as the resume point.
                            if (!station.LatestDataTimeUtc.HasValue || (dbdata != null && dbdata.DataDateTimeUtc > station.LatestDataTimeUtc))
                            {
                                station.LatestDataTimeUtc = dbdata.DataDateTimeUtc;
                            }
                            db.Save(station);

                        }

                        // A profile is still null only when the sender is none of the three known
                        // types, and then the remaining keys of this block are not processed.
                        if (profile == null)
                            return;

                        // DownloadData later reads Profile.LatestDataTimeStamp as the start point
                        // for the next serial download.
                        db.InsertSensorData(profile, data[dp]);
                        db.Save(profile);
                    }


                }
            }
        }

        /// <summary>
        /// Asks for confirmation first; on Yes the device work runs on a worker task. Serial
        /// sensors get the interval in minutes, for example 900 seconds as 15, followed by a clock
        /// set, a logging reset and a read-back of the clock. The Bluetooth branch only sets the
        /// logger clock to UtcNow.
        /// </summary>
        void LogIntervalChanged(IConnectedDeviceModel connectedModel)
        {
            if (ApplicationView.ShowMessageBoxYesNo(L10n.Localize("Connect_AlertInterval"), L10n.Localize("Connect_AlertIntervalMessage")) == MessageBoxResult.Yes)
            {
                Task.Run(() =>
                    {

                        if (connectedModel.Connector is SI95ProductConnector)
                        {
                            (connectedModel.Connector as SI95ProductConnector).LoggingInterval = (connectedModel as ConnectedAquaflexModel).LogInterval / 60;
                            (connectedModel.Connector as SI95ProductConnector).SetTime();
                            (connectedModel.Connector as SI95ProductConnector).ResetLogging();
                            (connectedModel as ConnectedAquaflexModel).Time = (connectedModel.Connector as SI95ProductConnector).GetTime();
                        }
                        if (connectedModel.Connector is SI162ProductConnector)
                        {
                            (connectedModel.Connector as SI162ProductConnector).LoggingInterval = (connectedModel as ConnectedAquaflexModel).LogInterval / 60;
                            (connectedModel.Connector as SI162ProductConnector).SetTime();
                            (connectedModel.Connector as SI162ProductConnector).ResetLogging();
                            (connectedModel as ConnectedAquaflexModel).Time = (connectedModel.Connector as SI162ProductConnector).GetTime();
                        }
                        if (connectedModel.Connector is SI177ConnectableLogger)
                        {
                            (connectedModel as ConnectedSI177LoggerModel).Logger.SetTimeAsync(DateTime.UtcNow).Wait();
                        }
                    }).ContinueWith((t) =>
                    {
                        // A failure is only logged with the inner exception's message; the
                        // ConnectedModel change is raised either way so the page rereads the
                        // values.
                        if (t.IsFaulted)
                        {
                            Debug.Error("Connect: change interval failed with {0}", t.Exception.InnerException.Message);
                        }
                        OnPropertyChanged("ConnectedModel");
                    });
            }
        }

        /// <summary>
        /// Same pattern as the interval change: confirm, then on a worker set the clock; serial
        /// sensors also reset logging and read the clock back, and the Bluetooth logger gets the
        /// current UTC time.
        /// </summary>
        void SetTime(IConnectedDeviceModel connectedModel)
        {
            if (ApplicationView.ShowMessageBoxYesNo(L10n.Localize("Connect_AlertSetTime"), L10n.Localize("Connect_AlertSetTimeMessage")) == MessageBoxResult.Yes)
            {
                Task.Run(() =>
                    {
                        if (connectedModel.Connector is SI95ProductConnector)
                        {
                            (connectedModel.Connector as SI95ProductConnector).SetTime();
                            (connectedModel.Connector as SI95ProductConnector).ResetLogging();
                            (connectedModel as ConnectedAquaflexModel).Time = (connectedModel.Connector as SI95ProductConnector).GetTime();
                        }

                        if (connectedModel.Connector is SI162ProductConnector)
                        {
                            (connectedModel.Connector as SI162ProductConnector).SetTime();
                            (connectedModel.Connector as SI162ProductConnector).ResetLogging();
                            (connectedModel as ConnectedAquaflexModel).Time = (connectedModel.Connector as SI162ProductConnector).GetTime();
                        }
                        if (connectedModel.Connector is SI177ConnectableLogger)
                        {
                            (connectedModel as ConnectedSI177LoggerModel).Logger.SetTimeAsync(DateTime.UtcNow).Wait();
                        }
                    }).ContinueWith((t) =>
                    {
                        if (t.IsFaulted)
                        {
                            Debug.Error("Connect: set time failed with {0}", t.Exception.InnerException.Message);
                        }
                        OnPropertyChanged("ConnectedModel");
                    });
            }
        }

        /// <summary>
        /// Rereads the device on a worker task and updates the same model object in place for SI.95
        /// and SI.162; a Bluetooth model gets a null result and no device access. A null
        /// ConnectedModel faults the task, which is only logged. Changes are raised for each shown
        /// field path and for ConnectedModel itself.
        /// </summary>
        void UpdateModel(IConnectedDeviceModel connectedModel)
        {
            Task<ConnectedAquaflexModel> t = Task.Run(() =>
                {
                    return PopulateModel(connectedModel.Connector, connectedModel);
                });
            t.ContinueWith((ct) =>
                {
                    if (ct.IsFaulted)
                    {
                        Debug.Error("Connect: load details failed with {0}", ct.Exception.InnerException.Message);
                    }
                    OnPropertiesChanged("ConnectedModel.Time", "ConnectedModel.LogInterval", "ConnectedModel.BatteryReading", "ConnectedModel.Version", "ConnectedModel.Serial", "ConnectedModel.MoistureReading", "ConnectedModel.TemperatureReading", "ConnectedModel");
                });
        }

        /// <summary>
        /// Also acts as the stop button: a press while a download or dump is still running only
        /// sets cancelDownload, which the connector sees at its next progress event.
        /// </summary>
        void DownloadData(IConnectedDeviceModel connectedModel)
        {
            if (downloadTask != null && !(downloadTask.IsCompleted))
            {
                cancelDownload = true;
                return;
            }
            Task<SensorDataCollection> t = Task.Run(() =>
                {
                    DownloadDescriptionText = L10n.Localize("Connect_DownloadStarting");

                    if (connectedModel is ConnectedAquaflexModel)
                    {
                        var cm = connectedModel as ConnectedAquaflexModel;
                        var connector = connectedModel.Connector;
                        // Serial sensors resume from the stored profile's latest timestamp;
                        // without a profile the start is null.
                        var from = cm.Profile == null ? null : cm.Profile.LatestDataTimeStamp;
                        return DownloadDataFromConnector(connector, from);
                    }

                    if (connectedModel is ConnectedSI177LoggerModel)
                    {
                        var logger = (connectedModel as ConnectedSI177LoggerModel).Logger;
                        // The logger gets no start here, so DownloadDataFromSI177 looks up its
                        // station record for the resume point.
                        DateTime? from = null;
                        DateTime? to = null;

                        return DownloadDataFromSI177(logger, from, to);
                    }

                    throw new Exception("Unknown device type");
                });

            // downloadTask holds the download itself, not the continuation below, so OnClosing
            // waits only for the transfer.
            downloadTask = t;

            // Whatever the outcome, the button label is restored. On success the main window
            // refreshes its settings and chart for the downloaded sensors, and the user is asked
            // whether to close the wizard.
            t.ContinueWith((ct) =>
                {
                    DownloadButtonText = L10n.Localize("Label_Download");
                    if (ct.IsFaulted)
                    {
                        Debug.Error("Connect: download failed with {0}", ct.Exception.InnerException);
                        DownloadDescriptionText = L10n.Localize("Connect_DownloadFailed");
                    }
                    else
                    {
                        DownloadDescriptionText = L10n.Localize("Connect_DownloadStart");
                        var model = App.Current.Model;
                        if (model != null)
                        {
                            model.RefreshSettings();
                            model.RefreshChart(ct.Result.Keys);
                        }

                        if (System.Windows.MessageBox.Show(L10n.Localize("Connect_AlertDownloadCompleteMessage"), L10n.Localize("Connect_AlertDownloadComplete"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            Close();
                        }
                    }
                });
        }

        /// <summary>
        /// Only SI162 sensors are handled: after confirmation the mode is written, the clock is
        /// set, and both time and mode are read back so the page shows what the device now reports.
        /// </summary>
        void SensorModeChanged(IConnectedDeviceModel connectedModel)
        {
            if (ApplicationView.ShowMessageBoxYesNo(L10n.Localize("Connect_AlertChangeMode"), L10n.Localize("Connect_AlertChangeModeMessage")) == MessageBoxResult.Yes)
            {
                Task.Run(() =>
                    {
                        if (connectedModel.Connector is SI162ProductConnector)
                        {
                            (connectedModel.Connector as SI162ProductConnector).SensorMode = (connectedModel as ConnectedAquaflexModel).SensorMode;
                            (connectedModel.Connector as SI162ProductConnector).SetTime();
                            (connectedModel as ConnectedAquaflexModel).Time = (connectedModel.Connector as SI162ProductConnector).GetTime();
                            (connectedModel as ConnectedAquaflexModel).SensorMode = (connectedModel.Connector as SI162ProductConnector).SensorMode;
                        }
                    }).ContinueWith((t) =>
                    {
                        if (t.IsFaulted)
                        {
                            Debug.Error("Connect: change mode failed with {0}", t.Exception.InnerException.Message);
                        }
                        OnPropertyChanged("ConnectedModel");
                    });
            }
        }

        /// <summary>
        /// Does nothing while a download or dump is still running. The model must be a
        /// ConnectedAquaflexModel, because its Serial names the default file, for example serial
        /// "A1" gives "A1_EEPROM.json".
        /// </summary>
        void DumpMemory(IConnectedDeviceModel connectedModel)
        {
            if (downloadTask != null && !(downloadTask.IsCompleted))
            {
                return;
            }

            var sfd = new SaveFileDialog();
            sfd.Filter = "Binary files (*.json)|*.json";
            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            sfd.FileName = String.Format("{0}_EEPROM.json", (connectedModel as ConnectedAquaflexModel).Serial);
            if (sfd.ShowDialog() == true)
            {
                // Here downloadTask holds the continuation as well, so it completes only after the
                // button label has been reset.
                downloadTask = Task.Run(() =>
                    {
                        // The file is created, replacing any existing one, only for SI.95
                        // connectors; other connectors produce no file. Memory arrives as string
                        // pairs and is written as JSON with ServiceStack.
                        if (connectedModel.Connector is SI95ProductConnector)
                        {
                            var connector = connectedModel.Connector as SI95ProductConnector;
                            using (var fs = File.Open(sfd.FileName, FileMode.Create))
                            {
                                Thread.Sleep(500);
                                var memory = connector.DownloadMemory((percent) =>
                                    {
                                        // The percentage is truncated for display, for example
                                        // 37.8 shows as "37%".
                                        DownloadButtonText = String.Format("{0}%", (int)percent);
                                    });

                                JsonSerializer.SerializeToStream<Dictionary<string, string>>(memory, fs);
                            }
                        }
                    }).ContinueWith((t) =>
                        {
                            DownloadButtonText = L10n.Localize("Label_Download");
                            if (t.IsFaulted)
                            {
                                Debug.Error("Connect: dump memory failed with {0}", t.Exception.InnerException.Message);
                            }
                            OnPropertyChanged("ConnectedModel");
                        });
            }
        }
    }
}
