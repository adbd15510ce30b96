/*
 * Finds devices that can be synced and reports them through the DeviceConnected and
 * DeviceDisconnected events. USB arrivals and removals from USBDetector are checked against a
 * blocklist, a rejected class and an allow list, and matches are wrapped in UsbSyncDevice. Add and
 * remove events from the static iOSDevice are wrapped in AppleSyncDevice without any filtering.
 * StartCheck runs a one-off search of the Portable Device class on a worker task and raises
 * DeviceConnected for each match. The constructor subscribes to all three sources, and Dispose
 * unsubscribes from them.
 */
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Sync;
using Velsavel.Windows;
using Velsavel.Windows.iOS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velsavel.Products.AquaflexApp.Windows.Sync
{
	public class SyncController : ISyncController 
	{
		/// <summary>
		/// Raised through OnDeviceConnected from USB detector callbacks, iOS events or the
		/// StartCheck task continuation, so handlers should not assume they run on any particular
		/// thread.
		/// </summary>
		public event EventHandler<SyncDeviceEventArgs> DeviceConnected;
		public event EventHandler<SyncDeviceEventArgs> DeviceDisconnected;

		private USBDetector _usbDetector;
		private AquacomDatabase _dataBase;

		/// <summary>
		/// A device must match at least one entry here, via IsInList on its id, name, manufacturer,
		/// description and class GUID, or it is not reported.
		/// </summary>
		UsbDeviceFilterList USBDeviceAllowedList = new UsbDeviceFilterList() {
			new UsbDeviceItem() { Class = @"{eec5ad98-8080-425f-922a-dabf3de3f69a}" },    // Portable Device 
			new UsbDeviceItem() { Class = @"{36fc9e60-c465-11cf-8056-444553540000}", Manu="Apple*" },    // Universal Serial Bus Controller, look for Apple devices only 
		};

		/// <summary>
		/// Checked before the allow list, so a match here vetoes the device. For example, an Apple
		/// portable device is dropped here and is reported only through the iOS events, as an
		/// AppleSyncDevice.
		/// </summary>
		UsbDeviceFilterList USBDeviceBlackList = new UsbDeviceFilterList() {
			new UsbDeviceItem() { Class = @"{eec5ad98-8080-425f-922a-dabf3de3f69a}", Manu="ADATA*" },
			new UsbDeviceItem() { Class = @"{eec5ad98-8080-425f-922a-dabf3de3f69a}", Manu="Apple*" },    // The phone appears as a serial device before it is locked
			new UsbDeviceItem() { Class = @"{eec5ad98-8080-425f-922a-dabf3de3f69a}", Manu="Hitachi*" },   // Some Hitachi device 
			new UsbDeviceItem() { Id = @"USB\VID_05AC&PID_12AB&MI_00\0" },                                // Apple Network Adapter 
		};

		public SyncController(AquacomDatabase db)
		{
			_dataBase = db;
			_usbDetector = new USBDetector();
			_usbDetector.DeviceArrived += _usbDetector_DeviceArrived;
			_usbDetector.DeviceRemoved += _usbDetector_DeviceRemoved;
			iOSDevice.DeviceAddRemove += iOSDevice_DeviceAddRemove;
			// Assigns a static handler that only logs, replacing any handler set earlier.
			iOSDevice.ExceptionHandler = new iOSDeviceExceptionHandlerFunc(ex => { Debug.Info("SyncController: iOSDevice exception: {0}", ex.Message); });
		}

		/// <summary>
		/// Unsubscribing from the static DeviceAddRemove event matters because that event would
		/// otherwise keep a reference to this controller and keep calling it.
		/// </summary>
		public void Dispose()
		{
			_usbDetector.DeviceArrived -= _usbDetector_DeviceArrived;
			_usbDetector.DeviceRemoved -= _usbDetector_DeviceRemoved;
			iOSDevice.DeviceAddRemove -= iOSDevice_DeviceAddRemove;

			_usbDetector.Dispose();
		}

		/// <summary>
		/// Static and independent of any controller instance; calls AlterTable for the SyncSetting
		/// table on a fresh connection.
		/// </summary>
		public static void CheckDatabase(Velsavel.Data.Database.AquacomDatabase adb)
		{
			using(var db = adb.DatabaseManager.OpenConnection()) {
				db.AlterTable<Velsavel.Data.Types.SyncSetting>(adb.DatabaseManager);
			}
		}

		private void OnDeviceConnected(ISyncDevice device)
		{
			Debug.Info("SyncController: connected device: {0} {1}", device.Manufacturer, device.Name);
			if(DeviceConnected != null) DeviceConnected(this, new SyncDeviceEventArgs(device));
		}

		private void OnDeviceDisconnected(ISyncDevice device)
		{
			if(DeviceDisconnected != null) DeviceDisconnected(this, new SyncDeviceEventArgs(device));
		}

		/// <summary>
		/// Fire-and-forget: the result is not awaited, and a failed search is only logged with the
		/// message of the first inner exception.
		/// </summary>
		public void StartCheck()
		{
			FindSyncDevices().ContinueWith(t => {
				if(!t.IsFaulted) {
					foreach(ISyncDevice device in t.Result) {
						OnDeviceConnected(device);
					}
				} else {
					Debug.Error("SyncController: device search failed: {0}", t.Exception.InnerException.Message);
				}
			});
		}
		
		/// <summary>
		/// Scans only the Portable Device class, so Apple phones, which that class's blocklist
		/// entry rejects, never come from here; they arrive only through the iOS add events.
		/// </summary>
		public Task<IEnumerable<ISyncDevice>> FindSyncDevices()
		{
			return Task.Run(() => {
				List<ISyncDevice> device = new List<ISyncDevice>();

				// search for USB Portable devices
				foreach(USBDeviceEventArgs de in USBDetector.SearchForDeviceClass(@"{eec5ad98-8080-425f-922a-dabf3de3f69a}")) {
					if(ApplyUSBFilters(de)) {
						device.Add(new UsbSyncDevice(de));
					}
				}

				return (IEnumerable<ISyncDevice>)device;
			});
		}

		/// <summary>
		/// Order matters: blocklist first, then any USB controller class, then the allow list. A
		/// device passes only if it clears all three checks.
		/// </summary>
		private bool ApplyUSBFilters(USBDeviceEventArgs e)
		{
			if(USBDeviceBlackList.IsInList(e.DeviceId, e.Name, e.Manufacturer, e.Description, e.ClassGuid)) {
				return false;
			}

			// Universal Serial Bus Controller 			{36FC9E60-C465-11CF-8056-444553540000} - ignored, too many things match 
			if((e.ClassGuid ?? "").Contains("{36fc9e60-c465-11cf-8056-444553540000}")) {
				return false;
			}

			if(!USBDeviceAllowedList.IsInList(e.DeviceId, e.Name, e.Manufacturer, e.Description, e.ClassGuid)) {
				return false;
			}

			return true;
		}

		private void _usbDetector_DeviceArrived(object sender, USBDeviceEventArgs e)
		{
			if(!ApplyUSBFilters(e)) {
				Debug.Info("SyncController: usb filtered device ignored: {0}", e.Name);
				return;
			}
			OnDeviceConnected(new UsbSyncDevice(e));
		}

		/// <summary>
		/// Repeats the checks from ApplyUSBFilters inline, so any change to the filters must be
		/// made in both places.
		/// </summary>
		private void _usbDetector_DeviceRemoved(object sender, USBDeviceEventArgs e)
		{
			if(USBDeviceBlackList.IsInList(e.DeviceId, e.Name, e.Manufacturer, e.Description, e.ClassGuid)) { return; }
			if((e.ClassGuid ?? "").Contains("{36fc9e60-c465-11cf-8056-444553540000}")) {
				return;
			}
			if(USBDeviceAllowedList.IsInList(e.DeviceId, e.Name, e.Manufacturer, e.Description, e.ClassGuid)) {
				OnDeviceDisconnected(new UsbSyncDevice(e));
			}
		}

		/// <summary>
		/// Each event builds a new AppleSyncDevice with an empty Uuid, so a removed device is never
		/// the same instance as the one reported as connected.
		/// </summary>
		private void iOSDevice_DeviceAddRemove(object sender, iOSDeviceEventArgs e)
		{
			if(e.EventType == iOSDeviceEventType.Add) {
				OnDeviceConnected(new AppleSyncDevice(e.Device));
			} else if(e.EventType == iOSDeviceEventType.Remove) {
				OnDeviceDisconnected(new AppleSyncDevice(e.Device));
			}
		}
	}
}
