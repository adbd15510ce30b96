/*
 * Backs the settings page: it exposes unit choices, the database path, lists of sensor profiles
 * and sync settings, update status and commands that call the private methods below. Refresh loads
 * both lists from the database on a worker thread and fills the bound collections on the UI
 * dispatcher; it runs each time the page becomes active. Edits are saved in two ways: unit and
 * path changes and sensor profile edits set dirty flags that OnInactive flushes when the page is
 * left, while each sync setting change is saved at once. The update status text is rebuilt
 * whenever the shared update manager raises PropertyChanged, and the three dependent properties
 * are re-raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Windows.ConnectSensorWizard;
using Velsavel.Products.AquaflexApp.Windows.ImportWizard;

namespace Velsavel.Products.AquaflexApp.Windows
{
	public class SettingsViewModel : PageViewModel
	{
		/// <summary>
		/// Set by any sensor profile property change and cleared in OnInactive, which then saves
		/// every loaded profile.
		/// </summary>
		private bool _sensorsChanged;
		/// <summary>
		/// Set by unit and database-path setters through OnSettingChanged; OnInactive saves the app
		/// settings and clears it.
		/// </summary>
		private bool _settingsChanged;

		/// <summary>
		/// Written by OnUpdaterChanged and the Update continuations; UpdateDescriptionText only
		/// returns it, so each writer must raise the change itself.
		/// </summary>
		private string _updateDescriptionText;
		private ObservableCollection<SensorProfile> _sensorProfiles;
		private ObservableCollection<SyncSetting> _syncSettings;

		public ICommand ChangeDatabaseCommand { get; private set; }

		public ICommand ImportDataCommand { get; private set; }

		public ICommand ConnectSensorCommand { get; private set; }

		public ICommand EditSensorCommand { get; private set; }

		public ICommand RemoveSensorCommand { get; private set; }

		public ICommand AddSyncSettingCommand { get; private set; }

		public ICommand EditSyncSettingCommand { get; private set; }

		public ICommand RemoveSyncSettingCommand { get; private set; }

		public ICommand UpdateCommand { get; private set; }

		public ICommand ShowLogFolderCommand { get; private set; }

		/// <summary>
		/// Raised after either unit setter so listeners can redraw values in the new unit.
		/// </summary>
		public event EventHandler UnitsChanged;

		public IEnumerable<ValueUnitOption> RainfallUnits
		{
			get
			{
				return ValueUnitOptions.RainfallUnitOptions;
			}
		}

		public IEnumerable<ValueUnitOption> TemperatureUnits
		{
			get
			{
				return ValueUnitOptions.TemperatureUnitOptions;
			}
		}

		public ObservableCollection<SensorProfile> SensorProfiles
		{
			get
			{
				return _sensorProfiles;
			}
		}

		public ObservableCollection<SyncSetting> SyncSettings
		{
			get
			{
				return _syncSettings;
			}
		}

		public bool DebugEnabled
		{
			get
			{
				return App.Current.DebugEnabled;
			}
		}

		public UpdateManager Updater
		{
			get
			{
				return App.Current.UpdateManager;
			}
		}

		/// <summary>
		/// False while a check or download is running, so the update button cannot start a second
		/// operation.
		/// </summary>
		public bool UpdateEnabled
		{
			get
			{
				return !Updater.DownloadInProgress && !Updater.UpdateCheckInProgress;
			}
		}

		public string UpdateLabelText
		{
			get
			{
				return string.Format("{0} {1}", L10n.Localize("Settings_SoftwareVersion", null), this.SoftwareVersion);
			}
		}

		public string UpdateButtonText
		{
			// Order sets priority: download progress first, then checking, then install, then
			// check. For example, at 42% of a download the label is "42%" even if an update is
			// also flagged available.
			get
			{
				if (Updater.DownloadInProgress)
				{
					return string.Format("{0}%", Updater.DownloadProgress);
				}
				if (Updater.UpdateCheckInProgress)
				{
					return L10n.Localize("Label_Checking", null);
				}
				if (Updater.UpdateAvailable)
				{
					return L10n.Localize("Label_Install", null);
				}
				return L10n.Localize("Label_Check", null);
			}
		}

		public string UpdateDescriptionText
		{
			get
			{
				return _updateDescriptionText;
			}
		}

		public string SoftwareVersion
		{
			get
			{
				return App.AssemblyVersion;
			}
		}

		public string DatabaseFilePath
		{
			get
			{
				string filePath = App.Current.WindowsAppSettings.DatabasePath;
				// Paths over 60 characters keep their last 57 characters behind "...", so an
				// 80-character path becomes a 60-character string that still ends with the file
				// name.
				if (filePath.Length > 60)
				{
					filePath = "..." + filePath.Substring(filePath.Length - 57, 57);
				}
				return filePath;
			}
			set
			{
				App.Current.WindowsAppSettings.DatabasePath = value;
				OnPropertyChanged("DatabaseFilePath");
				// Marks settings dirty so the new path is saved when the page is left.
				OnSettingChanged();
			}
		}

		public string DatabaseFileName
		{
			get
			{
				// Built from the possibly shortened display path; the name survives because
				// truncation keeps the end of the path, unless the name itself is longer than 57
				// characters.
				var info = new FileInfo(DatabaseFilePath);
				return info.Name;
			}
		}

		public string RainfallUnit
		{
			get
			{
				return VelsavelApp.UnitConverters.RainfallUnit;
			}
			set
			{
				// Writes to the shared unit converters, so the change applies across the app
				// before it is saved.
				VelsavelApp.UnitConverters.RainfallUnit = value;
				OnPropertyChanged("RainfallUnit");
				OnSettingChanged();
				// Fired after the dirty flag is set, so listeners see the new unit already in
				// place.
				UnitsChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public string TemperatureUnit
		{
			get
			{
				return VelsavelApp.UnitConverters.TemperatureUnit;
			}
			set
			{
				VelsavelApp.UnitConverters.TemperatureUnit = value;
				OnPropertyChanged("TemperatureUnit");
				OnSettingChanged();
				UnitsChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public SettingsViewModel()
		{
			this.Name = "Products";
			// Both page images are loaded from embedded resources by name; the hover image reuses
			// the active one.
			this.PageLogoSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.gearicon128.png");
			this.PageLogoInactiveSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.gearicondark128.png");
			base.PageLogoHoverSource = this.PageLogoSource;

			// Collections are created once and only cleared and refilled afterwards, so bindings
			// to them stay valid.
			_syncSettings = new ObservableCollection<SyncSetting>();
			_sensorProfiles = new ObservableCollection<SensorProfile>();

			// Each command passes its parameter to a private method; the `as` casts give null when
			// the parameter is of another type.
			this.EditSensorCommand = new RelayCommand(delegate(object item)
				{
					this.EditSensor(item as SensorProfile);
				});
			this.RemoveSensorCommand = new RelayCommand(delegate(object item)
				{
					this.RemoveSensor(item as SensorProfile);
				});
			this.AddSyncSettingCommand = new RelayCommand(delegate(object item)
				{
					this.AddSyncSetting();
				});
			this.EditSyncSettingCommand = new RelayCommand(delegate(object item)
				{
					this.EditSyncSetting(item as SyncSetting);
				});
			this.RemoveSyncSettingCommand = new RelayCommand(delegate(object item)
				{
					this.RemoveSyncSetting(item as SyncSetting);
				});
			this.ChangeDatabaseCommand = new RelayCommand(delegate(object item)
				{
					this.ChangeDatabasePath(item);
				});
			this.ImportDataCommand = new RelayCommand(delegate(object item)
				{
					this.ImportData(item);
				});
			this.ConnectSensorCommand = new RelayCommand(delegate(object item)
				{
					this.ConnectSensor(item);
				});

			this.UpdateCommand = new RelayCommand(delegate(object item)
				{
					this.Update(item);
				});
			this.ShowLogFolderCommand = new RelayCommand(delegate(object item)
				{
					this.OpenLogFolder();
				});

			// Subscribed for the life of this view model; OnUpdaterChanged then runs once so the
			// description has text before any updater change.
			this.Updater.PropertyChanged += this.Updater_PropertyChanged;
			OnUpdaterChanged();
		}

		public void Refresh()
		{
			// Database reads run off the UI thread; the results are applied through the dispatcher
			// because the collections are bound to the UI.
			Task.Run(() =>
				{
					IEnumerable<SensorProfile> sensorProfiles;
					IEnumerable<SyncSetting> syncSettings;
					using (var connection = VelsavelApp.Current.OpenDbConnection())
					{
						sensorProfiles = connection.Select<SensorProfile>();
						syncSettings = connection.Select<SyncSetting>();
					}

					App.Current.Dispatcher.Invoke(new Action(() =>
						{
							// Both lists are cleared and refilled in full, so items deleted
							// elsewhere disappear and the order follows the database query.
							this._sensorProfiles.Clear();
							this._syncSettings.Clear();
							foreach (var profile in sensorProfiles)
							{
								this._sensorProfiles.Add(profile);
								// Handlers are attached to the newly loaded objects so later edits
								// mark sensors dirty or save sync settings.
								profile.PropertyChanged += sensor_PropertyChanged;
							}
							foreach (var setting in syncSettings)
							{
								this._syncSettings.Add(setting);
								setting.PropertyChanged += syncSetting_PropertyChanged;
							}
						}));
				});
		}

		private void EditSensor(SensorProfile profile)
		{
		}

		private void RemoveSensor(SensorProfile profile)
		{
			// Nothing is deleted unless the user answers Yes.
			if (ApplicationView.ShowMessageBoxYesNo(L10n.Localize("Settings_AlertDelete", null), L10n.Localize("Settings_AlertDeleteMessage", null)) == MessageBoxResult.Yes)
			{
				using (var connection = VelsavelApp.Current.OpenDbConnection())
				{
					// Deletes the profile together with its related rows, then drops it from the
					// bound list.
					connection.DeleteSensorProfileAndRelated(profile);
					this._sensorProfiles.Remove(profile);

					// Tells the chart page, when one is open, so it can drop the deleted sensor.
					var vm = ApplicationView.CurrentModel.PageViewModels.FirstOrDefault(q => q is ChartViewModel) as ChartViewModel;
					if (vm != null)
					{
						vm.OnSensorDeleted(profile);
					}
				}
			}
		}

		private void AddSyncSetting()
		{
			var window = ApplicationView.Current.ShowWizardWindow(new SettingAddSyncStartModel());
			// Runs after ShowWizardWindow returns, reloading the lists so a sync setting added by
			// the wizard appears.
			this.Refresh();
		}

		private void EditSyncSetting(SyncSetting setting)
		{
			Type type = null;
			// Only the "MODBUS2300A8II" sync type has an editor; for any other type no wizard
			// opens and the lists just reload.
			switch (setting.SyncType)
			{
				case "MODBUS2300A8II":
					type = typeof(SettingAddSync2300A8IIModel);
					break;
			}
			if (type != null)
			{
				var window = ApplicationView.Current.ShowWizardWindow(new SettingAddSync2300A8IIModel(setting));
			}
			this.Refresh();
		}

		private void RemoveSyncSetting(SyncSetting setting)
		{
			// Deletes only after a Yes answer; the row is removed from the database before the
			// list.
			if (ApplicationView.ShowMessageBoxYesNo(L10n.Localize("Settings_AlertSyncDelete", null), L10n.Localize("Settings_AlertSyncDeleteMessage", null)) == MessageBoxResult.Yes)
			{
				using (var connection = VelsavelApp.Current.OpenDbConnection())
				{
					connection.Delete(setting, false);
					this._syncSettings.Remove(setting);
				}
			}
		}

		private void ChangeDatabasePath(object setting)
		{
			var ofd = new OpenFileDialog();
			// Off so the user can type a name for a database file that does not exist yet.
			ofd.CheckFileExists = false;
			ofd.Filter = "Aquaflex files (*.db3)|*.db3";

			var result = ofd.ShowDialog();
			// ShowDialog returns a nullable bool; only an explicit OK (true) changes the path, and
			// cancel or close leaves it as is.
			if (result == true)
			{
				App.Current.ChangeDatabasePath(ofd.FileName);
			}
		}

		private void ImportData(object setting)
		{
			var window = ApplicationView.Current.ShowWizardWindow(new ImportWizardModel());
		}

		private void ConnectSensor(object setting)
		{
			var window = ApplicationView.Current.ShowWizardWindow(new ConnectSensorWizardModel());
		}

		private void Update(object setting)
		{
			// With no update known this button checks; once one is known it downloads and
			// installs.
			if (!this.Updater.UpdateAvailable)
			{
				this.Updater.CheckForUpdateAsync(1500).ContinueWith(task =>
				{
					// A faulted or cancelled check shows the failure text; a check that finds
					// nothing shows the none text; a found update leaves the text to
					// OnUpdaterChanged.
					if (task.IsFaulted || task.IsCanceled)
					{
						this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionCheckFailed", null);
					}
					else if (!task.Result)
					{
						this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionCheckNone", null);
					}
					// Raised in every case so the page reads the current text after the task ends.
					this.OnPropertyChanged("UpdateDescriptionText");
				});
			}
			else
			{
				this.Updater.DownloadAndInstallUpdateAsync().ContinueWith(task =>
				{
					// A failed, cancelled or false download result all show the same
					// download-failed text.
					if (task.IsFaulted || task.IsCanceled)
					{
						this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionDownloadFailed", null);
					}
					else if (!task.Result)
					{
						this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionDownloadFailed", null);
					}
					this.OnPropertyChanged("UpdateDescriptionText");
				});
			}
		}

		protected override void OnActive()
		{
			base.OnActive();
			// Reloads on every activation so changes made elsewhere, such as by the wizards, are
			// shown.
			this.Refresh();
		}

		protected override void OnInactive()
		{
			base.OnInactive();

			// The list is copied on the UI thread before the worker starts, so the save does not
			// enumerate a collection that a later Refresh could be clearing.
			var sensorProfiles = this._sensorProfiles.ToList();
			Task.Run(() =>
			{
				if (this._settingsChanged)
				{
					// Each flag is cleared before its save, so the same batch is not saved twice
					// by later deactivations.
					this._settingsChanged = false;
					VelsavelApp.Settings.SaveSettings(true);
				}

				if (this._sensorsChanged)
				{
					this._sensorsChanged = false;
					using (var connection = VelsavelApp.Current.OpenDbConnection())
					{
						// Saves every loaded profile, not only the ones that changed.
						connection.SaveAll(sensorProfiles, false);
					}
				}
			});
		}

		private void OnSettingChanged()
		{
			_settingsChanged = true;
		}

		/// <summary>
		/// Priority is check, then download, then available, then none; the available text appends
		/// the latest version, e.g. "(v2.1)" for version 2.1.
		/// </summary>
		private void OnUpdaterChanged()
		{
			if (Updater.UpdateCheckInProgress)
			{
				this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionCheck", null);
			}
			else if (Updater.DownloadInProgress)
			{
				this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionComplete", null);
			}
			else if (Updater.UpdateAvailable)
			{
				this._updateDescriptionText = string.Format("{0} (v{1})", L10n.Localize("Settings_UpdateDescriptionAvailable", null), this.Updater.LatestVersionInfo.Version);
			}
			else
			{
				this._updateDescriptionText = L10n.Localize("Settings_UpdateDescriptionCheckNone", null);
			}
		}

		private void OpenLogFolder()
		{
			// Any exception from starting Explorer is swallowed so a missing folder does not crash
			// the page.
			try
			{
				Process.Start("explorer.exe", WindowsAppSettings.ApplicationLogFolder);
			}
			catch
			{
			}
		}

		private void sensor_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			_sensorsChanged = true;
		}

		private void syncSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Each sync setting change is saved at once on a worker thread, with its own
			// connection per change.
			Task.Run(() =>
			{
				using (var connection = VelsavelApp.Current.OpenDbConnection())
				{
					var item = sender as SyncSetting;
					connection.Save(item, false);
				}
			});
		}

		void Updater_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnUpdaterChanged();
			// Raises all three dependent properties together on any updater change, because each
			// one reads several updater flags.
			base.OnPropertiesChanged(new string[] { "UpdateButtonText", "UpdateDescriptionText", "UpdateEnabled" });
		}
	}
}
