/*
 * Main view model: it initializes VelsavelApp with the database, owns the chart and settings
 * pages, and drives device synchronisation. Devices enter a blocking queue from two sources, the
 * SyncController's DeviceConnected event and a 5-second timer that checks each sync setting's
 * interval. A background loop takes devices one at a time, runs each sync to completion and
 * reports progress through WindowTitle, then refreshes the settings and the chart.
 * AppStartupComplete must be called after construction to load the chart, start the timer and,
 * after 3 seconds, start the queue loop and the controller. Dispose cancels both token sources and
 * waits briefly for running tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Velsavel.Products.AquaflexApp.Windows.Sync;
using Velsavel.Data.Database;
using Velsavel.Data.Sync;
using System.Threading.Tasks;
using Velsavel.Data;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Collections.Concurrent;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp.Models;
using System.Collections;

namespace Velsavel.Products.AquaflexApp.Windows
{
	/// <summary>
	/// Responsible for do the main configuration of the application, controlling the sub views and interects with 
	/// the business logic Velsavel.Products.AquaflexApp.Windows.
	/// </summary>
	public class ApplicationViewModel : ObservableObject, IDisposable
	{
		public AquacomDatabase Database { get { return _database; } }

		public SyncController SyncController { get { return syncController; } }

		public bool DebugEnabled { get { return App.Current.DebugEnabled; } }

		Task _syncQueueTask;

		ICommand _changePageCommand;
		IPageViewModel _currentPageViewModel;
		List<IPageViewModel> _pageViewModels;

		AquacomDatabase _database;

		Task syncCurrentTask;

		Task timerCurrentTask = null;

		SyncController syncController;

		CancellationTokenSource syncCancellationTokenSource;

        CancellationTokenSource timerCancellationTokenSource;

		/// <summary>
		/// Filled by syncController_DeviceConnected from event and timer threads and drained by
		/// SyncListProcessingTask.
		/// </summary>
		BlockingCollection<ISyncDevice> _syncQueue = new BlockingCollection<ISyncDevice>();

		/// <summary>
		/// Period of the timer loop started in AppStartupComplete.
		/// </summary>
		int timerIntervalMs = 5000;

		public ApplicationViewModel(AquacomDatabase database)
		{
			_database = database;

			VelsavelApp.Init(WindowsAppSettings.ApplicationFolder, _database);

			AppLogoSource = Loaders.LoadEmbeddedImageFromVelsavelLib(ViewConstants.IconAquaflexLogoResource);

			VelsavelApp.OnAppStart();
			
			//// Add available pages.
			PageViewModels.Add(chartViewModel = new ChartViewModel());
			PageViewModels.Add(settingsViewModel = new SettingsViewModel());
			// A change of units redraws the chart, passing a null sensor list.
			settingsViewModel.UnitsChanged += (s, e) => RefreshChart();

            // Created here rather than at startup, so Dispose can cancel them even if
            // AppStartupComplete never ran.
            timerCancellationTokenSource = new CancellationTokenSource();
            syncCancellationTokenSource = new CancellationTokenSource();
		}

	    public BitmapImage AppLogoSource { get; private set; }

		string windowTitle = "Aquaflex";

		public string WindowTitle { get { return windowTitle; } set { windowTitle = value; OnPropertyChanged("WindowTitle"); } }

		#region viewmodels and commands

		public ICommand ChangePageCommand
		{
			get
			{
				if (_changePageCommand == null)
				{
					// CanExecute accepts only IPageViewModel parameters, so the cast in
					// ChangeViewModel matches.
					_changePageCommand = new RelayCommand(p => ChangeViewModel((IPageViewModel)p), p => p is IPageViewModel);
				}

				return _changePageCommand;
			}
		}

		public List<IPageViewModel> PageViewModels
		{
			get
			{
				if (_pageViewModels == null)
				{
					_pageViewModels = new List<IPageViewModel>();
				}

				return _pageViewModels;
			}
		}

		public IPageViewModel CurrentPageViewModel
		{
			get
			{
				return _currentPageViewModel;
			}
			set
			{
				if (_currentPageViewModel != value)
				{
					// The old page is deactivated before the new one is activated, so only the
					// current page has IsActivePage true.
					if (_currentPageViewModel != null)
						_currentPageViewModel.IsActivePage = false;
					_currentPageViewModel = value;

					_currentPageViewModel.IsActivePage = true;

					OnPropertyChanged("CurrentPageViewModel");
				}
			}
		}

		ChartViewModel chartViewModel;
		SettingsViewModel settingsViewModel;

		public void AppStartupComplete()
		{
			ChartProfile profile = null;
			// An id of 0 or less, or one with no matching row, leaves profile null for
			// LoadChartProfile.
			if (VelsavelApp.Settings.ActiveChartProfileId > 0)
			{
				using (var conn = VelsavelApp.Current.OpenDbConnection())
				{
					profile = conn.Select<ChartProfile>(q => q.Id == VelsavelApp.Settings.ActiveChartProfileId).FirstOrDefault();
				}
			}
			chartViewModel.LoadChartProfile(profile);

			// Index 0 is the chart page, added first in the constructor.
			CurrentPageViewModel = PageViewModels[0];

			settingsViewModel.Refresh();
			AppTimerTask(timerIntervalMs, timerCancellationTokenSource.Token);

			Task.Delay(3000)
			    .ContinueWith((t1) =>
			    {
			        // _syncQueueTask holds the logging continuation, so it completes only after
			        // any fault is logged; syncController_DeviceConnected starts a new loop once
			        // it sees this task completed.
			        _syncQueueTask = Task.Run(() =>
			        {
			            SyncListProcessingTask(syncCancellationTokenSource.Token);
			        })
			                         .ContinueWith(t =>
			                         {
			                             if (t.IsFaulted)
			                                 Debug.WriteException(t, "Sync queue task");
			                         });

			        //begin the sync watch service
			        syncController = new SyncController(_database);
			        syncController.DeviceConnected += syncController_DeviceConnected;
			        syncController.StartCheck();
			    });
		}

		public void RefreshChart()
		{
			RefreshChart (null);
		}

		public void RefreshChart(IEnumerable<SensorProfile> sensors)
		{
			// Runs on the thread pool so the caller is not blocked.
			Task.Run(() =>
			{
				chartViewModel.OnSyncComplete(sensors);
			});
		}

		public void RefreshSettings()
		{
			Task.Run(() =>
			{
				settingsViewModel.Refresh();
			});
		}

		#endregion

		private void ChangeViewModel(IPageViewModel viewModel)
		{
			// A page model not yet in the list is added, so the lookup below always returns the
			// instance passed in.
			if (!PageViewModels.Contains(viewModel))
				PageViewModels.Add(viewModel);

			CurrentPageViewModel = PageViewModels
				.FirstOrDefault(vm => vm == viewModel);
		}

	    /// <summary>
	    /// Each cycle waits interval ms, checks the sync list, and only then schedules the next
	    /// cycle, so cycles never overlap. After cancellation the delay is cancelled, but the first
	    /// continuation still runs and returns on the token check. Reading t2.Exception marks a
	    /// fault from TimerCheckSyncList as observed, and the loop carries on.
	    /// </summary>
	    private Task AppTimerTask(int interval, CancellationToken cancelToken)
		{
			return timerCurrentTask = Task.Delay(interval, cancelToken)
				.ContinueWith(t1 =>
				{
					if (cancelToken.IsCancellationRequested)
						return;
					TimerCheckSyncList();
				})
				.ContinueWith(t2 =>
				{
					var exception = t2.Exception;

					if (cancelToken.IsCancellationRequested)
						return;
					AppTimerTask(interval, cancelToken);
				});
		}

		private void TimerCheckSyncList()
		{
			// The whole check is skipped while a sync is running, so sync times are not stamped
			// during it.
			if (syncCurrentTask == null || syncCurrentTask.IsCompleted)
			{
				var settings = settingsViewModel.SyncSettings.ToList();
				foreach (var setting in settings)
				{
					// An interval of -1 or less turns off timed sync for that setting.
					if (setting.SyncInterval <= -1)
						continue;

					// A setting never synced uses DateTime.MinValue, so it is always due. For
					// example, with SyncInterval 600 and a last sync 601 s ago, 601 > 600, so it
					// is due.
					var lastSyncTime = setting.SyncTime ?? DateTime.MinValue;

					if ((DateTime.Now - lastSyncTime).TotalSeconds <= setting.SyncInterval)
						continue;

					// The time is stamped before the type check, so a blank or unrecognised type
					// is also treated as synced until its interval passes again.
					setting.SyncTime = DateTime.Now;

					if (string.IsNullOrWhiteSpace(setting.SyncType))
						continue;

					if (setting.SyncType == "SERIAL")
					{
						// Timed syncs go through the same handler as connected devices, sharing
						// its queue and loop-start logic.
						syncController_DeviceConnected(this, new SyncDeviceEventArgs(new SerialPortSyncDevice(setting.Uid)));
					}
					else if (setting.SyncType == "MODBUS2300A8II")
					{
						syncController_DeviceConnected(this, new SyncDeviceEventArgs(new Modbus2300A8IISyncDevice(setting.Uid)));
					}
				}
			}
		}

	    /// <summary>
	    /// Called here only with exitWhenDone false, so the loop runs until the token is cancelled.
	    /// With true, it would end after a wait that took no device.
	    /// </summary>
	    private void SyncListProcessingTask(CancellationToken cancelToken, bool exitWhenDone = false)
		{
			ISyncDevice syncDevice;
			do
			{
				syncDevice = null;

				try
				{
					// Each wait lasts at most 30 s. A cancelled token makes TryTake throw
					// OperationCanceledException, which is caught below so the loop condition can
					// end the loop.
					if (_syncQueue.TryTake(out syncDevice, 30000, cancelToken))
					{
						Debug.Info("Sync: processing device: {0}", syncDevice.Name);

						WindowTitle = L10n.Localize("Connect_SyncStartedFor") + " " + syncDevice.Name + "...";

						if (!syncCancellationTokenSource.IsCancellationRequested)
						{
							syncCurrentTask = syncDevice.StartSync(_database.DatabaseManager, syncCancellationTokenSource.Token)
								.ContinueWith(t1 =>
								{
									// The fault arrives as an AggregateException; its
									// InnerException carries the sync's own message.
									if (t1.IsFaulted) //aggregator exception
									{
										WindowTitle = L10n.Localize("Connect_SyncFailedFor") + " " + syncDevice.Name + ": " + t1.Exception.InnerException.Message;

										Debug.Error("Sync: failed with: {0}", t1.Exception.InnerException.Message);
										Debug.Warning("Sync: failed stack: {0}", t1.Exception.InnerException);
									}
									else
									{
										WindowTitle = L10n.Localize("Connect_SyncCompleteFor") + " " + syncDevice.Name;

										//refresh the settings
										settingsViewModel.Refresh();
										// On success the sync's result is handed to the chart for
										// redrawing.
										chartViewModel.OnSyncComplete(t1.Result);
									}

									if (!timerCancellationTokenSource.IsCancellationRequested)
									{
										// The default title is restored 5 s after the result is
										// shown, unless the timer has been cancelled.
										Task.Delay(5000).ContinueWith(t2 => WindowTitle = L10n.Localize("Label_Aquaflex"));
									}
								});

							try
							{
								// Waiting here makes syncs run one at a time: the next device is
								// not taken until this sync and its continuation finish. Errors
								// are logged instead of ending the loop.
								syncCurrentTask.Wait();
							}
							catch (Exception ex)
							{
								Debug.Error("Sync: failed with: {0}", ex.Message);
							}
						}
					}
				}
				catch (OperationCanceledException)
				{
				}

			} while (!cancelToken.IsCancellationRequested && (!exitWhenDone || syncDevice != null));
		}

		private void syncController_DeviceConnected(object sender, SyncDeviceEventArgs e)
		{
			// Avoids queueing a device that is already waiting, as judged by the queue's Contains.
			if (!_syncQueue.Contains(e.Device))
			{
				if (_syncQueue.TryAdd(e.Device))
					Debug.Info("Sync: added device for processing: {0}", e.Device.Name);
				else
					Debug.Info("Sync: failed to add device for processing: {0}", e.Device.Name);
			}
			
			// The lock lets at most one concurrent event start a new processing loop.
			lock (_syncQueue)
			{
				if (_syncQueueTask == null || _syncQueueTask.IsCompleted)
				{
					_syncQueueTask = Task.Run(() =>
					{
						SyncListProcessingTask(syncCancellationTokenSource.Token);
					})
					.ContinueWith(t =>
								  {
									  if (t.IsFaulted)
										  Debug.WriteException(t, "Sync queue task");
								  });
					Debug.Info("Sync: processing task started for {0}", e.Device.Name);
				}
			}
		}

	    public void Dispose()
	    {
            // Attempt to cancel tasks

            this.syncCancellationTokenSource.Cancel();
            this.timerCancellationTokenSource.Cancel();
            // Each wait is capped at 1 s, so closing is not held up by a stuck sync or timer step.
            if (syncCurrentTask != null && !syncCurrentTask.IsCompleted)
                syncCurrentTask.Wait(1000);

            if (timerCurrentTask != null && !timerCurrentTask.IsCompleted)
                timerCurrentTask.Wait(1000);

            if (syncController != null)
                syncController.Dispose();

            syncCancellationTokenSource.Dispose();
            timerCancellationTokenSource.Dispose();
	    }
	}
}
