/*
 * Drives each sync path against real SQLite databases that are created in a new temporary folder
 * for each test. The constructor also hands that folder to VelsavelApp.Init, and Dispose deletes
 * it and clears the environment variables the tests set. The Modbus and serial tests point the
 * code under test at the slave side of a pseudo-terminal. For Modbus, a helper thread reads the
 * 8-byte request on the master side and writes back a reply built with a CRC computed in this
 * class. The USB and iOS tests lay out device folders and small databases on disk and point
 * discovery at them through environment variables, while the merge test calls the database merge
 * directly on two local databases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Velsavel.Data;
using Velsavel.Data.Database;
using Velsavel.Data.Sync;
using Velsavel.Data.Types;
using Velsavel.Products.AquaflexApp;
using Velsavel.Products.AquaflexApp.Windows.Sync;
using Xunit;
using ModbusPreferences = Velsavel.Products.AquaflexApp.Windows.Sync.Modbus2300A8IISyncDevice.ModbusPreferences;
using SensorType = Velsavel.Products.AquaflexApp.Windows.Sync.Modbus2300A8IISyncDevice.ModbusPreferences.ModbusPreferencesSensorType;

namespace AquaflexApp.Tests
{
    /// <summary>
    /// The background sync jobs: Modbus 2300-A8II and serial sensors on a pseudo-terminal, a USB phone and an iOS device
    /// from their folders, and the device database merge. VelsavelApp.Current is process-wide: tests that Init it share this collection.
    /// </summary>
    [Collection("VelsavelApp")]
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Unique for each test instance, because a Guid in "N" form is 32 hex digits, so runs do
        /// not share files.
        /// </summary>
        readonly string _dir;
        /// <summary>
        /// The local database at local.db3 in _dir. It is also the one given to VelsavelApp.Init,
        /// so the app and the asserts see the same data.
        /// </summary>
        readonly AquacomDatabase _db;

        public SyncTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "aquaflex-sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            _db = NewDatabase(Path.Combine(_dir, "local.db3"));
            // Runs for every test, so the process-wide app points at this test's folder and
            // database rather than the previous test's.
            VelsavelApp.Init(_dir, _db);
        }

        public void Dispose()
        {
            // Environment variables are process-wide, so clearing these keeps one test's device
            // roots and serial product from reaching the next test.
            foreach (var name in new[] { "AQUAFLEX_USB_ROOT", "AQUAFLEX_IOS_ROOT", "AQUAFLEX_SERIAL_PRODUCT" })
                Environment.SetEnvironmentVariable(name, null);
            // Deletion is best effort: an IOException leaves the folder behind instead of failing
            // the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Opens or creates a database at path and blocks until CheckDatabaseAsync finishes, so the
        /// check is done before any caller opens a connection.
        /// </summary>
        static AquacomDatabase NewDatabase(string path)
        {
            var db = new AquacomDatabase(new SQLiteNetDbManager(path), false, false, true, false);
            db.CheckDatabaseAsync(true).Wait();
            return db;
        }

        /// <summary>
        /// Turns a UTC time into the integer timestamp stored on readings, so DateTime values can
        /// be compared with AquaflexData.Timestamp.
        /// </summary>
        static int Ts(DateTime utc)
        {
            return Velsavel.VelsavelDataDateTimeConverter.ToSensorDataTimestampUtc(utc);
        }

        /// <summary>
        /// Saves a profile and then its readings, each with the given moisture and a fixed
        /// temperature of 10. Modified lets a test choose which copy of a profile is newer. The
        /// returned profile's Id is what the merge test puts on a chart trace.
        /// </summary>
        static SensorProfile AddSensor(IDbConnection conn, string uid, string name, DateTime? modified, params (DateTime time, double moisture)[] readings)
        {
            var profile = new SensorProfile { Uid = uid, Name = name, Created = DateTime.UtcNow, Modified = modified, DataType = typeof(AquaflexData).FullName };
            conn.Save(profile, false);
            conn.InsertSensorData(profile, readings.Select(r => new AquaflexData { Timestamp = Ts(r.time), Moisture = r.moisture, Temperature = 10 }).ToList());
            return profile;
        }

        /// <summary>
        /// The window from one year back to tomorrow holds every reading these tests write, since
        /// none is more than days old. Single() makes the call throw when the uid is missing or
        /// saved twice.
        /// </summary>
        static List<AquaflexData> Readings(IDbConnection conn, string uid)
        {
            var profile = conn.Select<SensorProfile>(q => q.Uid == uid).Single();
            return conn.ListSensorRecords(profile, DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddDays(1)).Cast<AquaflexData>().ToList();
        }

        /// <summary>
        /// Stores a sync setting whose Uid and Name are both uid; LoadPrefs later finds it by that
        /// same uid.
        /// </summary>
        SyncSetting SaveSetting(string syncType, string uid, SyncSetting.SyncSettingPrefs prefs)
        {
            var setting = new SyncSetting { Created = DateTime.UtcNow, Uid = uid, Name = uid, SyncType = syncType, SyncInterval = 60, SyncPeriodSeconds = -1 };
            // Serializing with prefs.GetType() writes the derived class's own properties, such as
            // the Modbus registers and port name. With the declared base type, only the base
            // properties would be written.
            setting.PreferencesData = System.Text.Json.JsonSerializer.Serialize(prefs, prefs.GetType());
            using (var conn = _db.DatabaseManager.OpenConnection())
                conn.Save(setting);
            return setting;
        }

        /// <summary>
        /// Used mainly to read SyncResult after a sync; Single() requires exactly one setting with
        /// that uid.
        /// </summary>
        T LoadPrefs<T>(string uid) where T : SyncSetting.SyncSettingPrefs
        {
            using (var conn = _db.DatabaseManager.OpenConnection())
                return conn.Select<SyncSetting>(q => q.Uid == uid).Single().GetPreferences<T>();
        }

        // ---- Modbus 2300-A8II ----

        static byte[] WithCrc(params byte[] frame)
        {
            // CRC-16/Modbus computed here on its own: reflected polynomial 0xA001, initial 0xFFFF, low byte first
            int crc = 0xFFFF;
            // For each byte: XOR it into the low bits, then take eight shift steps, XORing in the
            // polynomial whenever the bit shifted out is 1.
            foreach (var b in frame)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            // Example: the request 01 04 00 00 00 0B gets B1 and then CD appended.
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        /// <summary>
        /// Builds a Read Input Registers (0x04) reply: address, function, byte count, each register
        /// high byte first, then the CRC. For the 11 registers used here the byte count is 22 and
        /// the frame is 3 + 22 + 2 = 27 bytes.
        /// </summary>
        static byte[] RegistersReply(byte address, short[] regs)
        {
            var frame = new List<byte> { address, 0x04, (byte)(regs.Length * 2) };
            foreach (var r in regs)
                frame.AddRange(new[] { (byte)(r >> 8), (byte)r });
            return WithCrc(frame.ToArray());
        }

        /// <summary>
        /// A second thread plays the slave. It waits up to 3 s for the request, passes it to
        /// answer, and writes back answer's frame unless answer returns null, which models a silent
        /// device.
        /// </summary>
        List<SensorProfile> RunModbus(PseudoTerminal pty, string uid, Func<byte[], byte[]> answer, out byte[] request)
        {
            byte[] seen = null;
            var device = new Modbus2300A8IISyncDevice(uid);
            // a thread of its own, so the reply is not late for the 500 ms the sync waits
            var answering = new Thread(() =>
            {
                // A request is 8 bytes: address, function, two-byte start, two-byte count and two
                // CRC bytes. If fewer bytes arrive within 3 s, seen holds only what came.
                seen = pty.Read(8, 3000);
                var reply = answer(seen);
                if (reply != null)
                    pty.Write(reply);
            });
            answering.Start();
            // .Result blocks until the sync finishes; the answering thread was started first so it
            // is already listening.
            var result = device.StartSync(_db.DatabaseManager, CancellationToken.None).Result;
            // Join before reading seen, so the request captured on the other thread is complete
            // and visible here.
            answering.Join();
            request = seen;
            return result;
        }

        /// <summary>
        /// Four registers must produce nothing: one is Disabled, one has a blank Uid, and numbers 9
        /// and 0 fall outside inputs 1..8. AF1 uses register 1 for temperature and register 2 for
        /// moisture, and is expected as one sensor with one reading holding both.
        /// </summary>
        [Fact]
        public void Modbus_sync_stores_each_input_type_converted_and_skips_disabled_blank_and_out_of_range_registers()
        {
            using (var pty = new PseudoTerminal())
            {
                // The setting uid is the sync type followed by the slave path, and the device
                // constructor receives the same string.
                var uid = Modbus2300A8IISyncDevice.SyncType + pty.SlavePath;
                var prefs = new ModbusPreferences { Buad = 9600, PortName = pty.SlavePath, Address = 1 };
                prefs.Registers.AddRange(new[]
                {
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "AF1", Number = 1, SensorType = SensorType.AquaflexT },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "AF1", Number = 2, SensorType = SensorType.AquaflexMSand },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "AF2", Number = 3, SensorType = SensorType.AquaflexMClay },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "AN4", Number = 4, SensorType = SensorType.Analog },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "OFF5", Number = 5, SensorType = SensorType.Disabled },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = " ", Number = 6, SensorType = SensorType.AquaflexT },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "OUT9", Number = 9, SensorType = SensorType.Analog },
                    new ModbusPreferences.ModbusPreferencesRegister { Uid = "OUT0", Number = 0, SensorType = SensorType.Analog },
                });
                SaveSetting(Modbus2300A8IISyncDevice.SyncType, uid, prefs);

                // regs[0] is the module's version word, inputs 1..8 follow, regs[10] the input status
                var regs = new short[] { 0x0203, 2047, 4095, 1000, 1234, 500, 600, 700, 800, 900, 0 };
                byte[] request;
                // The reply ignores the request and always returns all 11 registers for slave 1.
                var synced = RunModbus(pty, uid, q => RegistersReply(1, regs), out request);

                // Read Input Registers 0..10 of slave 1, with its well-known CRC (B1 CD)
                Assert.Equal(new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0x0B, 0xB1, 0xCD }, request);
                Assert.Equal(new[] { "AF1", "AF2", "AN4" }, synced.Select(q => q.Uid).OrderBy(q => q));
                // An empty SyncResult marks a sync that finished without error.
                Assert.Equal("", LoadPrefs<ModbusPreferences>(uid).SyncResult);

                using (var conn = _db.DatabaseManager.OpenConnection())
                {
                    Assert.Equal(new[] { "AF1", "AF2", "AN4" }, conn.Select<SensorProfile>().Select(q => q.Uid).OrderBy(q => q));
                    var af1 = Readings(conn, "AF1").Single();
                    // 2047 on register 1 becomes temperature 19.99, and 4095 on register 2 becomes
                    // moisture 60.0 under the sand conversion.
                    Assert.Equal(19.99, af1.Temperature);
                    Assert.Equal(60.0, af1.Moisture);
                    // The stored timestamp is a multiple of 60.
                    Assert.Equal(0, af1.Timestamp % 60);
                    // 1000 on register 3 becomes 17.82 under the clay conversion.
                    Assert.Equal(17.82, Readings(conn, "AF2").Single().Moisture);
                    var an4 = conn.Select<SensorProfile>(q => q.Uid == "AN4").Single();
                    // An Analog input gets an AnalogData profile and keeps its raw register value,
                    // so 1234 is stored as 1234.0.
                    Assert.Equal(typeof(AnalogData).FullName, an4.DataType);
                    Assert.Equal(1234.0, ((AnalogData)conn.ListSensorRecords(an4, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1)).Single()).Value);
                }
            }
        }

        /// <summary>
        /// With address 7, the corrupted reply below carries the right address and length, so it
        /// differs from a good reply in its CRC alone.
        /// </summary>
        [Fact]
        public void Modbus_no_reply_or_a_bad_crc_leaves_the_message_in_SyncResult()
        {
            using (var pty = new PseudoTerminal())
            {
                var uid = Modbus2300A8IISyncDevice.SyncType + pty.SlavePath;
                var prefs = new ModbusPreferences { Buad = 9600, PortName = pty.SlavePath, Address = 7 };
                prefs.Registers.Add(new ModbusPreferences.ModbusPreferencesRegister { Uid = "AF1", Number = 1, SensorType = SensorType.AquaflexT });
                SaveSetting(Modbus2300A8IISyncDevice.SyncType, uid, prefs);

                byte[] request;
                // A null answer writes nothing back, so the sync has to time out by itself.
                Assert.Empty(RunModbus(pty, uid, q => null, out request));
                Assert.Equal("Device did not respond", LoadPrefs<ModbusPreferences>(uid).SyncResult);

                Assert.Empty(RunModbus(pty, uid, q =>
                {
                    var reply = RegistersReply(7, new short[11]);
                    // Flipping every bit of the last CRC byte keeps the frame length and address
                    // intact.
                    reply[reply.Length - 1] ^= 0xFF;
                    return reply;
                }, out request));
                Assert.Equal("Device did not respond", LoadPrefs<ModbusPreferences>(uid).SyncResult);

                // Neither unsuccessful sync created a profile.
                using (var conn = _db.DatabaseManager.OpenConnection())
                    Assert.Empty(conn.Select<SensorProfile>());
            }
        }

        // ---- serial sensor (stand-in) ----

        [Fact]
        public void Serial_sensor_first_sync_saves_the_downloaded_readings_and_reports_no_error()
        {
            // Nothing is written on the master side in this test. The sync still yields one
            // profile, named after the product set here, and its readings.
            Environment.SetEnvironmentVariable("AQUAFLEX_SERIAL_PRODUCT", "SI162");
            using (var pty = new PseudoTerminal())
            {
                var uid = SerialPortSyncDevice.SyncType + pty.SlavePath;
                SaveSetting(SerialPortSyncDevice.SyncType, uid, new SerialPortSyncDevice.SerialPortPreferences { Buad = 9600, PortName = pty.SlavePath });

                var synced = new SerialPortSyncDevice(uid).StartSync(_db.DatabaseManager, CancellationToken.None).Result;

                Assert.Equal("", LoadPrefs<SerialPortSyncDevice.SerialPortPreferences>(uid).SyncResult);
                var profile = Assert.Single(synced);
                using (var conn = _db.DatabaseManager.OpenConnection())
                {
                    var stored = conn.Select<SensorProfile>().Single();
                    // The profile returned by the sync is the same stored row, as the matching Id
                    // shows.
                    Assert.Equal(stored.Id, profile.Id);
                    Assert.StartsWith("Aquaflex SI.162", stored.Name);
                    var readings = Readings(conn, stored.Uid);
                    Assert.True(readings.Count > 600, "a week of 15 minute readings");
                    // Distinct timestamps show the download stored no reading twice.
                    Assert.Equal(readings.Count, readings.Select(q => q.Timestamp).Distinct().Count());
                    // SpecifyKind marks the stored value as UTC before Ts converts it for
                    // comparison with the newest reading.
                    Assert.Equal(readings.Max(q => q.Timestamp), Ts(DateTime.SpecifyKind(stored.LatestDataTimeStamp.Value, DateTimeKind.Utc)));
                }
            }
        }

        // ---- USB phone (MTP) ----

        string MobileDatabase(string folder, Action<IDbConnection> fill)
        {
            // Creates folder and a database named SIData.db3 inside it, fills it through fill, and
            // returns its path. The connection is disposed before the path is returned.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "SIData.db3");
            using (var conn = NewDatabase(path).DatabaseManager.OpenConnection())
                fill(conn);
            return path;
        }

        /// <summary>
        /// Writes the key=value lines each test device folder carries; phone1's Name line is what
        /// the found device reports as its Name.
        /// </summary>
        static void DeviceInfo(string folder, string text)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "device.txt"), text);
        }

        [Fact]
        public void Usb_phone_is_found_past_the_filters_and_its_database_merged_with_the_file_id_saved()
        {
            var root = Path.Combine(_dir, "usb");
            var time = DateTime.UtcNow.AddHours(-3);
            // Three folders: phone1 has a database under Internal storage/Aquaflex, iphone has a
            // database but a different Manufacturer line, and stick has no database. Only phone1
            // is expected to be found.
            DeviceInfo(Path.Combine(root, "phone1"), "Name=Galaxy\nManufacturer=Samsung\n");
            MobileDatabase(Path.Combine(root, "phone1", "Internal storage", "Aquaflex"), c => AddSensor(c, "P1", "Paddock", DateTime.UtcNow, (time, 31), (time.AddHours(1), 32)));
            DeviceInfo(Path.Combine(root, "iphone"), "Manufacturer=Apple Inc.\n");
            MobileDatabase(Path.Combine(root, "iphone", "Aquaflex"), c => AddSensor(c, "A1", "Apple", DateTime.UtcNow, (time, 1)));
            DeviceInfo(Path.Combine(root, "stick"), "Manufacturer=ADATA\n");
            Environment.SetEnvironmentVariable("AQUAFLEX_USB_ROOT", root);

            ISyncDevice phone;
            // The controller is disposed right after discovery, but the returned device is still
            // used for the sync.
            using (var controller = new SyncController(_db))
                phone = Assert.Single(controller.FindSyncDevices().Result);
            Assert.Equal("Galaxy", phone.Name);

            phone.StartSync(_db.DatabaseManager, CancellationToken.None).Wait();

            using (var conn = _db.DatabaseManager.OpenConnection())
            {
                Assert.Equal("P1", conn.Select<SensorProfile>().Single().Uid);
                Assert.Equal(new[] { 31.0, 32.0 }, Readings(conn, "P1").Select(q => q.Moisture));
            }
            // The setting is stored under the folder name phone1. FileId is the database path
            // relative to that folder, with forward slashes, and FileName is its last part.
            var prefs = LoadPrefs<UsbSyncDevice.MTPDevicePreferences>("phone1");
            Assert.Equal("", prefs.SyncResult);
            Assert.Equal("Internal storage/Aquaflex/SIData.db3", prefs.FileId);
            Assert.Equal("SIData.db3", prefs.FileName);
        }

        // ---- the device database merge ----

        [Fact]
        public void Device_database_merge_pulls_new_readings_and_the_newer_profile_pushes_local_readings_and_remaps_chart_traces_and_push_only_pulls_nothing()
        {
            // Local S1 has readings at t1 and t1+1h and was modified two days ago. The device's S1
            // was modified one day ago, so it is newer, and has readings at t1+1h and t1+2h. The
            // device also holds S2 and a chart pointing at S2 by the device's Id.
            var t1 = DateTime.UtcNow.AddHours(-5);
            var local = _db.DatabaseManager;
            var device = NewDatabase(Path.Combine(_dir, "device.db3")).DatabaseManager;
            using (var conn = local.OpenConnection())
                AddSensor(conn, "S1", "Local name", DateTime.UtcNow.AddDays(-2), (t1, 10), (t1.AddHours(1), 11));
            using (var conn = device.OpenConnection())
            {
                // created in another order, so the device's ids are not the local ones
                var s2 = AddSensor(conn, "S2", "Only on device", DateTime.UtcNow.AddDays(-1), (t1, 40));
                AddSensor(conn, "S1", "Device name", DateTime.UtcNow.AddDays(-1), (t1.AddHours(1), 99), (t1.AddHours(2), 12));
                var chart = new ChartProfile { Name = "Field", Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
                // The trace carries S2's device Id; after the pull it must carry the local Id with
                // the same Uid.
                chart.AddSensorTrace(new ChartProfileTrace { Id = s2.Id, Uid = "S2", DataIndex = 0 });
                conn.Save(chart, false);
            }

            // push only: the local reading goes to the device, nothing comes back
            var setting = new SyncSetting { Uid = "dev", SyncType = "TEST", Mode = SyncSetting.SyncMode.Push };
            // The setting is passed straight in without being saved, and the seven-day window
            // holds every reading.
            SyncDevice.SyncDeviceDatabase(local, device, setting, DateTime.UtcNow.AddDays(-7), DateTime.UtcNow, CancellationToken.None);
            using (var conn = local.OpenConnection())
            {
                // After a push-only run, the local side is unchanged: same name and readings, and
                // no S2 and no chart.
                Assert.Equal("Local name", conn.Select<SensorProfile>(q => q.Uid == "S1").Single().Name);
                Assert.Equal(new[] { 10.0, 11.0 }, Readings(conn, "S1").Select(q => q.Moisture));
                Assert.Empty(conn.Select<SensorProfile>(q => q.Uid == "S2"));
                Assert.Empty(conn.Select<ChartProfile>());
            }

            // Same setting, now in both directions; the device already holds what the first call
            // pushed.
            setting.Mode = SyncSetting.SyncMode.PushPull;
            SyncDevice.SyncDeviceDatabase(local, device, setting, DateTime.UtcNow.AddDays(-7), DateTime.UtcNow, CancellationToken.None);

            using (var conn = local.OpenConnection())
            {
                // The name comes from the device copy, whose Modified is later.
                Assert.Equal("Device name", conn.Select<SensorProfile>(q => q.Uid == "S1").Single().Name);
                // the reading at t1+1h is on both: the local one stays, the device's is not pulled
                Assert.Equal(new[] { 10.0, 11.0, 12.0 }, Readings(conn, "S1").Select(q => q.Moisture));
                Assert.Equal(new[] { 40.0 }, Readings(conn, "S2").Select(q => q.Moisture));
                var localS2 = conn.Select<SensorProfile>(q => q.Uid == "S2").Single();
                var trace = conn.Select<ChartProfile>().Single(q => q.Name == "Field").GetSensorTraces().Single();
                // The pulled trace Id equals the local S2 Id, which differs from the device's Id
                // because of the creation order.
                Assert.Equal(localS2.Id, trace.Id);
                Assert.Equal("S2", trace.Uid);
            }
            // On the device, the local reading 10 at t1 was pushed in, while the device's own 99
            // at t1+1h stayed instead of the local 11.
            using (var conn = device.OpenConnection())
                Assert.Equal(new[] { 10.0, 99.0, 12.0 }, Readings(conn, "S1").Select(q => q.Moisture));
        }

        // ---- iOS device ----

        [Fact]
        public void Ios_device_database_is_merged_and_a_locked_device_is_not_retried()
        {
            // Two device folders each hold a database under the app's bundle folder in Documents.
            // The empty file named locked marks the second device as locked.
            var root = Path.Combine(_dir, "ios");
            var time = DateTime.UtcNow.AddHours(-2);
            MobileDatabase(Path.Combine(root, "Anna's iPhone", "com.velsavelahead.aquifer", "Documents"), c => AddSensor(c, "I1", "Orchard", DateTime.UtcNow, (time, 21)));
            MobileDatabase(Path.Combine(root, "Locked iPad", "com.velsavelahead.aquifer", "Documents"), c => AddSensor(c, "L1", "Locked", DateTime.UtcNow, (time, 5)));
            var locked = Path.Combine(root, "Locked iPad", "locked");
            File.WriteAllText(locked, "");
            Environment.SetEnvironmentVariable("AQUAFLEX_IOS_ROOT", root);

            // Filled from DeviceConnected, which the controller raises by itself after it is
            // created. The lock guards additions that may come from another thread.
            var connected = new List<ISyncDevice>();
            using (var controller = new SyncController(_db))
            {
                controller.DeviceConnected += (s, e) => { lock (connected) connected.Add(e.Device); };
                var wait = Stopwatch.StartNew();
                // Polls for up to 5 s for both devices before disposing the controller.
                while (connected.Count < 2 && wait.ElapsedMilliseconds < 5000)
                    Thread.Sleep(50);
            }
            var iphone = connected.OfType<AppleSyncDevice>().Single(q => q.Name == "Anna's iPhone");
            var ipad = connected.OfType<AppleSyncDevice>().Single(q => q.Name == "Locked iPad");

            iphone.StartSync(_db.DatabaseManager, CancellationToken.None).Wait();
            using (var conn = _db.DatabaseManager.OpenConnection())
                Assert.Equal(new[] { 21.0 }, Readings(conn, "I1").Select(q => q.Moisture));
            Assert.Equal("", LoadPrefs<AppleSyncDevice.AppleDevicePreferences>("").SyncResult);

            // unlocked a second in: a retry (after its 2 s pause) would find the database
            var sync = ipad.StartSync(_db.DatabaseManager, CancellationToken.None);
            // The lock file is removed one second into the sync.
            Thread.Sleep(1000);
            File.Delete(locked);
            // Wait wraps the exception in an AggregateException. The inner SyncDeviceException
            // shows the sync failed even though the database became reachable during the run.
            var error = Assert.Throws<AggregateException>(() => sync.Wait());
            Assert.Equal("Aquaflex database not found", Assert.IsType<SyncDeviceException>(error.InnerException).Message);
            // Nothing from the locked device was imported.
            using (var conn = _db.DatabaseManager.OpenConnection())
                Assert.Empty(conn.Select<SensorProfile>(q => q.Uid == "L1"));
        }

        /// <summary>A pseudo-terminal: the code under test opens SlavePath as its serial port, the test talks on the master side.</summary>
        sealed class PseudoTerminal : IDisposable
        {
            /// <summary>
            /// posix_openpt opens a master, grantpt and unlockpt make its slave openable, and
            /// ptsname gives the slave's path.
            /// </summary>
            [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
            [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
            [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
            [DllImport("libc")] static extern IntPtr ptsname(int fd);
            /// <summary>
            /// read and write return ssize_t, hence IntPtr.
            /// </summary>
            [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
            [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, uint count, int timeoutMs);
            [DllImport("libc")] static extern int close(int fd);

            /// <summary>
            /// Mirrors struct pollfd: an int, then two shorts, in that order.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct PollFd
            {
                public int Fd;
                public short Events;
                public short Revents;
            }

            /// <summary>
            /// These are the Linux flag values. O_NOCTTY keeps the master from becoming the
            /// process's controlling terminal.
            /// </summary>
            const int O_RDWR = 2, O_NOCTTY = 0x100;
            const short POLLIN = 1;

            /// <summary>
            /// The master's file descriptor, owned by this object and closed in Dispose.
            /// </summary>
            readonly int _master;

            public string SlavePath { get; private set; }

            public PseudoTerminal()
            {
                _master = posix_openpt(O_RDWR | O_NOCTTY);
                // All three steps must succeed before the slave path can be opened; if any fails,
                // the test fails here.
                Assert.True(_master >= 0 && grantpt(_master) == 0 && unlockpt(_master) == 0, "pseudo-terminal");
                // ptsname returns a pointer to a C string, which is copied into a managed string.
                SlavePath = Marshal.PtrToStringAnsi(ptsname(_master));
            }

            /// <summary>Up to count bytes, as many as come within timeoutMs.</summary>
            public byte[] Read(int count, int timeoutMs)
            {
                // Polls in 50 ms slices and sleeps 10 ms when nothing is ready. Each read asks
                // only for the bytes still missing, so the result never exceeds count. The timeout
                // is checked between slices, so a call can run slightly past timeoutMs, and it
                // returns fewer bytes, possibly none.
                var result = new List<byte>();
                var wait = Stopwatch.StartNew();
                while (result.Count < count && wait.ElapsedMilliseconds < timeoutMs)
                {
                    var fds = new[] { new PollFd { Fd = _master, Events = POLLIN } };
                    if (poll(fds, 1, 50) <= 0 || (fds[0].Revents & POLLIN) == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    var buffer = new byte[count - result.Count];
                    // A zero or negative result adds nothing, and the loop keeps trying until the
                    // timeout.
                    var n = (int)read(_master, buffer, (IntPtr)buffer.Length);
                    if (n > 0)
                        result.AddRange(buffer.Take(n));
                }
                return result.ToArray();
            }

            public void Write(byte[] data)
            {
                // The return value of this single write call is not checked.
                write(_master, data, (IntPtr)data.Length);
            }

            public void Dispose()
            {
                // Releases the master descriptor opened in the constructor.
                close(_master);
            }
        }
    }
}
