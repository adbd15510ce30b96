/*
 * Drives a single-page wizard that creates or edits a Modbus 2300A8II sync setting and can test
 * the serial link to the module first. The constructors build default preferences and the lists
 * the view binds to: serial ports, addresses 1 to 100 and sensor types. Passing an existing
 * SyncSetting replaces those defaults with its stored preferences. The Test command runs a
 * background read on the chosen port and reports the result in TestDescriptionText. The Next
 * button validates the preferences, saves them to the database and closes the window. Closing
 * waits for any running test, so the port is released first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Velsavel;
using Velsavel.Data;
using Velsavel.Data.Types;

using Velsavel.Products;
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using Velsavel.Protocols.Modbus;

using Xamarin.Velsavel;
using Velsavel.Products.AquaflexApp.Windows.Sync;
using ModbusPreferences = Velsavel.Products.AquaflexApp.Windows.Sync.Modbus2300A8IISyncDevice.ModbusPreferences;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class SettingAddSync2300A8IIModel : WizardWindowViewModel
    {
        UserControl startView;
        public string[] SerialPortNames { get; private set; }
        public Visibility ProgressVisibility { get; private set; }
        public double ProgressPercent { get; private set; }

        /// <summary>
        /// Filled in the constructor with 100 entries holding the values 1 to 100, so address 0 is
        /// never offered.
        /// </summary>
        public int[] ModbusAddress { get; private set; }
        public ModbusPreferences.ModbusPreferencesSensorType[] SensorTypes { get; private set; }
        public ModbusPreferences.ModbusPreferencesRegister[] Registers { get; private set; }

        public string SerialPortName { get; private set; }
        public int Address { get; private set; }
        public ICommand TestPortCommand { get; set; }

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
        bool cancelConnect;
        /// <summary>
        /// Holds the latest test run, so TestPort can refuse to start a second one and OnClosing
        /// can wait for it.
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

        public ModbusPreferences Preferences { get; set; }
        /// <summary>
        /// Stays null for a new entry; when set, OnSave updates this record instead of inserting a
        /// new one.
        /// </summary>
        SyncSetting _setting;

        public SettingAddSync2300A8IIModel()
            : base()
        {
            startView = new SettingAddSync2300A8II();
            Width = 500;
            Height = 550;

            Name = L10n.Localize("Settings_ConnectSensorWizardTitle");
            TestButtonText = L10n.Localize("Label_Test");
            TestDescriptionText = "";

            TestPortCommand = new RelayCommand((item) =>
            {
                TestPort();
            });

            AddPage(startView);
            NextVisibilty = Visibility.Visible;
            NextButtonText = L10n.Localize("Label_Save");

            _setting = null;
            // Defaults are built before the overload constructor runs its body, so an edited
            // setting without stored preferences keeps these defaults.
            Preferences = CreatePreferences();

            SerialPortNames = System.IO.Ports.SerialPort.GetPortNames();

            ModbusAddress = new int[100];
            for (var i = 0; i < ModbusAddress.Length; i++)
            {
                ModbusAddress[i] = i + 1;
            }

            SensorTypes = new ModbusPreferences.ModbusPreferencesSensorType[]{
                ModbusPreferences.ModbusPreferencesSensorType.Disabled,
                ModbusPreferences.ModbusPreferencesSensorType.AquaflexT,
                ModbusPreferences.ModbusPreferencesSensorType.AquaflexMSand,
                ModbusPreferences.ModbusPreferencesSensorType.AquaflexMClay
            };
        }

        public SettingAddSync2300A8IIModel(SyncSetting setting)
            : this()
        {
            // Keeping the setting makes OnSave skip the duplicate check and overwrite this record.
            _setting = setting;
            var pref = setting.GetPreferences<ModbusPreferences>();
            if (pref != null)
                this.Preferences = pref;
        }

        protected override void OnClosing()
        {
            // Blocks the UI thread until the background test ends, because the task's finally
            // block is what disposes the serial port.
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

        protected override void OnNext(UserControl view)
        {
            // Only the start page is handled, and nothing happens on any other view. If OnSave
            // throws, Close is skipped and the message is shown, so the user can correct the input
            // and try again.
            if (CurrentView == startView)
            {
                try
                {
                    OnSave();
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

        protected override void OnPageChanged(UserControl view)
        {
            base.OnPageChanged(view);
            if (view == startView)
            {
                // Replaces the Save label set in the constructor whenever the start page becomes
                // current.
                NextButtonText = L10n.Localize("Label_Connect");
            }
        }

        void OnSave()
        {
            // Only negative addresses are rejected here; zero passes this check.
            if (Preferences.Address < 0)
            {
                throw new Exception("Select a valid address");
            }

            var port = Preferences.PortName;

            if (string.IsNullOrWhiteSpace(port))
            {
                throw new Exception("Must select a COM port");
            }

            int portNumber = 0;
            // Keeps only the number from the port name, so "COM3" gives 3. A name without a
            // numeric remainder after removing "COM" fails the parse and is reported as no port
            // selected.
            if (!int.TryParse(port.Replace("COM", ""), out portNumber))
            {
                throw new Exception("Must select a COM port");
            }

            // Zero-pads the port to two digits and the address to three. For example, COM3 with
            // address 7 gives "MODBUS2300A8II03007". This string is the key for the duplicate
            // check below.
            var uid = string.Format("{0}{1}{2}", "MODBUS2300A8II", portNumber.ToString("D2"), Preferences.Address.ToString("D3"));

            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                var setting = _setting;
                if (_setting == null)
                {
                    // The duplicate check runs only for new entries, so two settings for the same
                    // port and address cannot both be added through this wizard.
                    var existingSetting = db.Select<SyncSetting>(q => q.SyncType == "MODBUS2300A8II" && q.Uid == uid).FirstOrDefault();
                    if (existingSetting != null)
                    {
                        throw new Exception("Sync setting already exists");
                    }

                    // A new setting pulls data with SyncInterval 3600 (60*60). When editing, the
                    // old Uid is kept even if the port or address changed.
                    setting = new SyncSetting()
                    {
                        Created = DateTime.UtcNow,
                        Uid = uid,
                        Mode = SyncSetting.SyncMode.Pull,
                        SyncInterval = 60 * 60,
                        SyncPeriodSeconds = -1
                    };
                }
                
                setting.SyncType = "MODBUS2300A8II";
                // This also renames the wizard itself, because the same text is assigned to its
                // Name.
                setting.Name = Name = "Modbus 2300A8II " + Preferences.PortName + " " + Preferences.Address.ToString();

                setting.SetPreferences<ModbusPreferences>(Preferences);

                db.Save<SyncSetting>(setting);
            }
        }

        ModbusPreferences CreatePreferences()
        {
            var pref = new ModbusPreferences();
            // Starts from the last port used in a test, because OpenAndConnectToSerialPort writes
            // it back to these app settings.
            pref.PortName = App.Current.WindowsAppSettings.SerialPort;
            pref.Buad = 9600;
            pref.Address = 1;

            // Creates registers 1 to 8, all disabled, so each channel has to be enabled explicitly
            // before it reports data.
            for (var i = 0; i < 8; i++)
            {
                var regPref = new ModbusPreferences.ModbusPreferencesRegister()
                {
                    Number = i + 1,
                    Uid = null,
                    SensorType = ModbusPreferences.ModbusPreferencesSensorType.Disabled
                };

                pref.Registers.Add(regPref);
            }
            return pref;
        }

        Task OpenAndConnectToSerialPort(string portName, int address)
        {
            // Remembers the tested port even if the test later fails.
            App.Current.WindowsAppSettings.SerialPort = portName;
            connectTask = Task.Run(() =>
            {
                // Opens the port at 9600 baud, 8 data bits, no parity and one stop bit, matching
                // the Buad default in CreatePreferences.
                var port = new System.IO.Ports.SerialPort(portName, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);

                // The controls are disabled for the whole run and re-enabled in finally, on both
                // success and failure.
                ControlsEnabled = false;

                try
                {
                    TestDescriptionText = L10n.Localize("Settings_SyncAddTestDescriptionScan");

                    port.Open();

                    // Reads 11 input registers starting at register 0 from the chosen address. A
                    // null reply means nothing answered before the 500 wait value expired.
                    var packet = port.SendModbus(ModbusRTUPacket.CreateReadAnalogInputRegs((byte)address, 0, 11), 500);
                    if (packet == null)
                    {
                        throw new Exception("Device did not respond");
                    }

                    var data = packet.PayloadToShort();
                    if (data == null || data.Length < 11)
                    {
                        throw new Exception("Incomplete reponse");
                    }

                    // Register 10 holds the module id. The high byte of register 0 is the version
                    // and the low byte is the build, so 0x0203 is shown as version 2.3.
                    var deviceId = (ushort)data[10];
                    var version = (byte)(data[0] >> 8);
                    var build = (byte)(data[0]);

                    TestDescriptionText = string.Format("Detected module {0}, version {1}.{2}", deviceId, version, build);

                    port.Close();
                }
                catch (Exception e)
                {
                    // Any failure, including timeouts and short replies, ends here: the port is
                    // released and the message is shown in the view and written to the debug log.
                    if (port != null)
                    {
                        port.Close();
                        port.Dispose();
                    }

                    TestDescriptionText = e.Message;
                    Velsavel.Debug.Error("Connect: connect sensor failed with {0}", e.Message);
                }
                finally
                {
                    ControlsEnabled = true;
                    if (port != null)
                        port.Dispose();
                }
            });
            return connectTask;
        }

        void TestPort()
        {
            // Clicks made while a test is still running are ignored. The test uses the port and
            // address in Preferences, not the SerialPortName and Address properties.
            if (connectTask == null || connectTask.IsCompleted)
            {
                OpenAndConnectToSerialPort(Preferences.PortName, Preferences.Address);
            }
        }

        public class AddSyncOption
        {
            public string SyncType { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public UserControl Control { get; set; }
            public System.Windows.Media.Imaging.BitmapImage IconSource { get; set; }
        }
    }
}
