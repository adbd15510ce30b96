/*
 * Backs a dialog that edits a chart. Commands add or remove sensor and static traces directly on
 * the ChartModel given to the constructor, so the model changes as soon as a command runs.
 * IsModelValid reports whether the model can be saved. Save persists the model: it rebuilds the
 * profile's trace lists from the model, stores the profile, assigns it back to the model and asks
 * the model to refresh its sensor series.
 */
using System;
using System.Linq;

using Xamarin.Velsavel;
using Velsavel.Data;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Models;
using System.Windows.Input;

namespace Velsavel.Products.AquaflexApp.Windows
{
    public class ChartProfileEditViewModel : ObservableObject
    {
        private StaticChartTrace _newStaticLine;
        private ChartModel _model;

        public ICommand AddSensorCommand { get; private set; }
        public ICommand RemoveSensorCommand { get; private set; }

        public ICommand AddStaticCommand { get; private set; }
        public ICommand RemoveStaticCommand { get; private set; }

        public ChartModel Model 
        {
            get { return _model; }
            set
            {
                _model = value;
                OnPropertyChanged("Model");
            }
        }

        /// <summary>
        /// Holds the static line being composed; AddStaticTrace hands it to the model and replaces
        /// it with a new empty one.
        /// </summary>
        public StaticChartTrace NewStaticLine
        {
            get { return _newStaticLine; }
            set
            {
                _newStaticLine = value;
                OnPropertyChanged("NewStaticLine");
            }
        }

        public ChartProfile Profile { get { return _model.Profile; } }

        /// <summary>
        /// Computed on each read from the current model's title and sensor trace count.
        /// </summary>
        public bool IsModelValid { get { return ValidateModel(_model); } }
        

        public ChartProfileEditViewModel(ChartModel model)
        {
            AddSensorCommand = new RelayCommand(item =>
            {
                AddSensorTrace(item as UnusedSensorSeries);
            });
            RemoveSensorCommand = new RelayCommand(item =>
            {
                RemoveSensorTrace(item as ISensorSeries);
            });

            AddStaticCommand = new RelayCommand(item =>
            {
                AddStaticTrace(item as StaticChartTrace);
            });
            RemoveStaticCommand = new RelayCommand(item =>
            {
                RemoveStaticTrace(item as IStaticLine);
            });

            _newStaticLine = new StaticChartTrace();

            _model = model;
        }

        /// <summary>
        /// Saves current chart to the Chart profile.
        /// </summary>
        public void Save()
        {
            if (Model != null)
            {
                var profile = Model.Profile;
                // The profile object can be replaced, because a new one is made when the model had
                // none, so the result is assigned back to Model.Profile.
                profile = SaveChartModelToProfile(Model, profile);

                Model.Profile = profile;

                Model.RefreshSensorSeries();
            }
        }

        public void AddSensorTrace(UnusedSensorSeries item)
        {
            Model.AddSensor(item.ChartTrace);
        }

        public void RemoveSensorTrace(ISensorSeries item)
        {
            Model.RemoveSensor(item.ChartTrace);
        }


        public void AddStaticTrace(StaticChartTrace item)
        {
            Model.AddStaticLine(item);

            // The added object now belongs to the model, so the next entry needs a fresh one.
            NewStaticLine = new StaticChartTrace();
        }

        public void RemoveStaticTrace(IStaticLine item)
        {
            Model.RemoveStaticLine(item.ChartTrace);
        }
        

        /// <summary>
        /// A model is valid only with a non-blank title and at least one sensor trace; for example,
        /// title "North" with zero traces fails.
        /// </summary>
        private bool ValidateModel(ChartModel model)
        {
            var valid = true;

            //ensure model title is completed
            if (string.IsNullOrWhiteSpace(model.Title))
                valid = false;

            if (model.SensorTraceCount == 0)
                valid = false;

            return valid;
        }

        #region Model update methods

        private ChartProfile SaveChartModelToProfile(ChartModel model, ChartProfile profile)
        {
            // A null model yields null without touching the database.
            if (model == null)
                return null;

            if (profile == null)
            {
                //no profile loaded for an existing list
                //  add new profile
                profile = new ChartProfile();
            }

            profile.Name = model.Title;
            profile.Modified = DateTime.Now;

            // Both trace lists are cleared and then rebuilt from the model, so traces removed in
            // the dialog drop out of the saved profile.
            profile.SensorTracesInfo = string.Empty;
            profile.StaticTracesInfo = string.Empty;

            foreach (var trace in model.GetSensorTraces())
            {
                profile.AddAquaflexSensorTrace(trace);
            }

            foreach (var trace in model.GetStaticLines())
            {
                profile.AddAquaflexStaticTrace(trace);
            }

            // A blank title falls back to the first sensor trace's profile name, or to an empty
            // string when there are no sensor traces.
            if (string.IsNullOrWhiteSpace(profile.Name))
                profile.Name = (model.SensorTraceCount > 0) ? model.GetSensorTraces().First().Profile.Name : "";

            // The profile is saved on its own connection, which is disposed before the profile is
            // returned.
            using (var con = VelsavelApp.Current.OpenDbConnection())
            {
                con.Save(profile);
            }

            return profile;
        }

        #endregion
    }
}
