/*
 * Backs the first add-sync wizard page, which offers two kinds of sync entry: a serial port sensor
 * and a Modbus 2300-A8II. Picking an entry through SelectedOption builds the matching detail
 * wizard model and passes it to SetNewModel, so the wizard moves on to that model's pages. The
 * Next button is hidden from the start. When OnNext does run on this page, it just closes the
 * window.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Velsavel;
using Velsavel.Data;
using Velsavel.Data.Types;

using Velsavel.Products;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class SettingAddSyncStartModel : WizardWindowViewModel
    {
        UserControl startView;

        public Visibility ProgressVisibility { get; private set; }
        public double ProgressPercent { get; private set; }

        public string[] SerialPortNames { get; private set; }
        public string SerialPortName { get; private set; }
        public ICommand TestPortCommand { get; set; }

        /// <summary>
        /// Filled once in the constructor. SyncType on each entry is what OnSelectOption switches
        /// on, so it must match one of the case labels there.
        /// </summary>
        public ObservableCollection<AddSyncOption> SyncOptions { get; private set; }

        AddSyncOption selectedOption;
        public AddSyncOption SelectedOption
        {
            get { return selectedOption; }
            set
            {
                // The new model is created from the incoming value before the field is stored and
                // the change is raised. Every selection builds a fresh model, even if the same
                // option is chosen again.
                OnSelectOption(value);
                selectedOption = value;
                OnPropertyChanged("SelectedOption");
            }
        }

        public Visibility SensorModelVisibility { get; private set; }

        public SettingAddSyncStartModel()
        {
            startView = new SettingAddSyncStart();
            Width = 500;
            Height = 550;

            Name = L10n.Localize("Settings_ConnectSensorWizardTitle");
            AddPage(startView);
            SensorModelVisibility = Visibility.Hidden;

            // Hidden because choosing an option moves the wizard on, so this page needs no Next
            // step.
            NextVisibilty = Visibility.Hidden;
            NextButtonText = L10n.Localize("Label_Add");

            SyncOptions = new ObservableCollection<AddSyncOption>();
            SyncOptions.Add(new AddSyncOption
            {
                IconSource = Loaders.LoadEmbeddedImageFromVelsavelLib(@"Xamarin.Velsavel.Images.IconPort128.png"),
                Name = "Serial port sensor",
                SyncType = "SERIAL"
            });

            SyncOptions.Add(new AddSyncOption
            {
                IconSource = Loaders.LoadEmbeddedImageFromVelsavelLib(@"Xamarin.Velsavel.Images.IconModbus128.png"),
                Name = "Modbus 2300-A8II",
                SyncType = "MODBUS2300A8II"
            });
        }

        protected override void OnClosing()
        {
            base.OnClosing();
        }

        protected override void OnBack(UserControl view)
        {
            base.OnBack(view);
        }

        protected override void OnNext(UserControl view)
        {
            if (CurrentView == startView)
            {
                try
                {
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
                NextButtonText = L10n.Localize("Label_Connect");
            }
        }

        void OnSelectOption(AddSyncOption option)
        {
            // A SyncType that matches neither case leaves the current model unchanged.
            switch (option.SyncType)
            {
                case "SERIAL" :
                    {
                        SetNewModel(new SettingAddSyncSerialModel());
                        break;
                    }

                case "MODBUS2300A8II" :
                    {
                        SetNewModel(new SettingAddSync2300A8IIModel());
                        break;
                    }
            }
        }

        /// <summary>
        /// Plain data for one list entry. Only Name, SyncType and IconSource are set by this model.
        /// </summary>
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
