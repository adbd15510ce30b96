/*
 * Downloads logged data from an Aquaflex sensor reached through a serial port, accepting SI.95 and
 * SI.162 connectors. DoSync loads SerialPortPreferences and returns when the sync interval is
 * zero. Otherwise it opens the port, connects and wakes the product, and looks up the stored
 * profile for the product serial. The download starts from that profile's latest timestamp, or
 * from the sync-period limit. While the download runs, the progress handler stores each data block
 * as it arrives. DoSync then returns the profile and saves the attempt time and any error message
 * in the sync setting.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Sync;
using Velsavel.Data.Types;
using Velsavel.Data;
using Velsavel.Products.AquaflexApp.Windows;
using System.Threading.Tasks;
using System.Threading;
using Velsavel.Products.SI95;
using Velsavel.Products;
using Velsavel.Products.SI162;

namespace Velsavel.Products.AquaflexApp.Windows.Sync
{
	public class SerialPortSyncDevice : SyncDevice
	{
		public class SerialPortPreferences : SyncSetting.SyncSettingPrefs
		{
			public int Buad { get; set; }

			public string PortName { get; set; }
		}
		
		public const string Aquaflex_MobileFileName = "SIData";

		public const string Aquaflex_MobileFileExt = "db3";

		public const string SyncType = "SERIAL";
		
		public string Path { get; private set; }

		/// <summary>
		/// Default constructor
		/// </summary>
		public SerialPortSyncDevice (string uid)
		{
			// Name is the uid with every occurrence of SyncType removed.
			Name = uid.Replace(SyncType, "");
			Uuid = uid;
		}

		protected override List<SensorProfile> DoSync (Velsavel.Data.IDbManager dbManager, CancellationToken cancelToken)
		{
			// Variable to hold new or updated sensor profiles
			var syncedProfiles = new List<SensorProfile>();

			// Load the settings from the database
			SyncSetting syncSetting;
			SerialPortPreferences prefs;
			using (var db = dbManager.OpenConnection())
			{
				// Load the settings from the database
				syncSetting = LoadOrCreateSyncSetting (db, SyncType, this.Uuid);
				prefs = syncSetting.GetPreferences<SerialPortPreferences>();
				if (prefs == null)
				{
					prefs = new SerialPortPreferences ();
				}
			}
			
			// Check if we need to sync
			if (syncSetting.SyncInterval == 0) 
			{
				// An interval of zero turns syncing off, and the setting is left unsaved.
				return syncedProfiles;
			}
		
			// Open the serial port

			try
			{
				var timestamp = DateTime.Now.ToUniversalTime ();
				// Used as the download start only when no stored timestamp exists; a
				// SyncPeriodSeconds of 3600 starts one hour back, while 0 or less goes back 5·365
				// days.
				var syncTimeLimit = timestamp.AddSeconds 
				(
					syncSetting.SyncPeriodSeconds > 0 
					? -syncSetting.SyncPeriodSeconds 
					: (-86400 * 365 * 5) /* default to 5 years */
				);

				if (string.IsNullOrWhiteSpace (prefs.PortName))
				{
					throw new SyncDeviceException (this, "Serial port is blank");
				}

				// SerialPort disposes
				using (var serialPort = new SerialPort (prefs.PortName, prefs.Buad, Parity.None, 8, StopBits.One))
				{
					// Open the serial port
					serialPort.Open ();

					// Product connector disposes
					using (var connector = serialPort.ConnectToVelsavelProduct ())
					{
					// Connect the product
					connector.ConnectProduct ();

					// Only the two known connector types are woken; any other type throws, and the
					// catch below records it as the SyncResult.
					if(connector is SI95ProductConnector)
					{
						(connector as SI95ProductConnector).WakeSensor();
					}
					else if(connector is SI162ProductConnector)
					{
						if((connector as SI162ProductConnector).WakeSensor())
						{
						}
					}
					else
					{
						throw new System.Exception("Unknown sensor connected");
					}

					DateTime? localLast;
					SensorProfile profile;

					using (var db = dbManager.OpenConnection())
					{
						// See what the most recent records downloaded
						profile = db.Select<SensorProfile>(q => q.Uid == connector.ProductSerial).FirstOrDefault();
						// The stored latest timestamp makes the download incremental; null falls
						// back to syncTimeLimit.
						localLast = profile != null ? profile.LatestDataTimeStamp : null;
					}

					// Download the latest data from the sensor
					var dataCollection = DownloadDataFromConnector (connector, localLast ?? syncTimeLimit);

					var profiles = dataCollection.Keys.Where(q=>q.Uid == connector.ProductSerial);
					
					if(profiles.Count() > 0)
					{
						// The stored profile is preferred, and only its LatestDataTimeStamp is
						// taken from the downloaded profile, which the progress handler has
						// already refreshed from the database.
						profile = profile ?? profiles.First();
						profile.LatestDataTimeStamp = profiles.First().LatestDataTimeStamp;
					}
						
					syncedProfiles.Add (profile);
					}
				}

				syncSetting.SyncTime = DateTime.Now;
				prefs.SyncResult = "";
			}
			catch (System.Exception ex)
			{
				// Errors from the port, the connector or the download are recorded here instead of
				// being thrown.
				syncSetting.SyncTime = DateTime.Now;
				prefs.SyncResult = ex.Message;
			}

			// Cancellation is checked only after the download, so a cancelled sync does not save
			// the setting.
			if (cancelToken.IsCancellationRequested)
			{
				throw new TaskCanceledException();
			}

			using (var db = dbManager.OpenConnection()) 
			{
				syncSetting.SetPreferences<SerialPortPreferences>(prefs);
				syncSetting.Modified = DateTime.Now;
				db.Save (syncSetting, false);
			}

			return syncedProfiles;
		}

		/// <summary>
		/// Returns null for any other connector type, but DoSync has already thrown for those
		/// before it gets here.
		/// </summary>
		SensorDataCollection DownloadDataFromConnector(IProductConnector connector, DateTime? from, DateTime? to = null)
		{
			if (connector is SI95ProductConnector) {
				return DownloadDataFromSI95(connector as SI95ProductConnector, from, to);
			} else if (connector is SI162ProductConnector) {
				return DownloadDataFromSI162(connector as SI162ProductConnector, from, to);
			}

			return null;
		}

		/// <summary>
		/// The handler is attached only for the length of one download; the finally block removes
		/// it even on failure, so repeated syncs do not stack handlers.
		/// </summary>
		SensorDataCollection DownloadDataFromSI95(SI95ProductConnector connector, DateTime? from = null, DateTime? to = null)
		{
			// Attach progress notifier
			connector.OnDownloadProgressChanged += DownloadDataConnectorDownloadProgressChanged;

			try
			{
				return connector.DownloadData (from, to);
			}
			finally
			{
				// No more progress notifications
				connector.OnDownloadProgressChanged -= DownloadDataConnectorDownloadProgressChanged;
			}
		}

		SensorDataCollection DownloadDataFromSI162(SI162ProductConnector connector, DateTime? from = null, DateTime? to = null)
		{
			// Attach progress notifier
			connector.OnDownloadProgressChanged += DownloadDataConnectorDownloadProgressChanged;

			try
			{
				return connector.DownloadData (from, to);
			}
			finally
			{
				// No more progress notifications
				connector.OnDownloadProgressChanged -= DownloadDataConnectorDownloadProgressChanged;
			}
		}

		/// <summary>
		/// Always clears Cancel so the download goes on. Only block events carry data, and each
		/// block is saved through its own connection as it arrives.
		/// </summary>
		void DownloadDataConnectorDownloadProgressChanged (object sender, Velsavel.Products.DownloadProgressEventArgs e)
		{
			e.Cancel = false;

			if (!(e is Velsavel.Products.DownloadBlockProgressEventArgs))
				return;

			var dataCollection = (e as Velsavel.Products.DownloadBlockProgressEventArgs).BlockSensorDataCollection;

			// Save data back to local app database
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				foreach (var profile in dataCollection.Keys) {
					var dataList = dataCollection [profile];
					if (dataList.Count == 0)
						continue;

					// Check if the sensor exists
					var profileSave = db.Select<SensorProfile> (q => q.Uid == profile.Uid).FirstOrDefault ();
					if (profileSave == null) 
					{
						// A new profile's name depends on the connector type, but both types use
						// AquaflexData as the data type.
						if (sender is SI95ProductConnector)
						{
							profileSave = new SensorProfile
							{
								Uid = profile.Uid,
								Created = DateTime.Now,
								Name = string.Format("Aquaflex SI.95 {0}", profile.Uid),
								DataType = typeof(AquaflexData).FullName,
							};

							db.Save (profileSave, false);
						}
						else if (sender is SI162ProductConnector)
						{
							profileSave = new SensorProfile
							{
								Uid = profile.Uid,
								Created = DateTime.Now,
								Name = string.Format("Aquaflex SI.162 {0}", profile.Uid),
								DataType = typeof(AquaflexData).FullName,
							};

							db.Save (profileSave, false);
						}
					}

					// A sender of any other type leaves profileSave null, and the return ends
					// handling of the whole block, not just this profile.
					if (profileSave == null)	// Unknown
						return;

					// Save the data
					db.InsertSensorData (profileSave, dataCollection [profile]);
					db.Save (profileSave, false);

					// Copying the stored values back is what lets DoSync read the updated
					// LatestDataTimeStamp from the downloaded collection.
					profile.Id = profileSave.Id;
					profile.Name = profileSave.Name;
					profile.LatestDataTimeStamp = profileSave.LatestDataTimeStamp;
				}
			}
		}
	}
}
