using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Sync;
using Velsavel.Data.Types;
using Velsavel.Windows;
using Velsavel.Windows.iOS;
using Velsavel.Windows.PortableDevice;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Windows.Sync
{
	public class AppleSyncDevice : SyncDevice
	{
		public class AppleDevicePreferences : SyncSetting.SyncSettingPrefs
		{
		}

		// iOS device
		public const string Aquaflex_MobileFileName = @"SIData";
		public const string Aquaflex_MobileFileExt = "db3";
		public const string SyncType = @"USBIOS";

		public iOSDevice iOSDevice { get; private set; }

		public AppleSyncDevice(iOSDevice device)
		{
			// Every AppleSyncDevice passes this same empty Uuid with the same SyncType to
			// LoadOrCreateSyncSetting, so all of them load one shared SyncSetting.
			Uuid = string.Empty;
			this.iOSDevice = device;
			Name = device.DeviceName;
			Manufacturer = "Apple";
			Description = string.Empty;
			Class = string.Empty;
		}

		protected override List<SensorProfile> DoSync(IDbManager dbManager, CancellationToken cancelToken)
		{
			List<SensorProfile> newprofiles = new List<SensorProfile>();

			SyncSetting sync;
			AppleDevicePreferences prefs;
			using(var db = dbManager.OpenConnection()) {
				sync = LoadOrCreateSyncSetting(db, SyncType, this.Uuid);
				prefs = sync.GetPreferences<AppleDevicePreferences>();
				if(prefs == null) {
					prefs = new AppleDevicePreferences();
				}
			}
			
			// A SyncInterval of 0 turns syncing off; the device is never opened and the list comes
			// back empty.
			if(sync.SyncInterval == 0) return newprofiles;
			
			string mtpDatabasePath = null;
			bool unlocked = false;
			// Allows at most four attempts. The lock and trust-dialog handlers set this to 0, so
			// the --tries check ends the loop at once.
			int tries = 4;
			
			do {
				if(cancelToken.IsCancellationRequested) throw new TaskCanceledException();
				
				iOSHouseArrest houseArrest = null;
				
				try {
					// it is not locked, just download the file
					houseArrest = iOSDevice.OpenApp("com.velsavelahead.aquifer");
					
					IEnumerable<string> files = houseArrest.ListDocuments();
					string dbPath = files.FirstOrDefault(q => q.Contains(Aquaflex_MobileFileName + "." + Aquaflex_MobileFileExt));
					
					if(dbPath != null) {
						// copy database from phone to a local file
						string tempname = GetTempPath();
						using(var mobileDbStream = houseArrest.OpenFile(dbPath)) {
							using(FileStream tempStream = File.Open(tempname, FileMode.Create)) {
								mobileDbStream.CopyTo(tempStream);
							}
						}
						mtpDatabasePath = tempname;
					}
					// Set even when no database file was listed, because a retry would not change
					// that; the empty path is reported as "not found" below.
					unlocked = true;
				} catch(iOSPasswordException) {
					// phone is locked, we can't access its file system, no point in retrying
					tries = 0;
				} catch(iOSDialogException) {
					// phone is showing the trust dialog, we can't access its file system, no point in retrying
					tries = 0;
				} catch {
					// access failed, keep trying
					// retry after pause, maybe they have unlocked the screen
					System.Threading.Thread.Sleep(2000);
				} finally {
					// Runs on every attempt, including failed ones, so each retry opens a fresh
					// house-arrest session.
					if(houseArrest != null) houseArrest.Dispose();
				}

				if(unlocked) break;	// stop retrying
				
			} while(--tries > 0);

			if(cancelToken.IsCancellationRequested) throw new TaskCanceledException();

			// wait for file-copy operations to clean up before trying to download the file
			System.Threading.Thread.Sleep(2000);

			if(string.IsNullOrEmpty(mtpDatabasePath)) {
				throw new SyncDeviceException(this, "Aquaflex database not found");
			}
			
			try {
				DateTime toDate = DateTime.Now.ToUniversalTime();
				// 157680000 seconds is 5 × 365 × 86400, five years back when no period is set.
				DateTime fromDate = toDate.AddSeconds(sync.SyncPeriodSeconds > 0 ? -sync.SyncPeriodSeconds : -157680000);

				SyncDeviceDatabase(dbManager, new SQLiteNetDbManager(mtpDatabasePath), sync, fromDate, toDate, cancelToken);

				sync.SyncTime = DateTime.Now;
				prefs.SyncResult = "";
			} catch(Exception e) {
				sync.SyncTime = DateTime.Now;
				prefs.SyncResult = e.Message;
			} finally {
				// remove any temporary files and directories
				File.Delete(mtpDatabasePath);
			}

			if(cancelToken.IsCancellationRequested) throw new TaskCanceledException();

			// update SyncSetting
			using(var db = dbManager.OpenConnection()) {
				sync.SetPreferences<AppleDevicePreferences>(prefs);
				sync.Modified = DateTime.Now;
				db.Save(sync);
			}

			return newprofiles;
		}

		protected string GetTempPath()
		{
			return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		}

	}
}
