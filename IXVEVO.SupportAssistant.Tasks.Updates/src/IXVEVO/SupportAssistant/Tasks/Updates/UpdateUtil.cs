/*
 * Reads update results from a shared encrypted JSON file and expands each update's status history
 * into per-device UpdateItem entries. It merges in updates synced from the signed-in account and
 * returns the result as JSON to Windows Runtime callers. Results are cached per serial number, or
 * under "all", in a static dictionary; launching a scan, changing a viewed mark or ClearCache
 * resets it to null. Viewed update IDs per serial number are kept as JSON in local settings,
 * pruned to IDs still present and used to set IsViewed, while new-detected updates set each
 * device's taskbar alert level. Scans start the external updater with a quoted argument string,
 * count running launches in a local setting, and reload results when it exits with 0 or 1. A
 * background preload holds a semaphore that update reads wait on, so reads made during start-up
 * see the preload's scan results.
 */
using IXVEVO.SupportAssistant.Common;
using IXVEVO.SupportAssistant.Common.Models;
using IXVEVO.SupportAssistant.Common.Storage;
using IXVEVO.SupportAssistant.Engine;
using IXVEVO.SupportAssistant.Engine.Devices;
using IXVEVO.SupportAssistant.Engine.HPWSD;
using IXVEVO.SupportAssistant.Engine.Launcher;
using IXVEVO.SupportAssistant.Engine.LocalHost;
using IXVEVO.SupportAssistant.Engine.Profile;
using IXVEVO.SupportAssistant.Tasks.Messages;
using IXVEVO.SupportAssistant.Tasks.ScanTasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.ViewManagement;

namespace IXVEVO.SupportAssistant.Tasks.Updates
{
    public sealed class UpdateUtil
    {
        /// <summary>
        /// Holds results keyed by "all" for the unfiltered list or by the requested serial number;
        /// null means the next GetUpdatesAsyncImp call rebuilds it. A miss on any key replaces the
        /// whole dictionary, so looking up one device drops the entries held for other keys.
        /// </summary>
        private static Dictionary<string, List<UpdateItem>> _cache;
        /// <summary>
        /// Created anew by each detection launch, so CancelUpdateDetection cancels only the most
        /// recent run; cancelling stops the reload and the background upload after the updater
        /// exits. It stays null until the first launch.
        /// </summary>
        private static CancellationTokenSource _cts;
        /// <summary>
        /// Sign-in state captured whenever update lists are rebuilt; the viewed-list pruning reads
        /// it to decide how entries for remote devices are handled.
        /// </summary>
        private static bool _isSignedIn;
        /// <summary>
        /// Exit codes handed to the launcher with each exit-code launch of the updater; of these,
        /// only 0 and 1 count as a successful scan in LaunchUpdateDetectionAsyncImp, and 1 also
        /// sets the reboot-required flag.
        /// </summary>
        private static readonly List<int> _updateExitCodeWhiteList = new List<int>() { 0, 1, -1, -993, -995 };

        /// <summary>
        /// Held by PreLoadUpdateData for the whole background preload; the preload wait method
        /// acquires and releases it at once, so readers block only while a preload runs. A
        /// SemaphoreSlim is not reentrant, so code running inside the preload must not reach that
        /// wait method or it would wait on itself.
        /// </summary>
        private static SemaphoreSlim semaphoreHPSA8Data = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serialises SaveUpdateSettings so two concurrent reloads do not write the per-device date
        /// and alert settings at the same time.
        /// </summary>
        private static SemaphoreSlim semaphoreUpdateData = new SemaphoreSlim(1, 1);

        /// <summary>
        /// check is update enabled or not.
        /// </summary>
        /// <returns></returns>
        public static bool IsUpdateEnabled()
        {
            // This feature check gates scanning and loading: when it fails, LoadUpdates returns an
            // empty list and a launch returns "Error".
            var featureConfig = new FeatureConfig();
            return featureConfig.IsFeatureValid("HPUpdate");
        }

        /// <summary>
        /// Determine if it is a remote client card.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public static IAsyncOperation<bool> IsRemoteUpdateCard(string serialNumber)
        {
            return IsRemoteUpdateCardImp(serialNumber).AsAsyncOperation();
        }

        /// <summary>
        /// A remote device counts as a remote card only when none of its merged updates is of PC or
        /// Printer type; local devices get false. Because it goes through GetUpdatesAsyncImp, the
        /// call waits for any running preload and may rebuild the cache and reset the taskbar alert
        /// for this serial number.
        /// </summary>
        private static async Task<bool> IsRemoteUpdateCardImp(string serialNumber)
        {
            if (ProfileCommon.IsRemoteDevice(serialNumber))
            {
                //Remote device, read from the server.
                var updateList = await GetUpdatesAsyncImp(serialNumber);

                // Exists returns false on an empty list, so a remote device with no updates at all
                // also yields true.
                if (updateList.Exists(o => o.Type == UpdateType.PC || o.Type == UpdateType.Printer))
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage(serialNumber + " IsRemoateUpdateCardImp=false");
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Update count=" + updateList.Count);
                    return false;
                }
                if (DebugLog.IsDebug) DebugLog.DebugMessage(serialNumber + " IsRemoateUpdateCardImp=true");
                return true;
            }

            return false;
        }

        public static IAsyncOperation<bool> IsUpdateSettingNeeded(string serialNumber)
        {
            return IsUpdateSettingNeededImp(serialNumber).AsAsyncOperation();
        }

        /// <summary>
        /// Returns true when the user has to be asked for the installation setting: either no
        /// setting string is stored, or the last check was not today and the setting starts with
        /// '0'. For example, a setting beginning with '0' and a last check yesterday gives true,
        /// while one beginning with '1' gives false whatever the date. Remote devices return false
        /// before any of this is checked.
        /// </summary>
        private static async Task<bool> IsUpdateSettingNeededImp(string serialNumber)
        {
            if (DebugLog.IsDebug) DebugLog.DebugMessage("Enter IsUpdateSettingNeededImp.");

            if (ProfileCommon.IsRemoteDevice(serialNumber))
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Return false.");
                return false;
            }

            string updateSetting = UserPreferences.GetInstallationSettingString();
            if (string.IsNullOrEmpty(updateSetting))
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("updateSetting is empty return true.");
                return true;
            }

            // GetLastUpdateCheckDateAsyncImp returns a local time string or an empty string; a
            // failed parse leaves DateTime.MinValue, whose date is never today, so a device with
            // no known check date is treated as not checked today.
            DateTime lastScanDateUTC;
            //JSON is the synced source. if the last scan is not today. reset updateSetting
            //serialNumber may not exist in UserPreferences.MyDeviceList
            DateTime.TryParse(await GetLastUpdateCheckDateAsyncImp(serialNumber), out lastScanDateUTC);
            if (lastScanDateUTC.Date != DateTime.Now.Date)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("updateSetting=" + updateSetting);
                // The empty case has already returned above, so only the first character decides
                // here: anything other than '0' falls through to false.
                if ((!string.IsNullOrEmpty(updateSetting)) && updateSetting[0] != '0')
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Update setting is ON.");
                }
                else
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("return true.");
                    return true;
                }
            }
            else
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Last scan is today.");
            }

            if (DebugLog.IsDebug) DebugLog.DebugMessage("Return false.");
            return false;
        }

        /// <summary>
        /// True only when updates are enabled outside S mode, the machine-wide Install registry
        /// value exists but is empty, and no Updtopt value exists; every other combination reaches
        /// the final false.
        /// </summary>
        public static bool IsUpdateSettingNeededDuringLaunch()
        {
            if (DebugLog.IsDebug) DebugLog.DebugMessage("Enter IsUpdateSettingNeededDuringLaunch.");

            if (IsUpdateEnabled() && !LocalConstants.SMode)
            {
                RegistryStorage storage = new RegistryStorage(RegKeyPaths.HPHC_HKLM);
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Get install key value");
                object installValueObj = storage.GetValue("Install");
                // A missing value gives null and fails the first test, and a non-empty value fails
                // the second, so only a present but empty Install value continues.
                if (installValueObj != null && string.IsNullOrEmpty(installValueObj.ToString()))
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Install key exists and the value is empty");
                    if (storage.GetValue("Updtopt") == null)
                    {
                        if (DebugLog.IsDebug) DebugLog.DebugMessage("Updtopt key doesn't exist, return True.");
                        return true;
                    }
                }
            }

            if (DebugLog.IsDebug) DebugLog.DebugMessage("Return false.");

            return false;
        }

        public static IAsyncOperation<string> GetLastUpdateCheckDate(string serialNumber)
        {
            return GetLastUpdateCheckDateAsyncImp(serialNumber).AsAsyncOperation();
        }

        /// <summary>
        /// Picks the last check date from three sources in order: the per-serial local setting
        /// written by SaveUpdateSettings, then, for a remote card, the synced device's
        /// UpdatesMessagesLastCheck, then the global UserPreferences.LastScanDateUTC that
        /// lastScanDateStr starts with. The chosen text is converted to local time in the sortable
        /// yyyy-MM-ddTHH:mm:ss form, or an empty string is returned.
        /// </summary>
        private static async Task<string> GetLastUpdateCheckDateAsyncImp(string serialNumber)
        {
            if (DebugLog.IsDebug) DebugLog.DebugMessage("Start get last check date " + serialNumber);
            var lastScanDateStr = UserPreferences.LastScanDateUTC;

            // The empty property pattern matches any non-null value, so an existing setting wins
            // even if its text later fails to parse; in that case the method returns an empty
            // string rather than falling back to the other sources.
            if (new LocalSettings(LocalSettingKeys.HPSF_Path).GetValue(string.Format(LocalSettingKeys.HPSF_LastUpdateScanDate, serialNumber)) is
                { } lastUpdateScanDate)
            {
                lastScanDateStr = lastUpdateScanDate.ToString();
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Local last scan date = " + lastScanDateStr);
            }
            else if (await IsRemoteUpdateCardImp(serialNumber) == true)
            {
                //Request update from remote.
                if (DebugLog.IsDebug) DebugLog.DebugMessage($"Remote device");
                // Reached only when no local setting exists and the remote-card check above has
                // passed; that check reads or rebuilds the update cache. If no synced device
                // matches, the global last scan date stays in use.
                var device = (await ProfileCommon.GetDevicesForMessages()).ToList().FirstOrDefault(o => o.SerialNumber == serialNumber);
                if (device is not null)
                {
                    lastScanDateStr = device.UpdatesMessagesLastCheck;
                    if (DebugLog.IsDebug) DebugLog.DebugMessage($"{serialNumber} lastScanDateStr={lastScanDateStr}");
                }
            }

            // Dates whose local year is not later than ten years before the current year are
            // treated as unset. With the current year N, year N-9 is accepted and year N-10
            // returns an empty string; DateTime.MinValue is filtered the same way.
            if (DateTime.TryParse(lastScanDateStr, out var lastScanDate) && lastScanDate.ToLocalTime().Year > DateTime.Now.Year - 10)
            {
                lastScanDateStr = lastScanDate.ToLocalTime()
                    .ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture);
                if (DebugLog.IsDebug) DebugLog.DebugMessage($"lastScanDate={lastScanDateStr}");
                return lastScanDateStr;
            }

            return string.Empty;
        }

        /// <summary>
        /// Get next scheduled update check date/time.
        /// </summary>
        /// <returns></returns>
        public static IAsyncOperation<string> GetNextUpdateCheckDate(string serialNumber)
        {
            return GetNextUpdateCheckDateAsyncImp(serialNumber).AsAsyncOperation();
        }

        /// <summary>
        /// A remote card reads the synced device's next check date; every other serial number,
        /// including remote devices that have PC or Printer updates, falls back to the global next
        /// scan date. The result is local time in sortable form, or empty when nothing parses or no
        /// synced device matches.
        /// </summary>
        private static async Task<string> GetNextUpdateCheckDateAsyncImp(string serialNumber)
        {
            if (DebugLog.IsDebug) DebugLog.DebugMessage("Start get next check date");

            if (await IsRemoteUpdateCardImp(serialNumber) == true)
            {
                //Request update from remote.
                if (DebugLog.IsDebug) DebugLog.DebugMessage($"Remote device");
                var device = (await ProfileCommon.GetDevicesForMessages()).ToList().FirstOrDefault(o => o.SerialNumber == serialNumber);
                if (device is not null && DateTime.TryParse(device.UpdatesMessagesNextCheck, out var lastScanDate))
                {
                    return lastScanDate.ToLocalTime()
                        .ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture);
                }
            }
            else
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Local device");
                if (DateTime.TryParse(UserPreferences.NextScanDateUTC, out var lastScanDate))
                {
                    return lastScanDate.ToLocalTime()
                        .ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture);
                }
            }

            return string.Empty;
        }

        public static IAsyncOperation<string> GetUpdatesAsync()
        {
            return GetUpdatesAsyncString(null).AsAsyncOperation();
        }

        public static IAsyncOperation<string> GetUpdatesAsync(string serialNumber)
        {
            return GetUpdatesAsyncString(serialNumber).AsAsyncOperation();
        }

        /// <summary>
        /// Serialises the merged list to JSON; any exception during loading, merging or alert
        /// updates is logged and turned into an empty string instead of reaching the Windows
        /// Runtime caller.
        /// </summary>
        private static async Task<string> GetUpdatesAsyncString(string serialNumber)
        {
            try
            {
                var strResult = JsonConvert.SerializeObject(await GetUpdatesAsyncImp(serialNumber));
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Finish get update: " + strResult);
                return strResult;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Exception in GetUpdatesAsync " + e.Message + " " + e.StackTrace);
            }

            return "";
        }

        /// <summary>
        /// Builds the update list for one serial number, or for all devices when serialNumber is
        /// null or empty. It waits for the preload, serves from the cache when possible, and
        /// otherwise loads local results, adds synced remote ones, prunes and saves the viewed
        /// lists, filters, sets IsViewed, refreshes taskbar alerts and caches the result. Callers
        /// receive the cached list object itself, so later callers see any changes made to its
        /// items.
        /// </summary>
        private static async Task<List<UpdateItem>> GetUpdatesAsyncImp(string serialNumber)
        {
            // Blocks the calling thread until any running preload releases its semaphore, so reads
            // made during start-up include the preload's scan results.
            WaitPreLoadHPSA8Data();

            if (_cache != null)
            {
                string key = string.IsNullOrEmpty(serialNumber) ? "all" : serialNumber;
                if (_cache.ContainsKey(key))
                {
                    return _cache[key];
                }
            }

            // The whole cache is replaced here, so entries under other keys are lost and get
            // rebuilt on demand.
            _cache = new Dictionary<string, List<UpdateItem>>();
            _isSignedIn = ProfileCommon.IsSignedIn;

            // allUpdates is the very list LoadUpdates returned, so adding remote updates below
            // grows that same list.
            var allUpdates = await LoadUpdates();

#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
            foreach (var update in await ProfileUpdateTask.GetRemoteUpdates(true))
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Add remote update" + update.Title);
                // Remote updates for the host's own serial number are skipped because local
                // results already cover it; others are added unless an entry with the same serial
                // number, software ID, PC serial number and status exists. For example, the same
                // driver reported as NewDetected by two different PCs is kept twice, once per
                // PCSerialNumber.
                if (update.SerialNumber != LocalHost.HostProductInfo.SerialNumber &&
                    !allUpdates.Exists(o => o.SerialNumber == update.SerialNumber && o.SoftwareId == update.SoftwareId &&
                    o.PCSerialNumber == update.PCSerialNumber && o.Status == update.Status))
                {
                    allUpdates.Add(update);
                }
            }
#pragma warning restore CA2007 // Consider calling ConfigureAwait on the awaited task

            // The ViewedUpdate setting is a JSON object mapping serial numbers to lists of viewed
            // software IDs; an empty setting deserialises to null and becomes an empty dictionary.
            var serializedStr = LocalSettings.GetSetting("ViewedUpdate", "", LocalSettingKeys.HPSF_Path).ToString();
            var existedUpdateViews = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(serializedStr) ??
                new Dictionary<string, List<string>>();

            try
            {
                // Each device's viewed list is cut down to IDs that still match an update for that
                // serial number, so updates that have left the results stop counting as viewed.
                // Assigning back to an existing key neither adds nor removes keys, so ElementAt
                // keeps finding the same keys by position.
                for (int i = 0; i < existedUpdateViews.Keys.Count; i++)
                {
                    string sn = existedUpdateViews.Keys.ElementAt(i);
                    // When signed out, reaching a remote device's entry ends the loop, so that
                    // entry and any after it are saved back unchanged.
                    if (!_isSignedIn && ProfileCommon.IsRemoteDevice(sn)) break;

                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Refresh local device update view status: " + sn);

                    var viewedUpdates = new List<string>();
                    foreach (var id in existedUpdateViews[sn])
                    {
                        if (allUpdates.Find(o => o.SerialNumber == sn && o.SoftwareId == id) != null)
                        {
                            if (DebugLog.IsDebug) DebugLog.DebugMessage("Add: " + id);
                            viewedUpdates.Add(id);
                        }
                    }

                    existedUpdateViews[sn] = viewedUpdates;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Exception: " + ex.Message);
            }

            string strExistedUpdateViews = JsonConvert.SerializeObject(existedUpdateViews);
            if (DebugLog.IsDebug) DebugLog.DebugMessage("After refresh local device: " + strExistedUpdateViews);
            // The pruned lists are saved before filtering, so pruning also applies to devices
            // outside the requested serial number.
            LocalSettings.SaveSetting("ViewedUpdate", strExistedUpdateViews, LocalSettingKeys.HPSF_Path);

            List<UpdateItem> tempUpdates = new List<UpdateItem>();

            // The serial number filter ignores case; with no serial number the full merged list is
            // used.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                //No user credential. Display is enabled for local device only.
                var tempList = allUpdates.Where(o => string.Compare(o.SerialNumber, serialNumber, true) == 0);
                if (tempList != null) tempUpdates = tempList.ToList();
            }
            else
            {
                tempUpdates = allUpdates;
            }

            //Mark viewed
            foreach (var update in tempUpdates)
            {
                // Viewed marks match on exact serial number and software ID; an update whose
                // device has no entry keeps the IsViewed value it was loaded with.
                if (existedUpdateViews.ContainsKey(update.SerialNumber) && existedUpdateViews[update.SerialNumber].Contains(update.SoftwareId))
                {
                    update.IsViewed = true;
                }
            }

            // For the all-devices view, alerts are refreshed for the host, every attached device
            // in the profile and every synced device, each serial number once after Distinct.
            if (string.IsNullOrEmpty(serialNumber))
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Refresh all alert(update)");
                var deviceList = new List<string>() { LocalHost.HostProductInfo.SerialNumber };
                var localDeviceList = DeviceInfoCollection.Instance.AttachedDevicesInfoInMyProfile;

                if (DebugLog.IsDebug) DebugLog.DebugMessage("localDeviceList= " + localDeviceList.Count());
                if (localDeviceList != null)
                    deviceList.AddRange(localDeviceList.Select(o => o.SerialNumber));

                var devices = (await ProfileCommon.GetDevicesForMessages())?.ToList();
                if (DebugLog.IsDebug) DebugLog.DebugMessage("devices= " + devices.Count());
                if (devices != null)
                    deviceList.AddRange(devices.Select(o => o.SerialNumber));

                foreach (var sn in deviceList.Distinct())
                {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("refresh device= " + sn);
#pragma warning restore CA1307 // Specify StringComparison for clarity
                    // Only NewDetected updates raise an alert, at the lowest UpdateSeverity value
                    // among them; a device with none is passed null instead of a severity.
                    var newDetectedUpgrades = tempUpdates.FindAll(o => o.SerialNumber == sn && o.Status == UpdateStatus.NewDetected);
                    if (newDetectedUpgrades != null && newDetectedUpgrades.Count > 0)
                    {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                        if (DebugLog.IsDebug) DebugLog.DebugMessage("updates= " + newDetectedUpgrades.Count());
#pragma warning restore CA1307 // Specify StringComparison for clarity
                        UpdateSeverity min = newDetectedUpgrades.Min(o => o.Severity);

                        if (DebugLog.IsDebug) DebugLog.DebugMessage("Severity= " + min);
                        await TaskbarAlertService.SetTaskbar(sn, min, AlertSource.Updates);
                    }
                    else
                    {
                        await TaskbarAlertService.SetTaskbar(sn, null, AlertSource.Updates);
                    }
                }
            }
            else
            {

                if (DebugLog.IsDebug) DebugLog.DebugMessage("Refresh alert(update) for " + serialNumber);
#pragma warning restore CA1307 // Specify StringComparison for clarity
                // With a serial number only that device's alert is refreshed, using the list
                // already filtered to it.
                var newDetectedUpgrades = tempUpdates.FindAll(o => o.Status == UpdateStatus.NewDetected);
                if (newDetectedUpgrades.Count > 0)
                {
                    UpdateSeverity min = newDetectedUpgrades.Min(o => o.Severity);
                    await TaskbarAlertService.SetTaskbar(serialNumber, min, AlertSource.Updates);
                }
                else
                {
                    await TaskbarAlertService.SetTaskbar(serialNumber, null, AlertSource.Updates);
                }
            }

            // Update cache.
            string cacheKey = string.IsNullOrEmpty(serialNumber) ? "all" : serialNumber;
            // Stored under the same key checked at the top, so repeated calls with the same
            // argument return this list until something resets the cache. The postponed rule
            // above may have reset it while the list was built.
            _cache ??= new Dictionary<string, List<UpdateItem>>();
            if (_cache.ContainsKey(cacheKey))
            {
                _cache[cacheKey] = tempUpdates;
            }
            else
            {
                _cache.Add(cacheKey, tempUpdates);
            }

            return tempUpdates;
        }

        /// <summary>
        /// Launch HPUpdate.exe with parameter scan.
        /// </summary>
        /// <returns></returns>
        public static IAsyncOperation<string> LaunchUpdateDetectionAsync(string serialNumber)
        {
            return LaunchUpdateDetectionAsyncImp(serialNumber).AsAsyncOperation();
        }

        /// <summary>
        /// Launch HPUpdate.exe with specific parameter
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="mode"></param>
        /// <param name="onlyScan">True to skip uploading the results after the scan.</param>
        /// <param name="guid">Launched by HPA 7.11</param>
        /// <returns></returns>
        internal static async Task<string> LaunchUpdateDetectionAsyncImp(string serialNumber, string mode = "", bool onlyScan = false, string guid = "")
        {
            if (DebugLog.IsDebug) TaskbarAlertService.SetDebugLogString("LaunchUpdateDetectionAsyncImp");
            if (DebugLog.IsDebug) DebugLog.DebugMessage("LaunchUpdateDetectionAsyncImp");
            // Returns "Error" without launching in S mode or when updates are disabled; the
            // skipped device types below return an empty string instead.
            if (LocalConstants.SMode) return "Error";
            if (!IsUpdateEnabled())
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("HSA version is not right, HPUpdate can't be run.");
                return "Error";
            }

            // Only a targeted scan with a mode is filtered by device type: attached peripherals,
            // headphones, monitors, accessories and docks return an empty string, matched by
            // comparing ProductType with each enum member's hash code as text.
            if (!string.IsNullOrEmpty(serialNumber) && !string.IsNullOrEmpty(mode))
            {
                var device = DeviceInfoCollection.Instance.AttachedDevicesInfoInMyProfile.
                    FirstOrDefault(o => o.SerialNumber == serialNumber);
                if (device != null)
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("device.ProductType= " + device.ProductType);
                    if (device.ProductType == ProductTypeEnum.Peripheral.GetHashCode().ToString() ||
                        device.ProductType == ProductTypeEnum.Headphone.GetHashCode().ToString() ||
                        device.ProductType == ProductTypeEnum.Monitor.GetHashCode().ToString() ||
                        device.ProductType == ProductTypeEnum.Accessory.GetHashCode().ToString() ||
                        device.ProductType == ProductTypeEnum.Dock.GetHashCode().ToString())
                    {
                        return "";
                    }
                }
            }

            try
            {
                // A new token source replaces the previous one on every launch, so a cancel issued
                // before this point does not carry over to this run.
                _cts = new CancellationTokenSource();
                var version = Windows.ApplicationModel.Package.Current.Id.Version.Major.ToString() + "." + Windows.ApplicationModel.Package.Current.Id.Version.Minor.ToString() + "." +
                                Windows.ApplicationModel.Package.Current.Id.Version.Build.ToString() + "." +
                                Windows.ApplicationModel.Package.Current.Id.Version.Revision.ToString();
                // The version sent to the updater is the client prefix followed by the package's
                // major.minor.build.revision.
                version = SharedCommon.Client + version;
                bool isCipOptInOrInstallationEnabled = UserPreferences.CIPOptin || UserPreferences.EnableInstallation;
                // Seven quoted positional arguments: UI language, serial number, last scan date,
                // next scan date, version, session ID and the semicolon-joined parameter block; a
                // mode, if present, is appended unquoted.
                var args = "\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\"";

                // A session ID is generated once and reused by later launches while
                // LocalConstants.SessionID keeps its value.
                if (string.IsNullOrEmpty(LocalConstants.SessionID))
                {
                    LocalConstants.SessionID = Guid.NewGuid().ToString();
                }

                if (DebugLog.IsDebug) DebugLog.DebugMessage("Start get current window size");
                string height = string.Empty, width = string.Empty, top = string.Empty, left = string.Empty;

                // Window size and position are optional; if reading the view or the current
                // thread's window throws, for example on a thread without a CoreWindow, the empty
                // strings are sent.
                try
                {
                    var size = ApplicationView.PreferredLaunchViewSize;
                    height = size.Height.ToString();
                    width = size.Width.ToString();

                    var bound = CoreWindow.GetForCurrentThread().Bounds;
                    top = Math.Ceiling(bound.Y).ToString();

                    bound = CoreWindow.GetForCurrentThread().Bounds;
                    left = Math.Ceiling(bound.X).ToString();
                }
                catch
                {
                }

                // An untargeted launch scans the host: the host's serial number is used from here
                // on, and mode "b" becomes "ba".
                if (string.IsNullOrEmpty(serialNumber))
                {
                    serialNumber = LocalHost.HostProductInfo.SerialNumber;
                    if (mode == "b") mode = "ba";
                }

                int warranty = (int)HPWarrantyHelper.GetWarrantyStatus(LocalHost.HostProductInfo.SerialNumber);
                bool isSignedIn = ProfileCommon.IsUserSignedIn || ProfileCommon.KeepSignedIn;
                // Eleven fields joined by ';' in this order: installation setting, scan day, scan
                // time, whether CIP opt-in or installation is enabled, a constant true,
                // width, height, left, top, warranty status as an integer and the signed-in flag.
                string newParameter = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}", UserPreferences.GetInstallationSettingString(),
                    UserPreferences.ScanDayofWeekSetting,
                    UserPreferences.ScanTimeSetting, isCipOptInOrInstallationEnabled, true, width, height, left, top, warranty, isSignedIn);

                var argsFormat = string.Format(args, UserPreferences.UILanguage, serialNumber, UserPreferences.LastScanDateUTC,
                    UserPreferences.NextScanDateUTC, version, LocalConstants.SessionID, newParameter);
                if (!string.IsNullOrEmpty(mode))
                {
                    argsFormat += " " + mode;
                }

                if (DebugLog.IsDebug) DebugLog.DebugMessage("LaunchUpdate args: " + argsFormat);
                if (DebugLog.IsDebug) TaskbarAlertService.SetDebugLogString("LaunchUpdate args: " + argsFormat);

                // The update-process setting counts launches in progress so CloseUpdateExe can
                // tell whether one is running. When the setting is absent the count starts at 1;
                // an existing value of 2 becomes 3. The write after the block creates the setting
                // on the first launch, and the count is lowered again after the process exits.
                var settings = new LocalSettings(LocalSettingKeys.HPSF_Path);
                object obj = settings.GetValue(LocalSettingKeys.HPSF_UpdateProcess);
                int currentProcessCount = 1;
                if (obj != null)
                {
                    currentProcessCount = (int)obj;
                    currentProcessCount++;
                    settings.SetValue(LocalSettingKeys.HPSF_UpdateProcess, currentProcessCount);
                }

                if (DebugLog.IsDebug) DebugLog.DebugMessage("currentProcessCount: " + currentProcessCount);
                settings.SetValue(LocalSettingKeys.HPSF_UpdateProcess, currentProcessCount);

                // Starts the updater and waits for its exit code. During the weekly scan the exit
                // is raced against the sleep-state task: if sleep wins, the method returns "Error"
                // at once, leaving the counter raised and the cache untouched. Task.WaitAny blocks
                // the current thread instead of awaiting.
                var task = LaunchHPUpdate(argsFormat, true);
                var scanResult = -1;
                if (SharedCommon.IsInWeeklyScan)
                {
                    var sleepStateTask = LocalHost.Power.GetCheckSleepStateTask().AsTask();
                    if (Task.WaitAny(task, sleepStateTask) == 0)
                    {
                        scanResult = task.Result;
                    }
                    else
                    {
                        if (DebugLog.IsDebug) DebugLog.DebugMessage("Entered sleep mode, return.");
                        return "Error";
                    }
                }
                else
                {
                    scanResult = await task;
                }

                // The counter is read again because a forced close may have reset it in the
                // meantime; for example, after a reset to 0 the decrement gives -1, which is not
                // written, so the stored 0 is kept.
                obj = settings.GetValue(LocalSettingKeys.HPSF_UpdateProcess);
                if (obj != null)
                {
                    currentProcessCount = (int)obj;
                    currentProcessCount--;
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("currentProcessCount: " + currentProcessCount);
                    if (currentProcessCount >= 0)
                        settings.SetValue(LocalSettingKeys.HPSF_UpdateProcess, currentProcessCount);
                }

                if (DebugLog.IsDebug) TaskbarAlertService.SetDebugLogString("Executing HPUpdate.exe= " + scanResult);
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Executing HPUpdate.exe= " + scanResult);
                // Exit code 1 is a successful scan that needs a reboot; any other code clears the
                // flag.
                TaskbarAlertService.RebootRequired = (scanResult == 1);

                // The cache is dropped even when the scan failed, so the next read reloads from
                // disk.
                _cache = null;
                // Only exit codes 0 and 1 without a cancel reload results; LoadUpdates(true) also
                // copies per-device dates and alert states from the settings file into local
                // settings.
                if ((scanResult == 0 || scanResult == 1) && !_cts.IsCancellationRequested)
                {
                    var ret = await LoadUpdates(true);
                    if (ret == null) ret = new List<UpdateItem>();

#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
                    // The upload to the account is queued on a low-priority pool thread and not
                    // awaited, so the JSON returns without waiting for it. It is skipped for
                    // scan-only launches, after a cancel, and when nobody is signed in.
                    Windows.System.Threading.ThreadPool.RunAsync(async (workItem) =>
                        {
                            if (!onlyScan && !_cts.IsCancellationRequested && (ProfileCommon.IsUserSignedIn || ProfileCommon.KeepSignedIn))
                            {
                                await new ProfileUpdateTask().UploadUpdateAsyncImp(serialNumber);
                            }
                        }, WorkItemPriority.Low);
#pragma warning restore CA2007 // Consider calling ConfigureAwait on the awaited task
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        // Returns only the scanned device's updates, matched by exact serial
                        // number.
                        return JsonConvert.SerializeObject(ret.FindAll(o => o.SerialNumber == serialNumber) ?? new List<UpdateItem>());
                    }
                    else
                    {

                        return JsonConvert.SerializeObject(ret);
                    }
                }
                else
                {
                    return "Error";
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Exception in LaunchUpdateDetectionAsyncImp=" + ex.Message);
            }

            return "Error";
        }

        /// <summary>
        /// Shows the updater's reboot prompt in the UI language and returns without waiting for the
        /// process to exit.
        /// </summary>
        internal static Task LaunchRebootPopup()
        {
            return LaunchHPUpdate(string.Format("\"{0}\" \"{1}\"", "reboot", UserPreferences.UILanguage), false);
        }

        /// <summary>
        /// Cancel HPUpdate.exe
        /// </summary>
        internal static void CancelUpdateDetection()
        {
            // Does nothing before the first launch. Otherwise it cancels the token, so the running
            // launch skips its reload and upload, and sends a Cancel request to the updater
            // without waiting.
            if (_cts is not null)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("CancelUpdateDetection");
                _cts.Cancel();
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Cancel HPUpdate.exe");
                LaunchHPUpdate("Cancel", false);//cancle hpupdate.exe
            }
        }

        /// <summary>
        /// Close the running HPUpdate.exe.
        /// </summary>
        /// <param name="force">True, closes it even if no process is counted and resets the count.</param>
        /// <returns>True if a close was requested.</returns>
        public static bool CloseUpdateExe(bool force)
        {
            if (DebugLog.IsDebug) DebugLog.DebugMessage("CloseUpdateExe");

            // Reads the running-launch counter kept by LaunchUpdateDetectionAsyncImp; a missing
            // setting counts as 0.
            var localSettings = new LocalSettings(LocalSettingKeys.HPSF_Path);
            object obj = localSettings.GetValue(LocalSettingKeys.HPSF_UpdateProcess);
            int currentProcessCount = 0;
            if (obj != null)
            {
                currentProcessCount = (int)obj;
            }

            if (DebugLog.IsDebug) DebugLog.DebugMessage("currentProcessCount= " + currentProcessCount);

            // Both requests are queued on the thread pool and not awaited, so true comes back as
            // soon as they are queued, before the updater has shut down or the upload has
            // finished.
            if (currentProcessCount > 0 || force)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("One update is running, try to close it.");

                Windows.System.Threading.ThreadPool.RunAsync(async (workItem) =>
                {
                    // A forced close resets the counter to 0 only if the setting already exists,
                    // so forcing before any launch leaves it absent.
                    if (force)
                    {
                        obj = localSettings.GetValue(LocalSettingKeys.HPSF_UpdateProcess);
                        if (obj != null)
                        {
                            if (DebugLog.IsDebug) DebugLog.DebugMessage("currentProcessCount: " + 0);
                            localSettings.SetValue(LocalSettingKeys.HPSF_UpdateProcess, 0);
                        }
                    }

                    await LaunchHPUpdate("shutdown", false);
                }, WorkItemPriority.Normal);

                // The host's results are uploaded whenever someone is signed in, whichever device
                // was being scanned.
                Windows.System.Threading.ThreadPool.RunAsync(async (workItem) =>
                {
                    if (ProfileCommon.IsUserSignedIn || ProfileCommon.KeepSignedIn)
                    {
                        await new ProfileUpdateTask().UploadUpdateAsyncImp(LocalHost.HostProductInfo.SerialNumber);
                    }
                }, WorkItemPriority.Low);

                if (DebugLog.IsDebug) DebugLog.DebugMessage("One update is running, return true.");
                return true;
            }

            if (DebugLog.IsDebug) DebugLog.DebugMessage("No update is running, return false");
            return false;
        }

        /// <summary>
        /// Load previous updates.json
        /// </summary>
        /// <returns></returns>
        internal static async Task<List<UpdateItem>> LoadUpdates(bool saveSettings = false)
        {
            // Reads the decrypted results file, keeps PC updates and updates for devices attached
            // in the profile, expands each through ParseRemoteDeviceUpdate and records the update
            // states. A missing file, a null parse result, disabled updates or any exception each
            // give an empty list.
            try
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("LoadUpdates");
                if (!IsUpdateEnabled()) return new List<UpdateItem>();

                string path = Path.Combine(SharedCommon.ProgramDataPath, "IXVEVO\\IXVEVO Support Framework\\Devices\\UpdatesLight.json");
                FileSystemStorage fileStorage = new FileSystemStorage(path);
                if (await fileStorage.CheckFileExistAsync())
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("UpdatesLight.json exists");
                    //File exist
                    string content = DataProtection.DecryptSharedContentAsync(await fileStorage.ReadTextAsync());
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("UpdatesLight.json content: " + content);
                    if (DebugLog.IsDebug) TaskbarAlertService.SetDebugLogString("updates.json content: " + content);

                    var setting = new JsonSerializerSettings()
                    {
                        CheckAdditionalContent = false
                    };

                    HPUpdateData updates = JsonConvert.DeserializeObject<HPUpdateData>(content, setting);
                    if (updates is null)
                    {
                        fileStorage = null;
                        if (DebugLog.IsDebug) DebugLog.DebugMessage("Updates is null.");
                        return new List<UpdateItem>();
                    }

                    // With saveSettings, per-device dates and alert states are copied from the
                    // settings file, and only after the results file has parsed successfully.
                    if (saveSettings) await SaveUpdateSettings();

                    var list = DeviceInfoCollection.Instance.AttachedDevicesInfoInMyProfile.ToList();

                    var resultUpdates = new List<UpdateItem>();
                    if (updates.Updates != null)
                    {
                        foreach (var update in updates.Updates)
                        {
#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
                            // An empty AssociatedDevice marks a PC update; a device serial number
                            // is matched case-insensitively against the attached devices, so
                            // results for devices that are no longer attached are dropped.
                            if (string.IsNullOrEmpty(update.AssociatedDevice) || list.Exists(o => string.Compare(o.SerialNumber, update.AssociatedDevice, true) == 0))
#pragma warning restore CA2007 // Consider calling ConfigureAwait on the awaited task
                            {
                                if (DebugLog.IsDebug) DebugLog.DebugMessage("Add to result: " + update.Title);
                                // Parsed as local results, so every NewDetected or pending history
                                // entry is returned, with the host's serial number recorded as the
                                // PC serial number.
                                var result = ParseRemoteDeviceUpdate(update, false, LocalHost.HostProductInfo.SerialNumber);
                                resultUpdates.AddRange(result);
                                if (DebugLog.IsDebug) DebugLog.DebugMessage("Load UpdatesLight.json successfully");
                            }
                        }
                    }

                    //Store update states
                    if (updates.UpdateStates != null)
                    {
                        // Each state becomes SPName_Mode_Result_Result2 and the entries are joined
                        // by commas; two states a/1/0/0 and b/2/1/0 give "a_1_0_0,b_2_1_0" once
                        // the trailing comma is removed. An empty UpdateStates list stores an
                        // empty string.
                        var stateData = string.Empty;
                        foreach (var state in updates.UpdateStates)
                        {
                            stateData += $"{state.SPName}_{state.Mode}_{state.Result}_{state.Result2},";
                        }

                        if (stateData.Length > 0) stateData = stateData.Remove(stateData.Length - 1);

                        if (DebugLog.IsDebug) DebugLog.DebugMessage("Update stateData: " + stateData);
                        new LocalSettings(LocalSettingKeys.HPSF_Path).SetValue(LocalSettingKeys.HPSF_UpdateStateDate, stateData);
                    }

                    return resultUpdates;
                }
                else
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("The updates.json doesn't exist.");
                    return new List<UpdateItem>();
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Exception in LoadUpdates= " + e.Message + " " + e.StackTrace);
            }

            return new List<UpdateItem>();
        }

        /// <summary>
        /// Get remote updates into collection.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="isRemote"></param>
        /// <param name="PCSerialNumber"></param>
        /// <returns></returns>
        internal static List<UpdateItem> ParseRemoteDeviceUpdate(DeviceUpdateInterchange item, bool isRemote, string PCSerialNumber)
        {
            // Fills a template item from the interchange record, then makes one copy per status
            // history entry, newest first. The template itself is not added to the result, so a
            // record without history gives an empty list.
            List<UpdateItem> result = new List<UpdateItem>();
            UpdateItem update = new UpdateItem();

            // An empty AssociatedDevice means a PC update on the host; anything else is typed
            // Printer under the associated serial number.
            if (string.IsNullOrEmpty(item.AssociatedDevice))
            {
                //PC
                update.SerialNumber = HostProductInfo.SerialNumber;
                update.Type = UpdateType.PC;
            }
            else
            {
                update.SerialNumber = item.AssociatedDevice;
                update.Type = UpdateType.Printer;
            }

            update.PCSerialNumber = PCSerialNumber;
            update.Title = item.Title;
            update.AdditionalInfo = item.Description;
            DateTime.TryParse(item.DateSaved, out DateTime dateSaved);
            // A date that fails to parse becomes DateTime.MinValue before conversion; the "s"
            // format writes local time without an offset.
            update.DetectedDate = dateSaved.ToLocalTime().ToString("s"); //JSON uses ISO 8601, it is without timezone and not local.
            update.SoftwareId = item.SoftwareId;
            update.Version = item.Version;
            update.Size = item.Size == null ? "" : item.Size.ToString();

            // An SPState of -1 marks the update as pending, and every history copy inherits that
            // flag.
            update.IsPending = (item.SPState == -1);
            // Severity is parsed from its text form; text that names no UpdateSeverity leaves the
            // item's default severity.
            if (Enum.TryParse(item.Severity + "", out UpdateSeverity s)) update.Severity = s;
            if (item.StatusHistory != null && item.StatusHistory.Count > 0)
            {
                // Sorting ascending by parsed change date and then reversing puts the newest entry
                // at index 0; entries with unparseable dates sort as DateTime.MinValue and end up
                // last.
                var list = item.StatusHistory.ToList();
                list.Sort(SortByDate);
                list.Reverse();

                var historyUpdates = new List<UpdateItem>();
                int index = 0;
                foreach (var status in list)
                {
                    UpdateItem historyUpdate = new UpdateItem();
                    historyUpdate.Title = update.Title;
                    historyUpdate.SerialNumber = update.SerialNumber;
                    historyUpdate.Type = update.Type;
                    historyUpdate.PCSerialNumber = update.PCSerialNumber;
                    historyUpdate.Severity = update.Severity;
                    historyUpdate.AdditionalInfo = update.AdditionalInfo;
                    historyUpdate.DetectedDate = update.DetectedDate;
                    historyUpdate.SoftwareId = update.SoftwareId;
                    historyUpdate.Version = update.Version;
                    historyUpdate.Size = update.Size;
                    historyUpdate.IsPending = update.IsPending;

                    UpdateResultCode rc;
                    // A result code that fails to parse, or that matches no case below, leaves
                    // Status at the value a new UpdateItem starts with.
                    Enum.TryParse(status.Result + "", out rc);
                    DateTime.TryParse(status.ChangeDate, out DateTime changeDate);
                    historyUpdate.StatusChangeDate = changeDate.ToLocalTime().ToString("s");

                    switch (rc)
                    {
                        case UpdateResultCode.Postpone1Week:
                        case UpdateResultCode.Postpone1Month:
                        case UpdateResultCode.Postpone1Day:
                            historyUpdate.Status = UpdateStatus.Postponed;
                            break;
                        case UpdateResultCode.PostponeNever:
                            historyUpdate.Status = UpdateStatus.Deleted;
                            break;
                        case UpdateResultCode.SuccessNoReboot:
                        case UpdateResultCode.SuccessReboot:
                            historyUpdate.Status = UpdateStatus.Completed;
                            break;
                        case UpdateResultCode.Cancel:
                            historyUpdate.Status = UpdateStatus.Cancelled;
                            break;
                        case UpdateResultCode.FailDownload:
                        case UpdateResultCode.FailSignatureCode:
                        case UpdateResultCode.FailInvalidDetailFile:
                        case UpdateResultCode.FailTimeout:
                        case UpdateResultCode.FailInstall:
                        case UpdateResultCode.FailInvalidSilentCommand:
                        case UpdateResultCode.InvalidPackageWrapper:
                        case UpdateResultCode.ExtractError:
                            historyUpdate.Status = UpdateStatus.Failed;
                            break;
                        case UpdateResultCode.StoppedInstall:
                        case UpdateResultCode.Skipped:
                            historyUpdate.Status = UpdateStatus.Skipped;
                            break;
                        case UpdateResultCode.FailUnknownReturnCode:
                            historyUpdate.Status = UpdateStatus.Unknown;
                            break;
                    }

                    // Local parsing returns every entry that is NewDetected or pending. For remote
                    // parsing only the newest entry can be added here: a qualifying entry at index
                    // 1 or later ends the loop, so later entries are not added to historyUpdates
                    // either. Because all copies share IsPending, a pending remote update keeps only
                    // its newest entry in historyUpdates.
                    if (historyUpdate.Status == UpdateStatus.NewDetected || historyUpdate.IsPending)
                    {
                        if (isRemote)
                        {
                            if (index>0) break;

                            result.Add(historyUpdate);
                        }
                        else
                        {
                            result.Add(historyUpdate);
                        }
                    }

                    historyUpdates.Add(historyUpdate);
                    index++;
                }

                //All updates are newly detected
                if (!historyUpdates.Exists(o => o.Status == UpdateStatus.Deleted || o.Status == UpdateStatus.Failed || o.Status == UpdateStatus.Completed || o.Status == UpdateStatus.Cancelled || o.Status == UpdateStatus.Skipped || o.Status == UpdateStatus.Unknown))
                {
                    // Runs only when no entry has a final status (Deleted, Failed, Completed,
                    // Cancelled, Skipped or Unknown). Each postponed entry whose change date, stored
                    // in local time, is not later than the local time now goes back to NewDetected
                    // and loses its viewed mark, so it alerts again.
                    foreach (var up in historyUpdates)
                    {
                        if (up.Status == UpdateStatus.Postponed && DateTime.TryParse(up.StatusChangeDate, out DateTime postponeDate))
                        {
                            if (DebugLog.IsDebug) DebugLog.DebugMessage("Postpone update");
                            if (DebugLog.IsDebug) DebugLog.DebugMessage($"DateTime.Now={DateTime.Now}");
                            if (DebugLog.IsDebug) DebugLog.DebugMessage($"postponeDate={postponeDate}");
                            if (DateTime.Now >= postponeDate)
                            {
                                up.Status = UpdateStatus.NewDetected;
                                SaveViewStatus(up.SerialNumber, up.SoftwareId, false);
                            }
                        }
                    }
                }

                // Remote parsing appends every kept history copy after any entries already added
                // above.
                if (isRemote) result.AddRange(historyUpdates);
            }
            return result;
        }

        /// <summary>
        /// Copies each device's last check, last status check and alert status from the decrypted
        /// settings file into per-serial local settings, where GetLastUpdateCheckDateAsyncImp reads
        /// the last check back. The semaphore is released in finally even if reading or decrypting
        /// throws, and the exception then reaches the caller.
        /// </summary>
        private static async Task SaveUpdateSettings()
        {
            try
            {
                await semaphoreUpdateData.WaitAsync();

                if (DebugLog.IsDebug) DebugLog.DebugMessage("GetUpdatesSetting");

                string path = Path.Combine(@"%programdata%\IXVEVO\IXVEVO Support Framework\Devices", "UpdatesSettings.json");
                FileSystemStorage fileStorage = new FileSystemStorage(path);
                if (await fileStorage.CheckFileExistAsync())
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("UpdatesSettings.json exists");
                    //File exist
                    string content = DataProtection.DecryptSharedContentAsync(await fileStorage.ReadTextAsync());
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("UpdatesSettings.json content: " + content);
                    if (DebugLog.IsDebug) TaskbarAlertService.SetDebugLogString("UpdatesSettings.json content: " + content);

                    var setting = new JsonSerializerSettings()
                    {
                        CheckAdditionalContent = false
                    };

                    HPSAUpdateSetting updates = JsonConvert.DeserializeObject<HPSAUpdateSetting>(content, setting);
                    if (updates != null && updates.Devices != null)
                    {
                        foreach (var device in updates.Devices)
                        {
                            // An entry with no serial number describes the host.
                            if (string.IsNullOrEmpty(device.SerialNumber))
                            {
                                device.SerialNumber = HostProductInfo.SerialNumber;
                            }

                            var localSettings = new LocalSettings(LocalSettingKeys.HPSF_Path);
                            localSettings.SetValue(string.Format(LocalSettingKeys.HPSF_LastUpdateScanDate, device.SerialNumber), device.LastCheck);
                            localSettings.SetValue(string.Format(LocalSettingKeys.HPSF_LastUpdateStatusScanDate, device.SerialNumber), device.LastStatusCheck);
                            localSettings.SetValue(string.Format(LocalSettingKeys.HPSF_UpdateAlert, device.SerialNumber), device.AlertStatus);
                        }
                    }
                }

                if (DebugLog.IsDebug) DebugLog.DebugMessage("Finish SaveUpdateSettings");
                fileStorage = null;
            }
            finally
            {
                semaphoreUpdateData.Release();
            }
        }

        internal static void ClearCache()
        {
            // Forces the next GetUpdatesAsyncImp call to rebuild every list.
            _cache = null;
        }

        /// <summary>
        /// Sort update history by date.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        internal static int SortByDate(DeviceUpdateStatusHistoryInterchange x, DeviceUpdateStatusHistoryInterchange y)
        {
            // Unparseable dates count as DateTime.MinValue and so compare earliest; the result
            // follows DateTime.CompareTo, negative when x is older.
            DateTime.TryParse(x.ChangeDate, out DateTime date1);
            DateTime.TryParse(y.ChangeDate, out DateTime date2);
            return date1.CompareTo(date2);
        }

        /// <summary>
        /// Wait until the preloading of HPSA8 data has finished.
        /// </summary>
        /// <returns></returns>
        public static void WaitPreLoadHPSA8Data()
        {
            // Acquiring and at once releasing acts as a barrier: the call returns immediately when
            // no preload holds the semaphore, and otherwise blocks the calling thread until
            // PreLoadUpdateData finishes. It also returns immediately if the preload work item has
            // not yet taken the semaphore.
            try
            {
                semaphoreHPSA8Data.Wait();
            }
            finally
            {
                semaphoreHPSA8Data.Release();
            }
        }

        /// <summary>
        /// Preload HPSA8 data in advance to improve performance.
        /// </summary>
        /// <returns></returns>
        public static void PreLoadUpdateData()
        {
            // Queues the preload on the thread pool and returns at once. The work item holds the
            // preload semaphore throughout: it converts older repair history, saves older
            // messages, refreshes viewed marks, runs a scan-only host scan in mode "p", copies
            // settings dates and clears StateData, releasing the semaphore in finally even on
            // failure.
            Windows.System.Threading.ThreadPool.RunAsync(async (workItem) =>
            {
                try
                {
                    semaphoreHPSA8Data.Wait();

                    //Update repair action history format.
                    await TaskOperation.Repair8xFileTo9xFiles();
                    // The message save and the scan run at the same time; Task.WaitAll blocks this
                    // pool thread until both finish and rethrows any failure as an
                    // AggregateException.
                    var hsaMsgTask = UpgradeHelper8X.SaveHPSA8Messages();

                    await PreloadUpdateViewStatus();
                    // onlyScan is true, so this launch reloads results without uploading them;
                    // nothing on this path may reach GetUpdatesAsyncImp, which would wait on the
                    // semaphore this work item holds.
                    var allList = LaunchUpdateDetectionAsyncImp(LocalHost.HostProductInfo.SerialNumber, "p", true);

                    Task.WaitAll(hsaMsgTask, allList);
                    await SaveUpdateSettings();//Update setting dates in local file.
                                               //Clear state data.
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Clear StateData");
                    // StateData is cleared only after the scan and the settings copy complete; an
                    // exception earlier skips it.
                    new RegistryStorage(RegKeyPaths.HPHC_HKLM).SetValue("StateData", "");
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("End clear StateData");
                }
                finally
                {
                    semaphoreHPSA8Data.Release();
                }
            }, WorkItemPriority.Normal);
        }

        /// <summary>
        /// Preload update view status.
        /// </summary>
        /// <returns></returns>
        internal static async Task PreloadUpdateViewStatus()
        {
            // Refreshes the attached and host device lists first so LoadUpdates filters against
            // current devices. It then merges remote updates and prunes the viewed lists the same
            // way GetUpdatesAsyncImp does, writing the result to the ViewedUpdate setting, without
            // touching the cache or taskbar alerts.
            await DeviceInfoCollection.Instance.RefreshAttachedDevices();
            await DeviceInfoCollection.Instance.RefreshHostDevices();
            _isSignedIn = ProfileCommon.IsSignedIn;

            List<UpdateItem> allUpdates = await LoadUpdates();

            // remote updates

#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
            foreach (var update in await ProfileUpdateTask.GetRemoteUpdates(true))
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Add remote update" + update.Title);
                if (update.SerialNumber != LocalHost.HostProductInfo.SerialNumber &&
                    !allUpdates.Exists(o => o.SerialNumber == update.SerialNumber && o.SoftwareId == update.SoftwareId
                    && o.PCSerialNumber == update.PCSerialNumber && o.Status == update.Status))
                {
                    allUpdates.Add(update);
                }
            }
#pragma warning restore CA2007 // Consider calling ConfigureAwait on the awaited task

            var serializedStr = LocalSettings.GetSetting("ViewedUpdate", "", LocalSettingKeys.HPSF_Path).ToString();
            var updatedViews = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(serializedStr) ?? new Dictionary<string, List<string>>();
            if (DebugLog.IsDebug) DebugLog.DebugMessage("ViewedUpdate: " + serializedStr);
            try
            {
                for (int i = 0; i < updatedViews.Keys.Count; i++)
                {
                    string sn = updatedViews.Keys.ElementAt(i);
                    if (!_isSignedIn && ProfileCommon.IsRemoteDevice(sn)) break;

                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Refresh local device update view status: " + sn);

                    var viewedUpdates = new List<string>();
                    foreach (var id in updatedViews[sn])
                    {

                        if (allUpdates.Find(o => o.SerialNumber == sn && o.SoftwareId == id) != null)
                        {
                            if (DebugLog.IsDebug) DebugLog.DebugMessage("Add: " + id);
                            viewedUpdates.Add(id);
                        }
                    }

                    updatedViews[sn] = viewedUpdates;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Exception: " + ex.Message);
            }

            var strUpdatedViews = JsonConvert.SerializeObject(updatedViews);
            if (DebugLog.IsDebug) DebugLog.DebugMessage("After refresh local device: " + strUpdatedViews);
            LocalSettings.SaveSetting("ViewedUpdate", strUpdatedViews, LocalSettingKeys.HPSF_Path);

            // The IsViewed marks go on this method's own list, which is not stored in the cache.
            foreach (var update in allUpdates)
            {
                if (updatedViews.ContainsKey(update.SerialNumber) && updatedViews[update.SerialNumber].Contains(update.SoftwareId))
                {
                    update.IsViewed = true;
                }
            }
        }

        /// <summary>
        /// Add or remove updates.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="id"></param>
        public static void ViewUpdate(string serialNumber, string id)
        {
            // Marks one update as viewed for a device; the list is deduplicated on save, so
            // viewing twice stores the ID once.
            SaveViewStatus(serialNumber, id, true);
        }

        /// <summary>
        /// Reads, changes and writes back the whole ViewedUpdate JSON, and clears the cache so the
        /// next read rebuilds IsViewed. Adding for an unknown serial number creates its list;
        /// removing for a serial number without an entry changes nothing but still rewrites the
        /// setting. For example, {"S1":["a"]} plus a view of "a" stays {"S1":["a"]}, and unviewing
        /// "a" gives {"S1":[]}.
        /// </summary>
        private static void SaveViewStatus(string serialNumber, string id, bool isViewed)
        {
            if (DebugLog.IsDebug) DebugLog.DebugMessage($"ViewUpdate: {serialNumber}, {id}, {isViewed}");
            _cache = null;

            var serializedStr = LocalSettings.GetSetting("ViewedUpdate", "", LocalSettingKeys.HPSF_Path).ToString();
            var existedUpdateViews = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(serializedStr) ?? new Dictionary<string, List<string>>();

            if (existedUpdateViews.ContainsKey(serialNumber))
            {
                var updateViews = existedUpdateViews[serialNumber];
                if (isViewed)
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Add to current " + serialNumber + ": " + id);
                    updateViews.Add(id);
                }
                else if (updateViews.Contains(id))
                {
                    if (DebugLog.IsDebug) DebugLog.DebugMessage("Remove: " + id);
                    updateViews.Remove(id);
                }
                existedUpdateViews[serialNumber] = updateViews.Distinct().ToList();
            }
            else if (isViewed)
            {
                if (DebugLog.IsDebug) DebugLog.DebugMessage("Add " + serialNumber + ": " + id);
                existedUpdateViews.Add(serialNumber, new List<string>() { id });
            }

            string strAfterUpdate = JsonConvert.SerializeObject(existedUpdateViews);
            if (DebugLog.IsDebug) DebugLog.DebugMessage("New viewed update= " + strAfterUpdate);
            LocalSettings.SaveSetting("ViewedUpdate", strAfterUpdate, LocalSettingKeys.HPSF_Path);

            if (DebugLog.IsDebug) DebugLog.DebugMessage("End ViewUpdate");
        }

        /// <summary>
        /// Launch HPUpdater.exe with given arguments.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="waitForExit">True, will wait until it exits and return exit code.</param>
        /// <returns></returns>
        private static async Task<int> LaunchHPUpdate(string args, bool waitForExit)
        {
            // With waitForExit the launcher's exit code is returned; otherwise the process is
            // started without awaiting and 0 is returned whatever happens.
            if (waitForExit)
            {
                return await AppLauncher.LaunchProcessWithExitCode(@"/HPUpdate", args, true, true, _updateExitCodeWhiteList).AsTask();
            }
            else
            {
                // Shutdown and Cancel requests are started through the system launcher; any other
                // argument, such as the reboot prompt, uses the same exit-code launcher as a scan
                // but is not awaited.
                if (args == "shutdown" || args == "Cancel")
                {
                    AppLauncher.LaunchProcessAsSystem(@"/HPUpdate", args, waitForExit).AsTask();
                }
                else
                {
                    AppLauncher.LaunchProcessWithExitCode(@"/HPUpdate", args, true, true, _updateExitCodeWhiteList).AsTask();
                }
            }

            return 0;
        }
    }
}
