/*
 * Polls a Modbus RTU device over a serial port once per sync. It reads eleven input registers
 * starting at address 0 and turns each configured channel into an analog or Aquaflex sensor
 * reading. DoSync loads ModbusPreferences from the stored sync setting and returns early when the
 * sync interval is zero. Otherwise it sends one read request, checks the status word in register
 * 10 for per-channel faults, and builds one data point per channel Uid. SaveDataCollection writes
 * those points to the app database, creating any missing profiles. DoSync then stores the attempt
 * time and any error message in the setting, unless cancellation was requested.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Sync;
using Velsavel.Data.Types;
using Velsavel.Data;
using System.Threading.Tasks;
using System.Threading;

using Velsavel.Protocols.Modbus;

namespace Velsavel.Products.AquaflexApp.Windows.Sync
{
	public class Modbus2300A8IISyncDevice : SyncDevice
	{
			public const string SyncType = "MODBUS2300A8II";
		
		public class ModbusPreferences : SyncSetting.SyncSettingPrefs
		{
			public class ModbusPreferencesRegister
			{
				public string Uid { get; set; }

				public int Number { get; set; }

				public ModbusPreferencesSensorType SensorType { get; set; }
			}

			/// <summary>
			/// Disabled channels are skipped, Analog stores the raw register value, and the three
			/// Aquaflex types convert a 4 to 20 mA reading into temperature or moisture.
			/// </summary>
			public enum ModbusPreferencesSensorType
			{
					Disabled, Analog, AquaflexT, AquaflexMSand, AquaflexMClay
			}

			/// <summary>
			/// Baud rate for the port, which is always opened with 8 data bits, no parity and one
			/// stop bit.
			/// </summary>
			public int Buad { get; set; }

			public string PortName { get; set; }

			/// <summary>
			/// Slave address, cast to a byte when the request is built, so only its low 8 bits are
			/// sent.
			/// </summary>
			public int Address { get; set; }

			/// <summary>
			/// Each entry maps an input channel Number (1 to 8) to a sensor Uid; entries that share
			/// a Uid share one profile and one data point.
			/// </summary>
			public List<ModbusPreferencesRegister> Registers { get; set; }

			public ModbusPreferences()
			{
				Registers = new List<ModbusPreferencesRegister>();
			}
		}
		
		public string Path { get; private set; }

		/// <summary>
		/// When true, channels whose status bits report open wire (1) or over range (3) are
		/// skipped; nothing in this class sets it to false.
		/// </summary>
		bool	_ignoreFaultyInputs = true;
	
		/// <summary>
		/// Default constructor
		/// </summary>
		public Modbus2300A8IISyncDevice(string uid)
		{
			// Name is the uid with every occurrence of SyncType removed, so "MODBUS2300A8II01"
			// becomes "01".
			Name = uid.Replace(SyncType, "");
			Uuid = uid;
		}

		protected override List<SensorProfile> DoSync (Velsavel.Data.IDbManager dbManager, CancellationToken cancelToken)
		{
			// Variable to hold new or updated sensor profiles
			var syncedProfiles = new List<SensorProfile>();

			// Load the settings from the database
			SyncSetting syncSetting;
			ModbusPreferences prefs;
			using (var db = dbManager.OpenConnection())
			{
				// Load the settings from the database
				syncSetting = LoadOrCreateSyncSetting (db, SyncType, this.Uuid);
				prefs = syncSetting.GetPreferences<ModbusPreferences>();
				if (prefs == null)
				{
					prefs = new ModbusPreferences ();
				}
			}
			
			// Check if we need to sync
			if (syncSetting.SyncInterval == 0) 
			{
				// An interval of zero turns syncing off, so nothing is read and the setting is not
				// saved again.
				return syncedProfiles;
			}
		
			// Open the serial port

			try
			{
				var timestamp = DateTime.Now.ToUniversalTime ();
				var syncTimeLimit = timestamp.AddSeconds 
				(
					syncSetting.SyncPeriodSeconds > 0 
					? -syncSetting.SyncPeriodSeconds 
					: (-86400 * 365 * 5) /* default to 5 years */
				);

				// Throwing inside the try means a blank port ends up as the SyncResult message
				// rather than escaping DoSync.
				if (string.IsNullOrWhiteSpace (prefs.PortName))
				{
					Debug.Error ("Modbus2300A8II serial port is blank");
					throw new SyncDeviceException (this, "Serial port is blank");
				}

				using (var serialPort = new SerialPort (prefs.PortName, prefs.Buad, Parity.None, 8, StopBits.One))
				{
					// Open the serial port
					serialPort.Open ();

					// The timestamp is rounded down to a multiple of 60, for example 125 becomes
					// 120, and every channel in this poll shares it.
					var now = Velsavel.VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(DateTime.UtcNow);
					var rem = now % 60;
					now = now - rem;
					
					// Try to talk
					var response = serialPort.SendModbus (ModbusRTUPacket.CreateReadAnalogInputRegs ((byte)prefs.Address, 0, 11), 500);
					// One request reads registers 0 to 10 with a 500 timeout; a null reply means
					// the device did not answer in time.
					if (response == null)
					{
						Debug.Error ("Modbus2300A8II # {0} did not respond", prefs.Address);
						throw new SyncDeviceException (this, "Device did not respond");
					}

					var regs = response.PayloadToShort ();
					// Register 0 holds two packed bytes, registers 1 to 8 hold the channel values
					// and register 10 holds the status word, so anything shorter than 11 is
					// unusable.
					if (regs == null || regs.Length < 11)
					{
						Debug.Error ("Modbus2300A8II # {0} incomplete reponse", prefs.Address);
						throw new SyncDeviceException (this, "Incomplete reponse");
					}

					var status = (ushort)regs [10];

					var md = (byte)(regs [0] >> 8);
					var lp = (byte)(regs [0] & 0xff);

					// Parse the data
					var dataCollection = new SensorDataCollection();

					foreach (var reg in prefs.Registers)
					{
						// Ignore if disabled
						if (reg.SensorType == ModbusPreferences.ModbusPreferencesSensorType.Disabled)
						{
							continue;
						}

						if (string.IsNullOrWhiteSpace (reg.Uid)) 
						{
							Debug.Error ("Modbus2300A8II # {0} invalid Uid", reg.Number);
							continue;
						}

						if (reg.Number < 1 || reg.Number > 8)
						{
							Debug.Error ("Modbus2300A8II # {0} invalid", reg.Number);
							continue;
						}


						// Each channel owns two status bits starting at bit 2(n-1); for channel 3
						// the shift is 4, so a status of 0x0010 gives 1, an open wire. A value of
						// 2 is not treated as a fault and the channel is read.
						var inputStatus = (status >> (reg.Number - 1) * 2) & 0x03;
						if (inputStatus != 0)
						{
							if (inputStatus == 0x01 && _ignoreFaultyInputs)	// Open wire
							{
								Debug.Error ("Modbus2300A8II # {0} open circuit", reg.Number);
								continue;
							}
							if (inputStatus == 0x03 && _ignoreFaultyInputs)	// Over range
							{
								Debug.Error ("Modbus2300A8II # {0} over range", reg.Number);
								continue;
							}
						}						

						// Find profile if it exists, this will work even if we only have 
						// one profile in the list
						var profile = dataCollection.Keys.FirstOrDefault (q => q.Uid == reg.Uid);

						// Convert to value
						switch (reg.SensorType)
						{
							// The profile and its single data point are created only once per Uid,
							// so a later channel with the same Uid overwrites Value.
							case ModbusPreferences.ModbusPreferencesSensorType.Analog:
							{
								// Setup profile
								if (profile == null) 
								{
									profile = new SensorProfile { Created = DateTime.Now, DataType = typeof(AnalogData).FullName, Uid = reg.Uid, Name = string.Format ("Modbus2300A8II Analog {1}", prefs.Address, reg.Uid), };
									dataCollection [profile] = new List<ISensorData> ();
								}
								// Create data if not setup already
								if (dataCollection [profile].Count == 0) 
								{
									dataCollection [profile].Add (new AnalogData () { Timestamp = now, SensorUid = reg.Uid });
								}

								// Convert
								var data = dataCollection [profile].FirstOrDefault () as AnalogData;
								// The channel number indexes the register array directly, because
								// register 0 is not a channel value.
								var value = regs [reg.Number];
								data.Value = value;

								break;
							}
							// All three Aquaflex types share one AquaflexData point per Uid, so a
							// temperature channel and a moisture channel with the same Uid fill
							// both fields of one reading.
							case ModbusPreferences.ModbusPreferencesSensorType.AquaflexT:
							case ModbusPreferences.ModbusPreferencesSensorType.AquaflexMSand:
							case ModbusPreferences.ModbusPreferencesSensorType.AquaflexMClay:
							{
								// Setup profile
								if (profile == null) 
								{
									profile = new SensorProfile { Created = DateTime.Now, DataType = typeof(AquaflexData).FullName, Uid = reg.Uid, Name = string.Format ("2300A8II Aquaflex {1}", prefs.Address, reg.Uid), };
									dataCollection [profile] = new List<ISensorData> ();
								}
								// Create data if not setup already
								if (dataCollection [profile].Count == 0) 
								{
									dataCollection [profile].Add (new AquaflexData () { Timestamp = now, SensorUid = reg.Uid });
								}

								// Convert
								var data = dataCollection [profile].FirstOrDefault () as AquaflexData;

								// 4mA to 20mA
								if (reg.SensorType == ModbusPreferences.ModbusPreferencesSensorType.AquaflexT) 
								{
									// Raw 0 to 4095 maps to 4 to 20 mA, and T = 3.75·I − 25 spans
									// −10 to 50 °C; for example 2047 gives about 12.0 mA and 19.99
									// °C.
									var value = regs [reg.Number];
									// convert to current in mA (4 .. 20)
									var cur = 4 + (16 * (value / 4095.0));
									// convert to T in °C
									var t = (3.75 * cur) - 25.0;

									data.Temperature = Math.Round (t, 2);
								} 
								else if (reg.SensorType == ModbusPreferences.ModbusPreferencesSensorType.AquaflexMSand) 
								{
									// The sand line M = 3.75·I − 15 maps 4 mA to 0% and 20 mA to
									// 60%.
									var value = regs [reg.Number];
									// convert to current in mA (4 .. 20)
									var cur = 4 + (16 * (value / 4095.0));
									// convert to M in %
									var m = (3.75 * cur) - 15.0;

									data.Moisture = Math.Round (m, 2);
								} 
								else if (reg.SensorType == ModbusPreferences.ModbusPreferencesSensorType.AquaflexMClay) 
								{
									// The clay cubic gives about 0.35% at 4 mA and 60.2% at 20 mA.
									var value = regs [reg.Number];
									// convert to current in mA (4 .. 20)
									var cur = 4 + (16 * (value / 4095.0));
									// convert to M in %
									var m = -14.0 + (2.87 * cur) + (0.214 * Math.Pow(cur, 2)) - (0.0086 * Math.Pow(cur, 3));

									data.Moisture = Math.Round (m, 2);
								}

								break;
							}
						}						
					}

					// The collection is saved only once, after every channel has been processed.
					SaveDataCollection (dataCollection);
					syncedProfiles.AddRange (dataCollection.Keys);
				}

				// A successful sync clears any earlier error message.
				syncSetting.SyncTime = DateTime.Now;
				prefs.SyncResult = "";
			}
			catch (System.Exception ex)
			{
				// Any failure, such as a port that will not open or a missing reply, is caught
				// here and its message is kept, so the attempt time is still recorded.
				syncSetting.SyncTime = DateTime.Now;
				prefs.SyncResult = ex.Message;
			}

			// Cancellation is only checked after the work is done, and a cancelled sync skips
			// saving the setting.
			if (cancelToken.IsCancellationRequested)
			{
				throw new TaskCanceledException();
			}

			using (var db = dbManager.OpenConnection()) 
			{
				// The preferences are written back into the setting before saving, so SyncResult
				// is stored.
				syncSetting.SetPreferences<ModbusPreferences>(prefs);
				syncSetting.Modified = DateTime.Now;
				db.Save (syncSetting, false);
			}

			return syncedProfiles;
		}


		/// <summary>
		/// Uses the app's own database connection rather than the dbManager passed to DoSync. A
		/// stored profile with the same Uid is reused, and its Id, Name and latest timestamp are
		/// copied back to the in-memory profile that DoSync returns.
		/// </summary>
		void SaveDataCollection(SensorDataCollection dataCollection)
		{
			// Save data back to local app database
			using (var db = VelsavelApp.Current.OpenDbConnection())
			{
				foreach (var profile in dataCollection.Keys) {
					var dataList = dataCollection [profile];
					if (dataList.Count == 0)
						continue;

					// Check if the sensor exists
					var profileSave = db.Select<SensorProfile> (q => q.Uid == profile.Uid).FirstOrDefault ();
					if (profileSave == null) {
						profileSave = profile;
						db.Save (profileSave, false);
					}

					// Save the data
					db.InsertSensorData (profileSave, dataList);
					// The profile is saved a second time after the insert, and its
					// LatestDataTimeStamp is then copied back below.
					db.Save (profileSave, false);

					profile.Id = profileSave.Id;
					profile.Name = profileSave.Name;
					profile.LatestDataTimeStamp = profileSave.LatestDataTimeStamp;
				}
			}
		}
	}
}
