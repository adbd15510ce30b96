/*
 * Runs the chart page. Chart profiles are read from the database, and ChartModel instances are
 * built on a background task and handed to the UI thread through the dispatcher. CurrentViewModel
 * switches between the active chart and a create or edit view model, and the ChartCreateIsVisible
 * and ChartEditIsVisible setters keep the menu items and change notifications in step with that
 * switch. Context-menu commands on the plot and the page menu add, edit and delete notes, print,
 * export, and delete charts, writing to the database before updating the active model. Preference
 * changes on the active chart are debounced and saved back to its profile. The shared state is
 * activeChartModel, the bound profile list and the open expand windows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Collections;

using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

using Velsavel.Data;
using Velsavel.Data.Args;
using Velsavel.Data.Charting;
using Velsavel.Data.Formatting;
using Velsavel.Data.Types;
using Velsavel.Products;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Models;
using Velsavel.Products.AquaflexApp.Windows;
namespace Velsavel.Products.AquaflexApp.Windows
{
    public class ChartViewModel : PageViewModel
    {

        /// <summary>
        /// Holds either the active ChartModel or a ChartProfileEditViewModel; SetViewModel falls
        /// back to the active model whenever it is given null.
        /// </summary>
        private object currentViewModel;
        private PageViewMenuItemViewModel listMenuItem;
        private PageViewMenuItemViewModel saveMenuItem;
        private PageViewMenuItemViewModel createMenuItem;
        private PageViewMenuItemViewModel editMenuItem;
        private PageViewMenuItemViewModel trashMenuItem;
        private PageViewMenuItemViewModel exportMenuItem;
        private PageViewMenuItemViewModel rainMenuItem;
        private PageViewMenuItemViewModel noteMenuItem;
        /// <summary>
        /// Bound profile list. GetChartList replaces its contents only through the dispatcher,
        /// because that method is also reached from background tasks.
        /// </summary>
        private ObservableCollection<ChartProfile> chartProfilelist = new ObservableCollection<ChartProfile>();
        /// <summary>
        /// One expand window per chart profile Id. Each window removes itself from this list when
        /// it closes, so a later expand opens a fresh window.
        /// </summary>
        private List<ChartExpandWindow> openChartWindows = new List<ChartExpandWindow>();
        private PlotController plotViewController;
        /// <summary>
        /// Cached edit view model, rebuilt by EditViewModel whenever it wraps a model other than
        /// ActiveChartModel.
        /// </summary>
        private ChartProfileEditViewModel editViewModel;
        private List<RelayCommand> plotContextMenuItems;




        private ChartModel activeChartModel;
        /// <summary>
        /// Non-null while a debounced preference save is pending. Model_ChartPreferencesChanged
        /// schedules nothing new while it is set.
        /// </summary>
        private Task chartModelSaveStateTask;

        public PlotController PlotViewController { get { return plotViewController;} }
        public ICommand SelectChartCommand { get; private set; }
        public ICommand EditChartCommand { get; private set; }
        public ICommand ExpandChartCommand { get; private set; }
        public BitmapImage ChartLogoSource { get; private set; }
        /// <summary>
        /// True only when none of the list, create or edit modes is active.
        /// </summary>
        public bool ChartIsVisible { get { return !listMenuItem.IsActive && !createMenuItem.IsActive && !editMenuItem.IsActive; } }

        public bool ChartCreateIsVisible
        {
            get { return createMenuItem.IsActive; }
            // Entering create mode shows Save and hides Add, Edit and the chart-only items, and
            // leaving it reverses this. Notifications are raised before CurrentViewModel changes.
            // A new empty-model editor is built even when leaving, but SetViewModel(null) then
            // discards it and shows ActiveChartModel again.
            set
            {
                createMenuItem.IsActive = value;
                saveMenuItem.IsVisible = value;
                createMenuItem.IsVisible = !value;
                editMenuItem.IsVisible = !value;
                SetChartMenuItemsVisibility(!value);
                OnPropertiesChanged("ChartCreateIsVisible", "ChartEditIsVisible", "ChartIsVisible");
                var vm = new ChartProfileEditViewModel(new ChartModel());
                SetViewModel(value ? vm : null);
                vm.Model.UpdateUnusedSensorTraces();
            }
        }

        public bool ChartEditIsVisible
        {
            get { return editMenuItem.IsActive; }
            // Works the same way as create mode, but edits EditViewModel, which is recreated for
            // the current ActiveChartModel if needed. Its Model can be null when no chart is
            // loaded, hence the check before updating unused traces.
            set
            {                
                editMenuItem.IsActive = value;
                saveMenuItem.IsVisible = value;
                createMenuItem.IsVisible = !value;
                editMenuItem.IsVisible = !value;
                SetChartMenuItemsVisibility(!value);
                OnPropertiesChanged("ChartCreateIsVisible", "ChartEditIsVisible", "ChartIsVisible");
                SetViewModel(value ? EditViewModel : null);
                if (EditViewModel.Model != null)
                {
                    EditViewModel.Model.UpdateUnusedSensorTraces();
                }
            }
        }

        public bool ShowChartList
        {
            get { return listMenuItem.IsActive; }
            // Only this flag's own notification is raised here.
            set
            {
                listMenuItem.IsActive = value;
                OnPropertyChanged();
            }
        }

        public object CurrentViewModel
        {
            get { return currentViewModel; }
            set { currentViewModel = value; OnPropertyChanged(); }
        }

        public ChartProfileEditViewModel EditViewModel
        {
            // A stale editor would edit a chart that is no longer displayed, so identity with
            // ActiveChartModel is checked on every read.
            get
            {
                //update viewmodel if not matching our active chart model
                if (editViewModel == null || editViewModel.Model != ActiveChartModel)
                    editViewModel = new ChartProfileEditViewModel(ActiveChartModel);
                return editViewModel;
            }
        }

        public List <RelayCommand> PlotViewContextMenuItems
        {
            get
            {
                return plotContextMenuItems;
            }
            set
            {
                plotContextMenuItems = value;
                OnPropertyChanged();
            }
            
        }

        public ObservableCollection<ChartProfile> ChartProfileList
        {
            get
            {
                return chartProfilelist;
            }

            set
            {
                chartProfilelist = value;
                OnPropertyChanged();
            }
        }

        public ChartProfile ActiveChartProfile
        {
            // Null when no chart model has been loaded yet.
            get
            {
                if (activeChartModel == null)
                    return null;

                return activeChartModel.Profile;
               
            } 
        }

        public ChartModel ActiveChartModel
        {
            get
            {
                return activeChartModel;
            }
            // Only an actual change is applied. Setting a new model also replaces
            // CurrentViewModel, which closes any create or edit editor that was showing.
            set
            {
                if (activeChartModel != value)
                {
                    activeChartModel = value;
                    OnPropertyChanged();
                    CurrentViewModel = ActiveChartModel;
                }
            }
        }


        /// <summary>
        /// Chains with a null profile, so nothing is loaded until LoadChartProfile or a command
        /// selects a chart.
        /// </summary>
        public ChartViewModel()
            : this(null)
        {

        }

        /// <summary>
        /// Prints the active plot through OxyPlot's WPF XPS exporter. Any failure, including a
        /// missing active model, is reported in a message box and not rethrown.
        /// </summary>
        public void PrintActiveChart()
        {
            try
            {
                OxyPlot.Wpf.XpsExporter exporter = new OxyPlot.Wpf.XpsExporter
                {
                    Width = double.NaN,
                    Height = double.NaN
                };
                exporter.Print(ActiveChartModel);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Print Error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// The commands cast their argument with 'as', so a non-profile argument arrives as null.
        /// The plot controller and the menu must exist before SetViewChartProfile runs, because its
        /// dispatched work sets ChartCreateIsVisible and ChartEditIsVisible, which touch the menu
        /// items.
        /// </summary>
        public ChartViewModel(ChartProfile initProfile)
        {
            Name = "Chart";
            ChartLogoSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.logoFull128.png");
            PageLogoSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.charticon128.png");
            PageLogoInactiveSource = Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.charticondark128.png");
            PageLogoHoverSource = PageLogoSource;

            SelectChartCommand = new RelayCommand(item =>
            {
                SetViewChartProfile(item as ChartProfile);
            });

            EditChartCommand = new RelayCommand(item =>
            {
                SetEditChartProfile(item as ChartProfile);
            });

            ExpandChartCommand = new RelayCommand(item =>
            {
                SetExpandChartProfile(item as ChartProfile);
            });

            plotViewController = InitPlotController();
            InitMenu();
            if (initProfile != null)
                SetViewChartProfile(initProfile);
        }

        /// <summary>
        /// With no profile given, the list is refreshed from the database and the first entry is
        /// used. If there are none, the loader produces the localized empty chart.
        /// </summary>
        public void LoadChartProfile(ChartProfile initProfile)
        {
            if (initProfile == null)
            {
                var profileList = GetChartList(true);
                initProfile = profileList.FirstOrDefault();
            }

            SetViewChartProfile(initProfile);
        }

        /// <summary>
        /// Reloads the active chart only if one of its plotted series belongs to the deleted
        /// sensor, matched by profile Id.
        /// </summary>
        public void OnSensorDeleted(SensorProfile sensor)
        {
            if (activeChartModel != null)
            {
                var activeSeries = activeChartModel.SensorSeries.FirstOrDefault(q => q.ChartTrace.Profile.Id == sensor.Id);
                if (activeSeries != null)
                {
                    SetViewChartProfile(activeChartModel.Profile);
                }
            }
        }

        /// <summary>
        /// Refreshes the profile list first. With no active chart, the first profile (if any) is
        /// shown. When synced sensors are given, the series are refreshed in place. Otherwise the
        /// whole active chart is reloaded.
        /// </summary>
        public void OnSyncComplete(IEnumerable<SensorProfile> sensorProfiles)
        {
            var changedList = GetChartList(true);
            if (ActiveChartModel == null || ActiveChartModel.Profile == null)
            {
                if (changedList.Count > 0)
                    SetViewChartProfile(changedList.FirstOrDefault());
            }
            else if (sensorProfiles != null && sensorProfiles.Any())
            {
                // Matches synced sensors to plotted traces by Uid. The query is lazy and is
                // enumerated by Count() below.
                var activeSeries = ActiveChartModel.SensorSeries.Where(q =>
                {
                    return sensorProfiles.FirstOrDefault(s => s.Uid == q.ChartTrace.Uid) != null;
                });
                // A chart that plots a synced sensor and is pinned to the latest data gets null
                // bounds, while any other chart keeps its current From/To range.
                if (activeSeries.Count() > 0 && ActiveChartModel.IsXAxisOnLatest)
                {
                    ActiveChartModel.RefreshSensorSeries(sensorProfiles);
                    ActiveChartModel.SetXAxisRange(null, null);
                }
                else
                {
                    ActiveChartModel.RefreshSensorSeries(sensorProfiles);
                    ActiveChartModel.SetXAxisRange(ActiveChartModel.FromUtc, ActiveChartModel.ToUtc);
                }
            }
            else
            {
                // SetViewChartProfile swaps the model asynchronously, so this invalidate targets
                // whichever model is active when the dispatcher runs it.
                SetViewChartProfile(ActiveChartModel.Profile);
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ActiveChartModel.InvalidatePlot(true);
                }));
            }
        }

        /// <summary>
        /// Builds the page menu. The order of the Add calls is the order shown. Save starts hidden
        /// and only appears in create or edit mode.
        /// </summary>
        private void InitMenu()
        {
            listMenuItem = new PageViewMenuItemViewModel("Chart list", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconList64.png"), (s, e) =>
            {
                ShowChartList = !ShowChartList;
            });
            MenuItems.Add(listMenuItem);

            saveMenuItem = new PageViewMenuItemViewModel("Save chart", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconBack64.png"), (s, e) =>
            {
                OnSave(s, e);
            })
            {
                IsVisible = false
            };
            MenuItems.Add(saveMenuItem);

            createMenuItem = new PageViewMenuItemViewModel("Add chart", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconPlus64.png"), (s, e) =>
            {
                ChartCreateIsVisible = !ChartCreateIsVisible;
            });
            MenuItems.Add(createMenuItem);

            editMenuItem = new PageViewMenuItemViewModel("Edit chart", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconEdit64.png"), (s, e) =>
            {
                ChartEditIsVisible = !ChartEditIsVisible;
            });
            MenuItems.Add(editMenuItem);

            trashMenuItem = new PageViewMenuItemViewModel("Delete chart", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconTrash64.png"), (s, e) =>
            {
                // Deletion happens only after the user confirms with OK, and it always targets the
                // currently displayed profile.
                var msgBoxResult = ApplicationView.ShowMessageBoxOkCancel(L10n.Localize("Chart_AlertDelete", null), L10n.Localize("Chart_AlertDeleteMessage", null));
                if (msgBoxResult== MessageBoxResult.OK)
                    DeleteChartProfile(ActiveChartProfile);
            });
            MenuItems.Add(trashMenuItem);

            exportMenuItem = new PageViewMenuItemViewModel("Export chart", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconShare64.png"), (s, e) =>
            {
                var vm = new ChartExportViewModel(activeChartModel);
                if (ApplicationView.ShowDialogWindow(vm, L10n.Localize("Chart_Export", null), 300, 300) == true)
                {

                }
            });
            MenuItems.Add(exportMenuItem);

            rainMenuItem = new PageViewMenuItemViewModel("Rainfall", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconRain64.png"), (s, e) =>
            {
                // The rainfall dialog loads its own data before it is shown and does not depend on
                // the active chart.
                var vm = new ChartAddRainViewModel();
                vm.LoadData();
                if (ApplicationView.ShowDialogWindow(vm, L10n.Localize("Chart_Rainfall", null), 400, 575) == true)
                {
                    
                }
            });
            MenuItems.Add(rainMenuItem);

            noteMenuItem = new PageViewMenuItemViewModel("Add note", Loaders.LoadEmbeddedImageFromVelsavelLib("Xamarin.Velsavel.Images.IconNote64.png"), (s, e) =>
            {
                // Notes need a displayed, saved chart to attach to.
                if (ActiveChartProfile == null)
                    return;
                var vm = new ChartAddNoteViewModel();
                if(activeChartModel != null)
                {
                    // Pre-fills the note at the newest data time and halfway up the visible
                    // default Y axis. For example, an axis showing 2 to 10 gives a Y position of
                    // 6.
                    DateTime? timestamp = activeChartModel.GetLatestDataTime();
                    if (timestamp != null) vm.Timestamp = VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(timestamp.Value);
                    if (activeChartModel.DefaultYAxis != null) vm.YPosition = (activeChartModel.DefaultYAxis.ActualMinimum + activeChartModel.DefaultYAxis.ActualMaximum) / 2;
                }
                
                if (ApplicationView.ShowDialogWindow(vm, L10n.Localize("Chart_Note", null), 300, 300) == true)
                {
                    SaveNoteToChartProfile(ActiveChartProfile, vm);
                }
            });
            MenuItems.Add(noteMenuItem);
        }

        /// <summary>
        /// Builds three context menus, chosen by what was right-clicked: a note (TextAnnotation), a
        /// sensor series, or the chart area.
        /// </summary>
        private PlotController InitPlotController()
        {
            var annotationCommands = new List<OxyPlotCustomCommand<ChartModelPlotSelection>>(new[] {
                    new OxyPlotCustomCommand<ChartModelPlotSelection>("Edit note", arg =>
                    {
                        if (arg.Element is TextAnnotation)
                        {
                            var note = arg.Element as TextAnnotation;
                            // The ChartAnnotation behind a plotted note is carried in the
                            // TextAnnotation's Tag. Copying its Id into the dialog model means the
                            // save is made under the existing Id instead of Id 0.
                            var annotation = note.Tag as ChartAnnotation;
                            var vm = new ChartAddNoteViewModel
                            {
                                NoteText = annotation.Content,
                                SensorId = annotation.SensorId,
                                DataIndex = annotation.DataIndex,
                                Timestamp = annotation.Timestamp,
                                YPosition = annotation.YPosition,
                                Id = annotation.Id
                            };
                            if (ApplicationView.ShowDialogWindow(vm, "Edit note", 300, 300) == true)
                            {
                                SaveNoteToChartProfile(ActiveChartProfile, vm);
                            }
                        }   
                    }, false),

                    new OxyPlotCustomCommand<ChartModelPlotSelection>("Delete Note", arg =>
                    {
                        if (arg.Element is TextAnnotation)
                        {
                            var note = arg.Element as TextAnnotation;
                            var annotation= note.Tag as ChartAnnotation;
                            // This view model is built only to carry the note's Id and DataIndex
                            // into DeleteNoteFromChartProfile. No dialog is shown.
                            var vm = new ChartAddNoteViewModel
                            {
                                NoteText = annotation.Content,
                                SensorId = annotation.SensorId,
                                DataIndex = annotation.DataIndex,
                                Timestamp = annotation.Timestamp,
                                YPosition = annotation.YPosition,
                                Id = annotation.Id
                            };
                            DeleteNoteFromChartProfile(ActiveChartProfile, vm);
                        }   
                    }, false),
                });

            var chartCommands = new List<OxyPlotCustomCommand<ChartModelPlotSelection>>(new[] {
                    new OxyPlotCustomCommand<ChartModelPlotSelection>("Edit Chart", arg =>
                    {
                        ChartEditIsVisible = true;
                    }, false),
                    new OxyPlotCustomCommand<ChartModelPlotSelection>("Print Chart", arg =>
                    {
                        PrintActiveChart();
                    }, false)
                });

            var seriesCommands = new List<OxyPlotCustomCommand<ChartModelPlotSelection>>(new[] {
                    new OxyPlotCustomCommand<ChartModelPlotSelection>("Add Note", arg =>
                    {
                        if (arg.Element is SensorLineSeries)
                        {
                            var series = arg.Element as SensorLineSeries;
                            
                            // The click position's X is converted from the plot's axis value to a
                            // timestamp by ChartConfig. Sensor Id and data index come from the
                            // clicked series' trace, so the note is tied to that sensor.
                            var vm = new ChartAddNoteViewModel
                            {
                                YPosition = arg.Position.Value.Y,
                                Timestamp = ChartConfig.OxyPlotOAToTimestampConverter(arg.Position.Value.X),

                                SensorId = series.ChartTrace.Profile.Id,
                                DataIndex = series.ChartTrace.DataIndex
                            };
                            if (ApplicationView.ShowDialogWindow(vm, "Add Note for " + series.Title, 300, 300) == true)
                            {
                                SaveNoteToChartProfile(ActiveChartProfile, vm);
                            } 
                        }
                    }, false)
                });

            return new ChartModelPlotController
            {
                AnnotationContextMenuItems = annotationCommands,
                SeriesContextMenuItems = seriesCommands,
                ChartContextMenuItems = chartCommands
            };
        }

        /// <summary>
        /// Detaches the active model from its WPF PlotView when the page is left. OxyPlot will not
        /// attach a PlotModel that another view still uses, so this lets the model be shown again
        /// later.
        /// </summary>
        protected override void OnInactive()
        {
            if (ActiveChartModel != null && ActiveChartModel.PlotView != null)
                (ActiveChartModel.PlotView as OxyPlot.Wpf.PlotView).Model = null;
            base.OnInactive();
        }

        private void OnSave(object sender, EventArgs  e)
        {
            // The editor is captured before the mode flags are cleared, because clearing them
            // calls SetViewModel(null), which puts ActiveChartModel back into CurrentViewModel.
            var vm = CurrentViewModel as ChartProfileEditViewModel;

            // A newly created chart is saved, the list is refreshed, and the new profile becomes
            // the displayed chart. Invalid input closes the editor without saving.
            if (ChartCreateIsVisible)
            {
                ChartCreateIsVisible = false;
                if (vm != null && vm.IsModelValid)
                {
                    vm.Save();
                    GetChartList(true);
                    SetViewChartProfile(vm.Profile);
                }
            }
            // An edited chart is saved and the list is refreshed, and the already active chart
            // stays displayed.
            if (ChartEditIsVisible)
            {
                ChartEditIsVisible = false;
                if (vm != null && vm.IsModelValid)
                {
                    vm.Save();
                    GetChartList(true);
                }
            }
            SetChartMenuItemsVisibility(true);
        }

        private void SetViewModel(object viewModel)
        {
            // Null means "show the chart itself".
            CurrentViewModel = viewModel == null ? ActiveChartModel : viewModel;
        }

        /// <summary>
        /// Loads the profile's model on a thread pool task, because the load reads the database,
        /// then applies it on the UI thread. Each call starts its own task, so with overlapping
        /// calls the last load to reach the dispatcher is the one shown.
        /// </summary>
        private void SetViewChartProfile(ChartProfile profile)
        {
            Task.Run(() =>
            {
                var model = LoadChartProfileToChartModel(profile);
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ChartCreateIsVisible = false;
                    ChartEditIsVisible = false;

                    ActiveChartModel = model;
                    SetViewModel(ActiveChartModel);
                    if (ActiveChartModel != null)
                        ActiveChartModel.InvalidatePlot(true);
                }));
            });
        }

        /// <summary>
        /// Like SetViewChartProfile, but ActiveChartModel is set before edit mode is entered, so
        /// that EditViewModel wraps the newly loaded model.
        /// </summary>
        private void SetEditChartProfile(ChartProfile profile)
        {
            Task.Run(() =>
            {
                var model = LoadChartProfileToChartModel(profile);
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ChartCreateIsVisible = false;
                    ChartEditIsVisible = false;
                    ActiveChartModel = model;
                    SetViewModel(ActiveChartModel);
                    ChartEditIsVisible = true;
                }));
            });
        }

        /// <summary>
        /// All of the work runs on the dispatcher. An existing window for the same profile Id is
        /// reused and brought to front. Otherwise a window is created with its own ChartViewModel,
        /// which loads the profile independently of this page.
        /// </summary>
        private void SetExpandChartProfile(ChartProfile profile)
        {
            Task.Run(() =>
            {
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ChartCreateIsVisible = false;
                    ChartEditIsVisible = false;
                    var chartWindow = openChartWindows.FirstOrDefault(q => q.Profile.Id == profile.Id);
                    if (chartWindow == null)
                    {
                        chartWindow = new ChartExpandWindow(new ChartViewModel(profile))
                        {
                            Title = profile.Name
                        };
                        openChartWindows.Add(chartWindow);
                        // Owning the window by the main application window keeps it tied to that
                        // window.
                        chartWindow.Owner = ApplicationView.Current;
                        chartWindow.Closed += (s, e) =>
                        {
                            openChartWindows.Remove(s as ChartExpandWindow);
                        };
                    }
                    chartWindow.Show();
                    chartWindow.Focus();
                }));
            });
        }

        /// <summary>
        /// Covers only the chart-specific actions. The list, create, edit and save items are
        /// handled by the mode setters.
        /// </summary>
        private void SetChartMenuItemsVisibility(bool state)
        {
             trashMenuItem.IsVisible = state;
             exportMenuItem.IsVisible = state;
             rainMenuItem.IsVisible = state;
            noteMenuItem.IsVisible = state;
        }

        /// <summary>
        /// Deletes the profile row by Id. Only when the deleted profile is the displayed one are
        /// the list refreshed and the first remaining profile shown. If none remain, the old model
        /// stays on screen.
        /// </summary>
        private void DeleteChartProfile(ChartProfile profile)
        {
            if (profile != null)
            {
                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    db.Delete(typeof(ChartProfile), "Id = {0}", profile.Id);
                }

                if (profile == ActiveChartProfile)
                {
                    var profileList = GetChartList(true);
                    if (profileList.Count > 0)
                        SetViewChartProfile(profileList.FirstOrDefault());
                }
            }
        }

        private void SaveNoteToChartProfile(ChartProfile profile, ChartAddNoteViewModel noteModel)
        {
            // Invalid notes are dropped silently. A note without an Id is saved with Id 0, and the
            // chart Id and creation time (local clock) are stamped here.
            if (noteModel.IsValid())
            {
                var annotation = new ChartAnnotation
                {
                    Id = noteModel.Id ?? 0,
                    SensorId = noteModel.SensorId,
                    DataIndex = noteModel.DataIndex,

                    ChartId = profile.Id,
                    Created = DateTime.Now,
                    Timestamp = noteModel.Timestamp,
                    YPosition = noteModel.YPosition,
                    Content = noteModel.NoteText
                };
                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    db.Save(annotation, false);
                }

                // The note is added to the active model, not to the model of the profile argument,
                // and the plot is redrawn so it appears at once.
                activeChartModel.AddAnnotation(annotation);
                activeChartModel.InvalidatePlot(true);
            }
        }

        private void DeleteNoteFromChartProfile(ChartProfile profile, ChartAddNoteViewModel noteModel)
        {
            // Only notes that already have an Id can be deleted. The database row must match both
            // Id and DataIndex.
            if(noteModel.Id != null)
            {
                ChartAnnotation annotation;
                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    db.Delete(typeof(ChartAnnotation), "Id = {0} AND DataIndex = {1}", noteModel.Id, noteModel.DataIndex);
                }
                // The model removes the note using an annotation that carries only the Id.
                annotation = new ChartAnnotation
                {
                    Id = noteModel.Id ?? activeChartModel.GetTextAnnotations().Count + 1
                };

                activeChartModel.RemoveAnnotation(annotation);
                activeChartModel.InvalidatePlot(true);
            }
            
        }

        private void model_ChartDataUpdated(object sender, EventArgs e)
        {
            // Data-update events from a model that is no longer active are ignored. Only the
            // displayed chart is redrawn and its window refreshed.
            var chartModel = sender as ChartModel;
            if (chartModel == ActiveChartModel)
            {
                chartModel.InvalidatePlot(true);
                ApplicationView.RefreshWindow();
            }
        }

        private void Model_ChartPreferencesChanged(object sender, EventArgs e)
        {
            var model = sender as ChartModel;
            // Only the active model's saved profile (Id > 0) is persisted. The first change starts
            // a 500 ms delay, and later changes inside that window schedule nothing new. Their
            // values are still saved, because the range is read when the delay ends. For example,
            // changes at 0, 200 and 450 ms produce one save at about 500 ms, and a change at 600
            // ms starts another.
            if (model == activeChartModel && model.Profile != null && model.Profile.Id > 0 && chartModelSaveStateTask == null)
            {
                chartModelSaveStateTask = Task.Delay(500).ContinueWith(t =>
                {
                    var originatingModel = model;
                    // Cleared before the save itself, so a change made while the database write is
                    // running schedules the next save.
                    chartModelSaveStateTask = null;
                    // Existing stored preferences are kept and only the range and axes are
                    // overwritten. Axes stay as stored when the model has no Preferences.
                    var prefs = originatingModel.Profile.GetPreferences<ChartPreferences>();
                    if (prefs == null)
                        prefs = new ChartPreferences();
                    prefs.FromUtc = originatingModel.FromUtc;
                    prefs.ToUtc = originatingModel.ToUtc;
                    prefs.Axes = originatingModel.Preferences != null ? originatingModel.Preferences.Axes : prefs.Axes;
                    originatingModel.Profile.SetPreferences(prefs);
                    using (var db = VelsavelApp.Current.OpenDbConnection())
                    {
                        db.Save(originatingModel.Profile, false);
                    }
                });
            }
        }

        /// <summary>
        /// Returns a fresh copy so callers cannot alter the bound collection. With updateList the
        /// rows are re-read from the database, and the bound list is replaced on the UI thread;
        /// Invoke waits for that to finish before returning.
        /// </summary>
        private List<ChartProfile> GetChartList(bool updateList = false)
        {
            var cpList = chartProfilelist.ToList();
            if (updateList)
            {
                using (var db = VelsavelApp.Current.OpenDbConnection())
                {
                    cpList.Clear();
                    foreach (ChartProfile profile in db.Select<ChartProfile>())
                        cpList.Add(profile);
                }
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    chartProfilelist.Clear();
                    foreach (var profile in cpList)
                        chartProfilelist.Add(profile);
                }));
            }
            return cpList.ToList();
        }
        /// <summary>
        /// Runs on background tasks. The profile is re-read by Id from a freshly loaded list, so a
        /// stale instance is replaced, and the first profile is used when the Id is gone or none
        /// was given. With no profiles at all, the active setting is cleared and the localized
        /// empty chart is returned.
        /// </summary>
        private ChartModel LoadChartProfileToChartModel(ChartProfile cp = null, bool forceModelReload = false)
        {
            ChartModel model = null;
            using (var db = VelsavelApp.Current.OpenDbConnection())
            {
                var cpList = GetChartList(true);
                if (cp != null)
                {
                    cp = cpList.FirstOrDefault(q => q.Id == cp.Id);
                }

                if (cp == null)
                {
                    cp = cpList.FirstOrDefault();
                }

                //not valid
                if (cp == null)
                {
                    VelsavelApp.Settings.ActiveChartProfileId = 0;
                }
                else
                {
                    // model is still null here, so every call builds a new ChartModel and
                    // subscribes this page to its data and preference events.
                    if (forceModelReload || model == null || model.Profile == null || model.Profile.Id != cp.Id)
                    {
                        model = new ChartModel();
                        model.AxesYZoomOnHover = true;
                        model.SetUnitConverters(VelsavelApp.Current.GetAppValueConverters());
                        model.ChartDataUpdated += model_ChartDataUpdated;
                        model.ChartPreferencesChanged += Model_ChartPreferencesChanged;
                    }
                    model.Title = cp.Name;
                    model.Profile = cp;
                    // A profile with stored preferences restores its saved X range.
                    if (model.Preferences != null)
                    {
                        model.SetXAxisRange(model.Preferences.FromUtc, model.Preferences.ToUtc);
                    }
                    var latestData = DateTime.MinValue;
                    var textList = new List<ChartAnnotation>();
                    List<SensorProfile> sensorProfiles = new List<SensorProfile>();
                    // Collects each traced sensor that still exists, plus every note attached to
                    // that sensor; sensor notes are selected by SensorId alone.
                    foreach (var trace in cp.GetSensorTraces())
                    {
                        var profile = db.Select<SensorProfile>(q => q.Id == trace.Id).FirstOrDefault();


                        if (profile != null)
                            sensorProfiles.Add(profile);

                        if (profile != null)
                            textList.AddRange(db.Select<ChartAnnotation>(q => q.SensorId == profile.Id));
                    }
                    // Adds notes that belong to this chart but to no particular sensor.
                    textList.AddRange(db.Select<ChartAnnotation>(q => q.ChartId == cp.Id && q.SensorId == null));

                    //Add Static traces
                    foreach (ChartProfileStaticTrace staticTrace in cp.GetStaticTraces())
                    {
                        model.AddStaticLine(new StaticChartTrace
                        {
                            Name = staticTrace.Name,
                            YValue = staticTrace.YValue,
                            Colour = staticTrace.Colour
                        });
                    }

                    //Get/Set sensor traces
                    var sensors = new List<SensorChartTrace>();
                    // Only sensors with a known data type become traces. Their newest timestamp
                    // sets latestData for the default range.
                    foreach (var trace in cp.GetSensorTraces())
                    {
                        var profile = sensorProfiles.FirstOrDefault(q => q.Id == trace.Id);
                        if (profile != null && profile.GetDataType() != null)
                        {
                            if (profile.LatestDataTimeStamp != null)
                            {
                                if (profile.LatestDataTimeStamp.Value > latestData)
                                    latestData = profile.LatestDataTimeStamp.Value;
                            }
                            sensors.Add(new SensorChartTrace(trace, profile));
                        }
                    }
                    model.AddSensors(sensors);
                    model.AddAnnotations(textList);

                    // Without stored preferences, the chart shows the seven days up to the newest
                    // data, on the UI thread. For example, newest data at day 10 noon gives a
                    // range from day 3 noon to day 10 noon. With no data timestamps, no range is
                    // set.
                    if (model.Preferences == null && latestData > DateTime.MinValue)
                    {
                        App.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            model.SetXAxisRange(latestData.AddDays(-7), latestData);
                        }));
                    }
                }    
                // Records the chart actually loaded (0 for none). Any failure while saving
                // settings is ignored, so the model is still returned.
                try
                {
                    VelsavelApp.Settings.ActiveChartProfileId = cp != null ? cp.Id : 0;
                    VelsavelApp.Settings.SaveSettings(false);
                }
                catch { }
            }

            // Display empty graph
            if (model == null)
            {
                // Shown when no profile exists, so the plot area still has a model with a
                // localized title.
                model = new ChartModel { Title = L10n.Localize("Chart_EmptyChart", null) };
            }

            return model;
        }

    }
}
