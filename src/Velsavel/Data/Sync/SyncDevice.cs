/*
 * Gives every sync device a common base: StartSync hands the subclass's DoSync to the thread pool,
 * LoadOrCreateSyncSetting finds or saves the device's SyncSetting, and SyncDeviceDatabase merges a
 * device database with the local one. The merge opens both connections and reads each side's
 * latest schema version. It pairs sensor profiles by Uid and charts by Name, choosing a direction
 * for each pair from their Modified stamps. Readings in the time window are matched by Timestamp,
 * and the unmatched ones on each side are copied to the other, but a side is written only when its
 * version is at least the other's and the setting's Mode allows it. Cancellation ends the merge
 * with TaskCanceledException, and writes already made stay in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velsavel.Data.Types;

namespace Velsavel.Data.Sync
{
    /// <summary>
    /// The base of every sync device: StartSync runs the device's DoSync as a task; the device database merge lives here.
    /// </summary>
    public abstract class SyncDevice : ISyncDevice
    {
        public string Name { get; protected set; }

        public string Uuid { get; protected set; }

        public string Manufacturer { get; protected set; }

        public string Description { get; protected set; }

        public string Class { get; protected set; }

        /// <summary>
        /// Runs DoSync as a task that returns the synced sensor profiles.
        /// </summary>
        public Task<List<SensorProfile>> StartSync(IDbManager dbManager, CancellationToken cancelToken)
        {
            // The work runs on a thread pool thread, so an exception or cancellation thrown by
            // DoSync comes out through the returned task rather than at this call.
            return Task.Run(() => DoSync(dbManager, cancelToken));
        }

        /// <summary>
        /// Does the device-specific work synchronously on the pool thread; the list it returns
        /// becomes the task's result.
        /// </summary>
        protected abstract List<SensorProfile> DoSync(IDbManager dbManager, CancellationToken cancelToken);

        /// <summary>
        /// The device's sync setting; a new one syncs on connect (SyncInterval -1) and is saved.
        /// </summary>
        protected SyncSetting LoadOrCreateSyncSetting(IDbConnection connection, string syncType, string uid)
        {
            // A setting is identified by the pair of syncType and uid; if several rows share that
            // pair, only the first is used.
            var setting = connection.Select<SyncSetting>(q => q.SyncType == syncType && q.Uid == uid).FirstOrDefault();
            if (setting == null)
            {
                // A new setting starts in Pull mode, also has SyncPeriodSeconds -1, and takes the
                // device's Name as it is at creation.
                setting = new SyncSetting
                {
                    Created = DateTime.UtcNow,
                    Uid = uid,
                    Name = Name,
                    SyncType = syncType,
                    Mode = SyncSetting.SyncMode.Pull,
                    SyncInterval = -1,
                    SyncPeriodSeconds = -1,
                };
                // Saved at once, so the next call for the same pair finds this row instead of
                // creating another.
                connection.Save(setting);
            }
            return setting;
        }

        /// <summary>
        /// Merges sensor profiles, their readings between from and to, and charts in both
        /// directions; settings supplies the Mode and an optional Uid filter in Preferences.
        /// </summary>
        public static void SyncDeviceDatabase(IDbManager localDbManager, IDbManager deviceDbManager, SyncSetting settings, DateTime from, DateTime to, CancellationToken cancelToken)
        {
            // Both bounds are converted to UTC before they reach the record queries;
            // ToUniversalTime treats a DateTime of Unspecified kind as local time.
            from = from.ToUniversalTime();
            to = to.ToUniversalTime();

            using (var localConn = localDbManager.OpenConnection())
            using (var deviceConn = deviceDbManager.OpenConnection())
            {
                // Cancellation is checked before any reads and again at each loop step, so a
                // cancelled merge can stop midway with some profiles and readings already saved.
                if (cancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                DatabaseInformation localVersion = localConn.GetLatestDatabaseVersionEntry();

                DatabaseInformation deviceVersion = deviceConn.GetLatestDatabaseVersionEntry();


                // A database with no version row counts as 0.0, so it ranks below any database
                // that has one and is not written while the other side is newer.
                var localVersionNumber = localVersion != null ? localVersion.VersionNumber : 0.0;
                var deviceVersionNumber = deviceVersion != null ? deviceVersion.VersionNumber : 0.0;

                var syncPrefs = settings.Preferences;

                // These two checks only log; the real gating happens when each item is saved,
                // where a side is written only if its version is at least the other's.
                if (deviceVersionNumber > localVersionNumber)
                {
                    Debug.WriteLine("Will not sync from Device to Local because the Local is an older version");
                }

                if (localVersionNumber > deviceVersionNumber)
                {
                    Debug.WriteLine("Will not sync from Local to Device because the Device is an older version");
                }

                {
                    var syncItems = new List<SensorSyncItem>();

                    var localProfiles = localConn.ListSensorProfiles(localVersion);

                    var deviceProfiles = deviceConn.ListSensorProfiles(deviceVersion);

                    var uidFilter = syncPrefs != null ? syncPrefs.UidFilter : null;
                    // Without preferences, or with a filter of null or "*", every device profile
                    // is merged; otherwise the filter is split on commas with no trimming, so "a,
                    // b" admits only "a" and " b".
                    var uids = uidFilter != null && uidFilter != "*" ? uidFilter.Split(',').ToList() : null;

                    // A working copy of the local profiles; a matched profile is removed, so a
                    // second device profile with the same Uid gets a fresh local profile. Local
                    // profiles that no device profile matches are left out of the merge.
                    var remaining = localProfiles.ToList();

                    foreach (var dprofile in deviceProfiles)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }

                        if (uids != null && uids.Contains(dprofile.Uid) == false)
                        {
                            Debug.WriteLine("Device Profile {0} was not matched on the filter list", dprofile.Uid);
                            continue;
                        }

                        var lprofile = remaining.FirstOrDefault(q => q.Uid == dprofile.Uid);

                        // A device sensor unknown locally gets a new local profile with no
                        // Modified stamp, so the direction below becomes PullFromDevice whenever
                        // the device profile has one.
                        if (lprofile == null)
                        {
                            lprofile = new SensorProfile
                            {
                                Created = DateTime.Now,
                                DataType = dprofile.DataType,
                                DataTypeTag = dprofile.DataTypeTag,
                                Uid = dprofile.Uid,
                                Name = dprofile.Name,

                            };
                        }
                        else
                        {
                            remaining.Remove(lprofile);
                        }

                        // The newer Modified stamp wins. When both are null or both are equal, the
                        // direction stays DoNothing, and readings are still exchanged below. For
                        // example, local 10:00 and device 11:00 gives PullFromDevice.
                        var direction = ProfileSyncDirection.DoNothing;

                        if (lprofile.Modified == null && dprofile.Modified != null)
                        {
                            direction = ProfileSyncDirection.PullFromDevice;
                        }
                        else if (lprofile.Modified != null && dprofile.Modified == null)
                        {
                            direction = ProfileSyncDirection.PushToDevice;
                        }
                        else if (lprofile.Modified == null && dprofile.Modified == null)
                        {
                            direction = ProfileSyncDirection.DoNothing;
                        }
                        else if (lprofile.Modified.Value > dprofile.Modified.Value)
                        {
                            direction = ProfileSyncDirection.PushToDevice;
                        }
                        else if (lprofile.Modified.Value < dprofile.Modified.Value)
                        {
                            direction = ProfileSyncDirection.PullFromDevice;
                        }


                        syncItems.Add(new SensorSyncItem
                        {
                            LocalProfile = lprofile,
                            RemoteProfile = dprofile,
                            ProfileSyncDirection = direction,
                            SyncData = new SyncSensorDataRanges()
                        });
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                   
                    foreach (var item in syncItems)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }

                        Debug.WriteLine("Processing data for {0} {1}", item.LocalProfile.DataTypeShortName, item.LocalProfile.Uid);

                        var localProfile = item.LocalProfile;
                        var remoteProfile = item.RemoteProfile;

                        // Both sides are read over the same UTC window; readings outside it are
                        // neither compared nor copied.
                        var localRecords = localConn.ListSensorRecords(localProfile, from, to);
                        var remoteRecords = deviceConn.ListSensorRecords(remoteProfile, from, to);

                        // lRecords starts as every local reading and ends as those with no device
                        // reading at the same Timestamp, which are the ones to push; dRecords
                        // collects device readings with no local match, which are the ones to
                        // pull.
                        var lRecords = new List<ISensorData>(localRecords);
                        var dRecords = new List<ISensorData>();

                        foreach (var remoteRecord in remoteRecords)
                        {

                            // Matching is by Timestamp alone, against the full local list, so a
                            // reading at the same second counts as present whatever its values.
                            // For example, local readings at 100 and 200 and device readings at
                            // 200 and 300 give dRecords 300 and lRecords 100.
                            var existing = localRecords.FirstOrDefault(q => q.Timestamp == remoteRecord.Timestamp);

                            if (existing == null)
                            {
                                dRecords.Add(remoteRecord);
                            }
                            else
                            {
                                lRecords.Remove(existing);
                            }
                        }

                        // The profile details are copied here by direction regardless of Mode;
                        // Mode only decides below which side gets saved.
                        if (item.ProfileSyncDirection == ProfileSyncDirection.DoNothing)
                        {

                        }
                        else if (item.ProfileSyncDirection == ProfileSyncDirection.PullFromDevice)
                        {
                            localProfile.Name = remoteProfile.Name;
                            localProfile.Modified = remoteProfile.Modified;
                            localProfile.GPSLat = remoteProfile.GPSLat;
                            localProfile.GPSLong = remoteProfile.GPSLong;

                            // Blank preferences on the device never overwrite local ones; the push
                            // branch follows the same rule the other way.
                            if (String.IsNullOrWhiteSpace(remoteProfile.Preferences) == false)
                            {
                                localProfile.Preferences = remoteProfile.Preferences;
                                localProfile.PreferencesModified = remoteProfile.PreferencesModified;
                                localProfile.PreferencesType = remoteProfile.PreferencesType;
                            }
                        }
                        else if (item.ProfileSyncDirection == ProfileSyncDirection.PushToDevice)
                        {
                            remoteProfile.Name = localProfile.Name;
                            remoteProfile.Modified = localProfile.Modified;
                            remoteProfile.GPSLat = localProfile.GPSLat;
                            remoteProfile.GPSLong = localProfile.GPSLong;


                            if (String.IsNullOrWhiteSpace(localProfile.Preferences) == false)
                            {
                                remoteProfile.Preferences = localProfile.Preferences;
                                remoteProfile.PreferencesModified = localProfile.PreferencesModified;
                                remoteProfile.PreferencesType = localProfile.PreferencesType;
                            }
                        }

                        // Uses the last pulled reading in the order the device query returned
                        // them, and moves the local LatestDataTimeStamp only forward.
                        var lastLocal = dRecords.LastOrDefault();

                        if (lastLocal != null)
                        {
                            if (localProfile.LatestDataTimeStamp == null || localProfile.LatestDataTimeStamp.Value < lastLocal.DataDateTimeUtc)
                            {
                                localProfile.LatestDataTimeStamp = lastLocal.DataDateTimeUtc;
                            }
                        }

                        // In the same way, the last reading to push advances the device profile's
                        // LatestDataTimeStamp, never moving it back.
                        var lastRemote = lRecords.LastOrDefault();
                        if (lastRemote != null)
                        {
                            if (remoteProfile.LatestDataTimeStamp == null || remoteProfile.LatestDataTimeStamp.Value < lastRemote.DataDateTimeUtc)
                            {
                                remoteProfile.LatestDataTimeStamp = lastRemote.DataDateTimeUtc;
                            }
                        }

                        // Local writes need a local version at least the device's and a Mode other
                        // than Push. The profile is saved even when the direction is DoNothing,
                        // which keeps any LatestDataTimeStamp change.
                        if (deviceVersionNumber <= localVersionNumber && settings.Mode != SyncSetting.SyncMode.Push)
                        {
                            localConn.Save<SensorProfile>(localProfile, false);

                            // Pulled readings are inserted 2000 at a time, so 4500 readings become
                            // inserts of 2000, 2000 and 500.
                            int batchSize = 2000;

                            for (int i = 0; i < dRecords.Count; i += batchSize)
                            {
                                var range = dRecords.Skip(i).Take(batchSize);
                                localConn.InsertSensorData(localProfile, range, false);
                            }
                        }

                        // Device writes need a device version at least the local one and a Mode of
                        // Push or PushPull; with equal versions and PushPull, both sides are
                        // written. The pushed readings go in as one insert, without batching.
                        if (localVersionNumber <= deviceVersionNumber)
                        {
                            if (settings.Mode == SyncSetting.SyncMode.Push || settings.Mode == SyncSetting.SyncMode.PushPull)
                            {
                                deviceConn.Save<SensorProfile>(remoteProfile, false);
                                deviceConn.InsertSensorData(remoteProfile, lRecords, false);
                            }
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                }



                {
                    // Charts are merged after sensors because their traces refer to sensor
                    // profiles by Id.
                    var syncItems = new List<ChartSyncItem>();


                    var localCharts = localConn.Select<ChartProfile>();
                    var deviceCharts = deviceConn.Select<ChartProfile>();

                    // Profiles are read again here, after the sensor merge may have saved new
                    // local ones, and are used to translate trace Ids between the two databases.
                    var localProfiles = localConn.ListSensorProfiles(localVersion).ToList();

                    var deviceProfiles = deviceConn.ListSensorProfiles(deviceVersion);

                    var remaining = localCharts.ToList();

                    foreach (var dprofile in deviceCharts)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }

                        // Charts are paired by Name only, so a local chart with no device chart of
                        // the same name is never pushed.
                        var lprofile = remaining.FirstOrDefault(q => q.Name == dprofile.Name);

                        if (lprofile == null)
                        {
                            // A device chart unknown locally is copied with its preferences,
                            // traces and UserProfileId; its Modified stays null, so the direction
                            // below is always PullFromDevice.
                            lprofile = new ChartProfile
                            {
                                Created = DateTime.Now,
                                Preferences = dprofile.Preferences,
                                PreferencesModified = dprofile.PreferencesModified,
                                PreferencesType = dprofile.PreferencesType,
                                SensorTracesInfo = dprofile.SensorTracesInfo,
                                StaticTracesInfo = dprofile.StaticTracesInfo,
                                UserProfileId = dprofile.UserProfileId,
                                Name = dprofile.Name

                            };
                        }
                        else
                        {
                            remaining.Remove(lprofile);
                        }


                        var direction = ProfileSyncDirection.DoNothing;

                        if (lprofile.Modified == null && dprofile.Modified != null)
                        {
                            direction = ProfileSyncDirection.PullFromDevice;
                        }
                        else if (lprofile.Modified != null && dprofile.Modified == null)
                        {
                            direction = ProfileSyncDirection.PushToDevice;
                        }
                        else if (lprofile.Modified == null && dprofile.Modified == null)
                        {
                            // Unlike sensors, charts with no Modified stamp on either side are
                            // pulled, so an unstamped device chart overwrites the traces of the
                            // local chart with the same name.
                            direction = ProfileSyncDirection.PullFromDevice;
                        }
                        else if (lprofile.Modified.Value > dprofile.Modified.Value)
                        {
                            direction = ProfileSyncDirection.PushToDevice;
                        }
                        else if (lprofile.Modified.Value < dprofile.Modified.Value)
                        {
                            direction = ProfileSyncDirection.PullFromDevice;
                        }

                        syncItems.Add(new ChartSyncItem
                        {
                            LocalProfile = lprofile,
                            RemoteProfile = dprofile,
                            ProfileSyncDirection = direction
                        });
                    }

                    foreach (var item in syncItems)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            throw new TaskCanceledException();
                        }

                        Debug.WriteLine("Processing chart {0}", item.LocalProfile.Name);

                        var localProfile = item.LocalProfile;
                        var remoteProfile = item.RemoteProfile;

                        if (item.ProfileSyncDirection == ProfileSyncDirection.DoNothing)
                        {

                        }
                        else if (item.ProfileSyncDirection == ProfileSyncDirection.PullFromDevice && settings.Mode != SyncSetting.SyncMode.Push)
                        {
                            // Pulling a chart needs only a Mode other than Push; unlike readings,
                            // chart writes are not gated by the schema versions.
                            localProfile.Name = remoteProfile.Name;
                            localProfile.Modified = remoteProfile.Modified;
                            // The local sensor traces are cleared and rebuilt from the device
                            // chart's traces, so local traces that are not on the device chart are
                            // lost.
                            localProfile.SensorTracesInfo = null;
                            localProfile.StaticTracesInfo = remoteProfile.StaticTracesInfo;

                            var traces = remoteProfile.GetSensorTraces();
                            foreach (var rTrace in traces)
                            {
                                // A trace's Id is the device's sensor profile Id and is mapped
                                // through the sensor's Uid to the local Id. For example, device
                                // sensor 7 with Uid X and local profile 12 with Uid X give a trace
                                // with Id 12. Traces whose sensor is missing on either side are
                                // dropped.
                                var rsensor = deviceProfiles.FirstOrDefault(q => q.Id == rTrace.Id);

                                if (rsensor != null)
                                {
                                    var local = localProfiles.FirstOrDefault(q => q.Uid == rsensor.Uid);

                                    if (local != null)
                                    {
                                        rTrace.Id = local.Id;
                                        rTrace.Uid = local.Uid;
                                        localProfile.AddSensorTrace(rTrace);
                                    }
                                }


                            }


                            // A pull leaves an existing local chart's preferences unchanged; only
                            // a chart created above takes the device's preferences.
                            localConn.Save<ChartProfile>(localProfile, false);
                        }
                        else if (item.ProfileSyncDirection == ProfileSyncDirection.PushToDevice && settings.Mode != SyncSetting.SyncMode.Pull)
                        {
                            // Mirrors the pull: it runs unless Mode is Pull, maps local sensor Ids
                            // to device Ids by Uid, and saves only the device chart.
                            remoteProfile.Name = localProfile.Name;
                            remoteProfile.Modified = localProfile.Modified;
                            remoteProfile.SensorTracesInfo = null;
                            remoteProfile.StaticTracesInfo = localProfile.StaticTracesInfo;

                            var traces = localProfile.GetSensorTraces();
                            foreach (var lTrace in traces)
                            {
                                var lsensor = localProfiles.FirstOrDefault(q => q.Id == lTrace.Id);

                                if (lsensor != null)
                                {
                                    var dev = deviceProfiles.FirstOrDefault(q => q.Uid == lsensor.Uid);
                                    if (dev != null)
                                    {
                                        lTrace.Id = dev.Id;
                                        lTrace.Uid = dev.Uid;
                                        remoteProfile.AddSensorTrace(lTrace);
                                    }
                                }

                            }


                            deviceConn.Save<ChartProfile>(remoteProfile, false);
                        }
                    }

                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                }
            }
        }
    }
}
