/*
 * Syncs an MTP portable device by copying its SIData database into a temporary file and passing
 * that file to SyncDeviceDatabase. DoSync loads or creates the SyncSetting keyed by "USBMTP" and
 * the device id, and returns at once when SyncInterval is 0. It then probes the device with
 * Connect and Disconnect until the device responds. Next it tries the file location remembered
 * from the last sync, and falls back to a recursive scan from the DEVICE root. Each device
 * operation is bracketed by Connect and Disconnect. The outcome text and the file that was found
 * are saved back to the SyncSetting.
 */
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Sync;
using Velsavel.Data.Types;
using Velsavel.Windows;
using Velsavel.Windows.PortableDevice;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Windows.Sync
{
	public class UsbSyncDevice : SyncDevice
	{
		/// <summary>
		/// Stored per device in SyncSetting. The direct lookup is tried only when both FileId and
		/// FileName are non-empty.
		/// </summary>
		public class MTPDevicePreferences : SyncSetting.SyncSettingPrefs
		{
			// MTP device
			public string FileId { get; set; }
			public string FileName { get; set; }
		}

		// MTP device
		public const string Aquaflex_MobileFileName = @"SIData";
		public const string Aquaflex_MobileFileExt = "db3";
		public const string SyncType = @"USBMTP";

		public string Path { get; private set; }

		public UsbSyncDevice(USBDeviceEventArgs e)
		{
			// The device id keys both the SyncSetting row and the PortableDevice connection.
			Uuid = e.DeviceId;
			Path = e.Path;
			Name = e.Name;
			Manufacturer = e.Manufacturer;
			Description = e.Description;
			Class = e.ClassGuid;
		}

		protected override List<SensorProfile> DoSync(IDbManager dbManager, CancellationToken cancelToken)
		{
			List<SensorProfile> newprofiles = new List<SensorProfile>();

			SyncSetting sync;
			MTPDevicePreferences prefs;
			using(var db = dbManager.OpenConnection()) {
				sync = LoadOrCreateSyncSetting(db, SyncType, this.Uuid);
				prefs = sync.GetPreferences<MTPDevicePreferences>();
				if(prefs == null) {
					prefs = new MTPDevicePreferences();
				}
			}
			
			// A SyncInterval of 0 disables sync for this device, and an empty list is returned.
			if(sync.SyncInterval == 0) return newprofiles;
			
			string mtpDatabasePath = null;
			PortableDeviceFile mtpDatabaseFile = null;

			PortableDevice pd = new PortableDevice(Uuid);

			// Because of the pre-decrement in the loop condition, this gives at most 20 attempts,
			// with a 500 ms pause after each failure.
			int tries = 20;
			bool unlocked = false;

			do {
				try {
					pd.Connect();
					pd.Disconnect();
					unlocked = true;
				} catch {
					System.Threading.Thread.Sleep(500);
				}
				if(cancelToken.IsCancellationRequested) throw new TaskCanceledException();
				if(unlocked) break;
			} while(--tries > 0);

			if(!unlocked) {
				throw new SyncDeviceException(this, "Device failed to be read after 5 seconds");
			}

			// Look-up the database file using the Id
			if(!string.IsNullOrEmpty(prefs.FileId) && !string.IsNullOrEmpty(prefs.FileName)) {
				try {
					PortableDeviceFile f = new PortableDeviceFile(prefs.FileId, prefs.FileName);
					string tempname = GetTempPath();
					pd.Connect();
					pd.DownloadFile(f, tempname);
					mtpDatabasePath = tempname;
					mtpDatabaseFile = f;
				} catch {
				} finally {
					pd.Disconnect();
				}
			}

			// Otherwise, scan for the database named 'SIData.db3'
			if(string.IsNullOrEmpty(mtpDatabasePath)) {
				// The scan already requires names starting with SIData inside folders starting
				// with Aquaflex; this filter narrows the result to names starting with SIData.db3.
				IEnumerable<PortableDeviceFile> files = ScanMTPDeviceForDatabase(pd)
					.Where(f => f.Name.StartsWith(Aquaflex_MobileFileName + "." + Aquaflex_MobileFileExt));
				if(files.Count() > 0) {
					try {
						PortableDeviceFile f = files.FirstOrDefault();
						string tempname = GetTempPath();
						pd.Connect();
						pd.DownloadFile(f, tempname);
						mtpDatabasePath = tempname;
						mtpDatabaseFile = f;
					} catch(Exception e) {
						// Unlike the cached lookup, a download failure here ends the sync with an
						// exception.
						throw new SyncDeviceException(this, string.Format("Aquaflex database download failed: {0}", e.Message));
					} finally {
						pd.Disconnect();
					}
				}
			}

			if(string.IsNullOrEmpty(mtpDatabasePath)) {
				throw new SyncDeviceException(this, "Aquaflex database not found");
			}
			
			// Errors from SyncDeviceDatabase are not rethrown; they are stored in SyncResult and
			// saved, and SyncTime is updated either way.
			try {
				DateTime toDate = DateTime.Now.ToUniversalTime();
				// A SyncPeriodSeconds of 86400 reads the last day, for example; zero or a negative
				// value uses the fixed fallback window.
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
				// Remembers the file just read so the next DoSync can download it directly and
				// skip the scan.
				prefs.FileId = mtpDatabaseFile != null ? mtpDatabaseFile.Id : null;
				prefs.FileName = mtpDatabaseFile != null ? mtpDatabaseFile.Name : null;
				sync.SetPreferences<MTPDevicePreferences>(prefs);
				sync.Modified = DateTime.Now;
				db.Save(sync);
			}

			return newprofiles;
		}

		private IEnumerable<PortableDeviceFile> ScanMTPDeviceForDatabase(string dName, string deviceId)
		{
			PortableDevice device = new PortableDevice(deviceId);
			return ScanMTPDeviceForDatabase(device);
		}
		
		/// <summary>
		/// Starts listing from the root folder, with id and name "DEVICE". Any error is rethrown as
		/// a SyncDeviceException, and the device is always disconnected afterwards.
		/// </summary>
		private IEnumerable<PortableDeviceFile> ScanMTPDeviceForDatabase(PortableDevice device)
		{
			List<PortableDeviceFile> dblist = new List<PortableDeviceFile>();
			try {
				device.Connect();
				PortableDeviceFolder folder = device.GetContents(new PortableDeviceFolder("DEVICE","DEVICE"));
				
				dblist.AddRange(ScanFolderForDatabaseFile(folder));
			} catch(Exception e) {
				throw new SyncDeviceException(this, string.Format("Aquaflex database search failed: {0}", e.Message));
			} finally {
				device.Disconnect();
			}
			return dblist;
		}
		
		/// <summary>
		/// Depth-first search. A file matches only if its own parent folder's name starts with
		/// Aquaflex, so Aquaflex/SIData.db3 matches but Documents/SIData.db3 does not.
		/// </summary>
		private PortableDeviceFile[] ScanFolderForDatabaseFile(PortableDeviceFolder folder)
		{
			List<PortableDeviceFile> dblist = new List<PortableDeviceFile>();

			foreach(PortableDeviceObject obj in folder.Files) {
				if(obj is PortableDeviceFolder) {
					dblist.AddRange(ScanFolderForDatabaseFile(obj as PortableDeviceFolder));
				} else if(obj is PortableDeviceFile) {
					PortableDeviceFile f = obj as PortableDeviceFile;
					if(f.Name.StartsWith(Aquaflex_MobileFileName) && folder.Name.StartsWith("Aquaflex")) {
						dblist.Add(f);
					}
				}
			}
			return dblist.ToArray();
		}


		/// <summary>
		/// Returns only a random name in the temporary folder; the file is created later when the
		/// download writes to it.
		/// </summary>
		protected string GetTempPath()
		{
			return System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
		}
	}
}
