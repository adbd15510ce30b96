/*
 * Manages manually entered rain gauges and their readings, backed by the app database. LoadData
 * fills RaingaugeProfiles with manual rain gauge profiles. Assigning SelectedRaingauge reloads
 * RaingaugeValues for that gauge, newest first. Each command opens its own connection, and the add
 * and remove actions refresh the chart afterwards. NewRaingaugeValue is the editable reading:
 * choosing a listed value points it at that object, and adding a reading resets it to today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Collections.ObjectModel;
using Velsavel.Data.Types;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class ChartAddRainViewModel : ObservableObject
    {
        public int? Id { get; set; }
        public int? SensorId { get; set; }
        public string NoteText { get; set; }
        public int Timestamp { get; set; }
        public double YPosition { get; set; }

        /// <summary>
        /// Only NoteText is checked; null, empty or whitespace-only text makes it invalid.
        /// </summary>
        public bool IsValid()
        {
            var valid = true;

            if (string.IsNullOrWhiteSpace(NoteText))
                valid = false;

            return valid;
        }

        /// <summary>
        /// Set once in the constructor to the first of January 2000 and to the moment the view
        /// model was created.
        /// </summary>
        public DateTime Min { get; set; }
        public DateTime Max { get; set; }

		public string RaingaugeName { get; set; }
		public ICommand AddRaingaugeCommand { get; private set; }
		public ICommand RemoveRaingaugeCommand { get; private set; }
		public ICommand AddRaingaugeValueCommand { get; private set; }
		public ICommand RemoveRaingaugeValueCommand { get; private set; }

		public BitmapImage AddRaingaugeIconSource { get; private set; }
		public BitmapImage RemoveRaingaugeIconSource { get; private set; }
		public BitmapImage AddRaingaugeValueIconSource { get; private set; }
		public BitmapImage RemoveRaingaugeValueIconSource { get; private set; }


		private SensorProfile selectedRaingaugeProfile;
		/// <summary>
		/// The setter reloads RaingaugeValues every time, even when the same profile is assigned
		/// again; AddRaingaugeValue relies on this to show a new reading.
		/// </summary>
		public SensorProfile SelectedRaingauge
		{
			get { return selectedRaingaugeProfile; }
			set
			{
				selectedRaingaugeProfile = value;
				OnPropertyChanged("SelectedRaingauge");
				OnSelectedRaingauge(value);
			}
		}
		public ObservableCollection<SensorProfile> RaingaugeProfiles { get; set; }


		private DepthData newRaingaugeValue;
		/// <summary>
		/// Besides its own name, the setter raises change notices under the dotted names of the
		/// reading's Value and DataDateTime.
		/// </summary>
		public DepthData NewRaingaugeValue
		{
			get { return newRaingaugeValue; }
			set
			{
				newRaingaugeValue = value;
				OnPropertyChanged("NewRaingaugeValue");

				OnPropertyChanged("NewRaingaugeValue.Value");
				OnPropertyChanged("NewRaingaugeValue.DataDateTime");
			}
		}

		private DepthData selectedRaingaugeValue;
		/// <summary>
		/// OnSelectedRaingaugeValue runs before this property's own notice, so NewRaingaugeValue
		/// has already changed when listeners hear of the selection.
		/// </summary>
		public DepthData SelectedRaingaugeValue
		{
			get { return selectedRaingaugeValue; }
			set
			{
				selectedRaingaugeValue = value;
				OnSelectedRaingaugeValue(value);

				OnPropertyChanged("SelectedRaingaugeValue");
			}
		}
		public ObservableCollection<DepthData> RaingaugeValues { get; set; }



		public ChartAddRainViewModel()
		{
			NewRaingaugeValue = new DepthData() { DataDateTime = DateTime.Now.Date };
			RaingaugeValues = new ObservableCollection<DepthData>();
			RaingaugeProfiles = new ObservableCollection<SensorProfile>();

			AddRaingaugeIconSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconPlusDark64.png");
			RemoveRaingaugeIconSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconTrashDark64.png");
			AddRaingaugeValueIconSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconPlusDark64.png");
			RemoveRaingaugeValueIconSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconTrashDark64.png");


			// The command parameter is ignored; the name comes from the bound RaingaugeName.
			AddRaingaugeCommand = new RelayCommand(item =>
			{
				AddRaingauge(RaingaugeName);
			});

			// A parameter that is not a SensorProfile becomes null, and the remove then does
			// nothing.
			RemoveRaingaugeCommand = new RelayCommand(item =>
			{
				RemoveRaingauge(item as SensorProfile);
			});

			AddRaingaugeValueCommand = new RelayCommand(item =>
			{
				AddRaingaugeValue(SelectedRaingauge, NewRaingaugeValue);
			});

			RemoveRaingaugeValueCommand = new RelayCommand(item =>
			{
				RemoveRaingaugeValue(SelectedRaingauge, item as DepthData);
			});


            Min = new DateTime(2000, 1, 1);
            Max = DateTime.Now;
        }


		public void LoadData()
		{
			// Clearing the selection first also empties RaingaugeValues through the setter.
			SelectedRaingauge = null;
			RaingaugeProfiles.Clear();

			using (var con = VelsavelApp.Current.OpenDbConnection())
			{
				// Lists only profiles that store DepthData and carry the manual rain gauge tag,
				// the same two values that AddRaingauge writes.
				var rgs = con.Select<SensorProfile>(q => q.DataType == "Velsavel.Data.Types.DepthData" && q.DataTypeTag == "raingaugemanual");

				foreach (var rg in rgs)
				{
					RaingaugeProfiles.Add(rg);
				}
			}
		}

		public void OnSelectedRaingauge(SensorProfile profile)
		{
			RaingaugeValues.Clear();

			if (profile == null)
				return;

			using (var con = VelsavelApp.Current.OpenDbConnection())
			{
				var rgSensorData = con.Select<DepthData>(q => q.SensorUid == profile.Uid);

				foreach (var rg in rgSensorData.OrderByDescending(q => q.Timestamp))
				{
					RaingaugeValues.Add(rg);
				}
			}
		}

		public void OnSelectedRaingaugeValue(DepthData value)
		{
			if (value == null)
				return;

			// The editor is given the listed object itself, not a copy.
			NewRaingaugeValue = value;
		}


		void AddRaingauge(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				return;

			using (var con = VelsavelApp.Current.OpenDbConnection())
			{
				var sp = new SensorProfile() { Created = DateTime.UtcNow, Name = name, Uid = SensorProfile.NewUid(), DataType = "Velsavel.Data.Types.DepthData", DataTypeTag = "raingaugemanual" };

				con.Save(sp);

				// The new gauge goes to the top of the list and is then selected, which loads its
				// value list.
				RaingaugeProfiles.Insert(0, sp);

				//select
				SelectedRaingauge = sp;
			}
		}

		void RemoveRaingauge(SensorProfile profile)
		{
			if (profile == null)
				return;

			// Deletion asks for confirmation first; any answer other than Yes leaves everything
			// unchanged.
			var result = ApplicationView.ShowMessageBoxYesNo(L10n.Localize("Settings_AlertDelete"), L10n.Localize("Settings_AlertDeleteMessage"));
				
			if(result == MessageBoxResult.Yes)
			{
				
				using(var con = VelsavelApp.Current.OpenDbConnection())
				{
					con.DeleteSensorProfileAndRelated(profile);
					
					// An open chart page, if there is one, is told about the deleted sensor before
					// the gauge leaves the list and the chart is redrawn.
					var chartViewModel = ApplicationView.CurrentModel.PageViewModels.FirstOrDefault(q => q is ChartViewModel) as ChartViewModel;

                    if (chartViewModel != null)
                        chartViewModel.OnSensorDeleted(profile);

					RaingaugeProfiles.Remove(profile);

                    App.Current.Model?.RefreshChart();
                }
			}				
		}

		void AddRaingaugeValue(SensorProfile profile, DepthData data)
		{
			if (profile == null || data == null)
				return;

			using (var con = VelsavelApp.Current.OpenDbConnection())
			{
				// The reading is tied to the gauge by both Uid and Id before it is inserted.
				data.SensorUid = profile.Uid;
				data.SensorId = profile.Id;

				con.InsertSensorData(profile, data, true);
				
				// Assigning the same gauge again reloads RaingaugeValues, so the new reading
				// appears in the list.
				SelectedRaingauge = profile;
                App.Current.Model?.RefreshChart();
            }

            // A fresh object replaces the inserted one, so later edits leave the saved reading
            // alone; its date starts at today.
            NewRaingaugeValue =  new DepthData() { DataDateTime = DateTime.Now.Date };
		}

		void RemoveRaingaugeValue(SensorProfile profile, DepthData data)
		{
			if (profile == null || data == null)
				return;

			using (var con = VelsavelApp.Current.OpenDbConnection())
			{
				// The reading is removed from the database first, then from the displayed list,
				// and then the chart is redrawn.
				con.Delete(data);

				RaingaugeValues.Remove(data);

                App.Current.Model?.RefreshChart();
            }
		}
    }
}
