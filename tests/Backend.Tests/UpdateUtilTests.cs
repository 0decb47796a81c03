/*
 * Tests for UpdateUtil that run it against a temporary folder. The static constructor points
 * ProgramData, XDG_DATA_HOME and the update catalogue variable into Root before any test runs.
 * Each test's constructor then wipes the program-data and local folders and clears UpdateUtil's
 * cache. It also rewrites the catalogue with a zero-second scan and registers one attached
 * printer. Tests read results back as JSON lists of UpdateItem, from LocalSettings, or from the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.SupportAssistant.Common.Models;
using IXVEVO.SupportAssistant.Common.Storage;
using IXVEVO.SupportAssistant.Engine.Devices;
using IXVEVO.SupportAssistant.Engine.LocalHost;
using IXVEVO.SupportAssistant.Tasks.Messages;
using IXVEVO.SupportAssistant.Tasks.Updates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Calls UpdateUtil as its app does, with the updater stand-in, program data and local state in
    /// a temp folder.
    /// </summary>
    public class UpdateUtilTests
    {
        /// <summary>
        /// Matches the AssociatedDevice of fw-printer and the device saved in the constructor, so
        /// that update belongs to an attached device. XX0000, used by fw-gone, is never attached.
        /// </summary>
        private const string Printer = "CN12345678";
        /// <summary>
        /// Static, so every test in the class shares one temp folder; only its programdata and
        /// local subfolders are wiped between tests.
        /// </summary>
        private static readonly string Root = Repo.NewTempFolder();
        private static readonly string Catalogue = Path.Combine(Root, "catalog.json");
        private static readonly string Devices = Path.Combine(Root, "programdata", "IXVEVO", "IXVEVO Support Framework", "Devices");
        private static readonly string Host;

        static UpdateUtilTests()
        {
            // These run once, before any instance constructor or test, so every later call sees
            // paths inside Root.
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "programdata"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("IXVEVO_UPDATE_CATALOG", Catalogue);
            Host = HostProductInfo.SerialNumber;
        }

        public UpdateUtilTests()
        {
            // Deletes both state folders so each test starts with no settings, viewed marks or
            // counters left by an earlier test. The catalogue file in Root is kept and rewritten
            // below.
            foreach (var folder in new[] { Path.Combine(Root, "programdata"), Path.Combine(Root, "local") })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            UpdateUtil.ClearCache();
            WriteCatalogue(0);
            // A JSON array with one device under AttachedDevices. Wait blocks until the refresh
            // finishes, so the printer is attached before the test body runs.
            LocalSettings.SaveSetting("AttachedDevices", "[{\"SerialNumber\":\"" + Printer + "\",\"ProductType\":\"1\"}]", LocalSettingKeys.HPSF_Path);
            DeviceInfoCollection.Instance.RefreshAttachedDevices().Wait();
        }

        /// <summary>
        /// The tests use ScanSeconds as how long a scan takes: 0 by default, 2 and 60 in the
        /// counter and close tests. sp-bios is installed at 1.20.0 and offered at 1.24.0, so it is
        /// newer. sp-audio is offered at 6.0.0 below the installed 6.0.1, so no test expects it.
        /// sp-camera is not in Installed and carries two history entries, the newer one a day old.
        /// </summary>
        private static void WriteCatalogue(int scanSeconds) => File.WriteAllText(Catalogue, new JObject
        {
            ["ScanSeconds"] = scanSeconds,
            ["Installed"] = new JObject { ["sp-bios"] = "1.20.0", ["sp-audio"] = "6.0.1" },
            ["Updates"] = JArray.Parse(@"[
                { 'SoftwareId': 'sp-bios', 'Title': 'System BIOS', 'Version': '1.24.0', 'Severity': 'Critical' },
                { 'SoftwareId': 'sp-audio', 'Title': 'Audio driver', 'Version': '6.0.0', 'Severity': 'Optional' },
                { 'SoftwareId': 'fw-printer', 'Title': 'Printer firmware', 'Version': '2412.1', 'Severity': 'Recommended', 'AssociatedDevice': 'CN12345678' },
                { 'SoftwareId': 'fw-gone', 'Title': 'Detached printer', 'Version': '1.0', 'AssociatedDevice': 'XX0000' },
                { 'SoftwareId': 'sp-camera', 'Title': 'Camera driver', 'Version': '2.1', 'StatusHistory': [
                    { 'Result': 0, 'ChangeDate': '" + DateTime.UtcNow.AddDays(-3).ToString("o") + @"' },
                    { 'Result': 15, 'ChangeDate': '" + DateTime.UtcNow.AddDays(-1).ToString("o") + @"' } ] } ]")
        }.ToString());

        private static List<UpdateItem> Items(string json) => JsonConvert.DeserializeObject<List<UpdateItem>>(json);

        /// <summary>
        /// Returns object, so assertions compare against a boxed value, such as int for the
        /// update-process counter.
        /// </summary>
        private static object Setting(string key) => new LocalSettings(LocalSettingKeys.HPSF_Path).GetValue(key);

        /// <summary>
        /// Blocks on the ValueTask through AsTask().Result and returns the raw JSON.
        /// </summary>
        private static string Launch() => UpdateUtil.LaunchUpdateDetectionAsync(Host).AsTask().Result;

        [Fact]
        public void LaunchUpdateDetection_RunsTheUpdaterAndReturnsTheHostsNewerUpdates()
        {
            var updates = Items(Launch());

            // sp-audio is left out as older than installed. fw-printer and fw-gone are left out as
            // not belonging to the host.
            Assert.Equal(new[] { "sp-bios", "sp-camera" }, updates.Select(u => u.SoftwareId));
            Assert.Equal(Host, updates[0].PCSerialNumber);
            // The counter goes back to 0 once the launch returns.
            Assert.Equal(0, Setting(LocalSettingKeys.HPSF_UpdateProcess));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), UpdateUtil.GetLastUpdateCheckDate(Host).AsTask().Result);
        }

        [Fact]
        public void LaunchUpdateDetection_CountsItsRunningLaunches()
        {
            // Presets the counter to 2 with a two-second scan. One second in, the launch is still
            // running and the counter reads 3. After it ends it reads 2 again, so a launch adds
            // one while running and removes it when done.
            new LocalSettings(LocalSettingKeys.HPSF_Path).SetValue(LocalSettingKeys.HPSF_UpdateProcess, 2);
            WriteCatalogue(2);

            var launch = UpdateUtil.LaunchUpdateDetectionAsync(Host).AsTask();
            Thread.Sleep(1000);
            Assert.Equal(3, Setting(LocalSettingKeys.HPSF_UpdateProcess));
            launch.Wait();

            Assert.Equal(2, Setting(LocalSettingKeys.HPSF_UpdateProcess));
        }

        [Fact]
        public void CloseUpdateExe_EndsTheRunningScan()
        {
            // With no scan running, CloseUpdateExe returns false.
            Assert.False(UpdateUtil.CloseUpdateExe(false));
            WriteCatalogue(60);
            var watch = Stopwatch.StartNew();
            var launch = UpdateUtil.LaunchUpdateDetectionAsync(Host).AsTask();
            while (!(Setting(LocalSettingKeys.HPSF_UpdateProcess) is int count && count > 0)) Thread.Sleep(50);
            Thread.Sleep(1000);

            Assert.True(UpdateUtil.CloseUpdateExe(false));

            Assert.Equal("Error", launch.Result);
            // Well under the 60-second scan, so the launch ended because it was closed, not
            // because the scan finished.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void GetUpdates_ReturnsTheAttachedDevicesUpdatesAndSetsEachTaskbarAlert()
        {
            // Runs a scan first so GetUpdates has results to read.
            Launch();

            var updates = Items(UpdateUtil.GetUpdatesAsync().AsTask().Result);

            // Host updates plus the attached printer's fw-printer. fw-gone is dropped because
            // XX0000 is not attached.
            Assert.Equal(new[] { "sp-bios", "fw-printer", "sp-camera" }, updates.Select(u => u.SoftwareId));
            Assert.Equal(UpdateType.Printer, updates[1].Type);
            // The host's alert is expected to be Critical, the severity of sp-bios; sp-camera has
            // none. The printer's alert is Recommended from fw-printer.
            Assert.Equal((int)UpdateSeverity.Critical, LocalSettings.GetSetting("Updates_" + Host, null, TaskbarAlertService.Container));
            Assert.Equal((int)UpdateSeverity.Recommended, LocalSettings.GetSetting("Updates_" + Printer, null, TaskbarAlertService.Container));
            Assert.Equal(new[] { "fw-printer" }, Items(UpdateUtil.GetUpdatesAsync(Printer).AsTask().Result).Select(u => u.SoftwareId));
        }

        [Fact]
        public void ViewUpdate_MarksTheUpdateViewedAndDropsMarksOfUpdatesThatLeft()
        {
            // Seeds a viewed mark for fw-old, which is not in the catalogue.
            LocalSettings.SaveSetting("ViewedUpdate", "{\"" + Printer + "\":[\"fw-old\"]}", LocalSettingKeys.HPSF_Path);
            Launch();

            UpdateUtil.ViewUpdate(Printer, "fw-printer");
            // Viewing twice must not store the id twice.
            UpdateUtil.ViewUpdate(Printer, "fw-printer");

            Assert.True(Items(UpdateUtil.GetUpdatesAsync(Printer).AsTask().Result).Single().IsViewed);
            // fw-old is gone and fw-printer appears once.
            Assert.Equal("{\"" + Printer + "\":[\"fw-printer\"]}", Setting("ViewedUpdate"));
        }

        [Fact]
        public void PreLoadUpdateData_ScansAndCopiesTheCheckDates()
        {
            // Sleeps briefly so the preload can start, then blocks on WaitPreLoadHPSA8Data until
            // it ends.
            UpdateUtil.PreLoadUpdateData();
            Thread.Sleep(500);
            UpdateUtil.WaitPreLoadHPSA8Data();

            Assert.NotNull(Setting(string.Format(LocalSettingKeys.HPSF_LastUpdateScanDate, Host)));
            Assert.Equal("", new RegistryStorage(RegKeyPaths.HPHC_HKLM).GetValue("StateData"));
        }

        /// <summary>
        /// Rows: no setting with a check yesterday asks; "0" with a check yesterday asks; "1" never
        /// asks; "0" with a check today does not ask.
        /// </summary>
        [Theory]
        [InlineData(null, -1, true)]
        [InlineData("0", -1, true)]
        [InlineData("1", -1, false)]
        [InlineData("0", 0, false)]
        public void IsUpdateSettingNeeded_AsksUnlessTheSettingIsOnOrTheLastCheckWasToday(string setting, int lastScanDays, bool expected)
        {
            LocalSettings.SaveSetting("InstallationSetting", setting, "UserPreferences");
            LocalSettings.SaveSetting("LastScanDateUTC", DateTime.UtcNow.AddDays(lastScanDays).ToString("o"), "UserPreferences");

            Assert.Equal(expected, UpdateUtil.IsUpdateSettingNeeded(Host).AsTask().Result);
        }

        [Fact]
        public void CheckDates_ComeFromTheSettingsInLocalTimeAndOldOnesCountAsUnset()
        {
            // A fixed future UTC time; the expected string is its local-time sortable form.
            var next = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            LocalSettings.SaveSetting("NextScanDateUTC", next.ToString("o"), "UserPreferences");
            // Eleven years old, so the last-check date is expected to come back empty.
            LocalSettings.SaveSetting("LastScanDateUTC", DateTime.UtcNow.AddYears(-11).ToString("o"), "UserPreferences");

            Assert.Equal(next.ToLocalTime().ToString("s"), UpdateUtil.GetNextUpdateCheckDate(Host).AsTask().Result);
            Assert.Equal("", UpdateUtil.GetLastUpdateCheckDate(Host).AsTask().Result);
            Assert.False(UpdateUtil.IsRemoteUpdateCard(Host).AsTask().Result);
        }

        [Fact]
        public void IsUpdateSettingNeededDuringLaunch_OnlyForAnEmptyInstallValueWithoutUpdtopt()
        {
            var registry = new RegistryStorage(RegKeyPaths.HPHC_HKLM);
            // An empty Install value alone makes the launch ask; adding Updtopt stops it.
            registry.SetValue("Install", "");
            Assert.True(UpdateUtil.IsUpdateSettingNeededDuringLaunch());

            registry.SetValue("Updtopt", "1");
            Assert.False(UpdateUtil.IsUpdateSettingNeededDuringLaunch());
            // Removes the key tree from the 64-bit view so the values do not carry into later
            // tests or runs.
            using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                baseKey.DeleteSubKeyTree(RegKeyPaths.HPHC_HKLM);
        }

        /// <summary>
        /// Each tuple becomes one history entry, with Result set to the code and ChangeDate set to
        /// that many days from now, in round-trip format.
        /// </summary>
        private static DeviceUpdateInterchange Update(params (UpdateResultCode code, int days)[] history) => new DeviceUpdateInterchange
        {
            AssociatedDevice = Printer,
            SoftwareId = "fw",
            StatusHistory = history.Select(h => new DeviceUpdateStatusHistoryInterchange { Result = (int)h.code, ChangeDate = DateTime.UtcNow.AddDays(h.days).ToString("o") }).ToList()
        };

        [Theory]
        [InlineData(UpdateResultCode.Detected, UpdateStatus.NewDetected)]
        [InlineData(UpdateResultCode.Postpone1Week, UpdateStatus.Postponed)]
        [InlineData(UpdateResultCode.PostponeNever, UpdateStatus.Deleted)]
        [InlineData(UpdateResultCode.SuccessReboot, UpdateStatus.Completed)]
        [InlineData(UpdateResultCode.Cancel, UpdateStatus.Cancelled)]
        [InlineData(UpdateResultCode.FailTimeout, UpdateStatus.Failed)]
        [InlineData(UpdateResultCode.StoppedInstall, UpdateStatus.Skipped)]
        [InlineData(UpdateResultCode.FailUnknownReturnCode, UpdateStatus.Unknown)]
        public void ParseRemoteDeviceUpdate_MapsTheNewestResultCodeToAStatus(UpdateResultCode code, UpdateStatus status)
        {
            // One entry dated tomorrow. Last() is checked since the result may hold more than one
            // item.
            var items = UpdateUtil.ParseRemoteDeviceUpdate(Update((code, 1)), true, "PC1");

            Assert.Equal(status, items.Last().Status);
            Assert.Equal(UpdateType.Printer, items.Last().Type);
        }

        [Fact]
        public void ParseRemoteDeviceUpdate_ReturnsLocalEntriesThatAreNewOrPending()
        {
            // With false as the second argument, Detected three days ago followed by
            // SuccessNoReboot yesterday yields one item, NewDetected.
            var items = UpdateUtil.ParseRemoteDeviceUpdate(Update((UpdateResultCode.Detected, -3), (UpdateResultCode.SuccessNoReboot, -1)), false, "PC1");

            Assert.Equal(UpdateStatus.NewDetected, items.Single().Status);
        }

        [Fact]
        public void ParseRemoteDeviceUpdate_BringsAnExpiredPostponementBackAsNewAndUnviewed()
        {
            // Marks fw viewed first so the reset of that mark can be observed.
            UpdateUtil.ViewUpdate(Printer, "fw");

            // A postponement dated yesterday has expired. One dated two days ahead is still
            // pending. FailInstall before the expired postponement gives two items instead of one.
            var expired = UpdateUtil.ParseRemoteDeviceUpdate(Update((UpdateResultCode.Detected, -3), (UpdateResultCode.Postpone1Day, -1)), true, "PC1");
            var pending = UpdateUtil.ParseRemoteDeviceUpdate(Update((UpdateResultCode.Detected, -3), (UpdateResultCode.Postpone1Day, 2)), true, "PC1");
            var closed = UpdateUtil.ParseRemoteDeviceUpdate(Update((UpdateResultCode.FailInstall, -3), (UpdateResultCode.Postpone1Day, -1)), true, "PC1");

            Assert.Equal(UpdateStatus.NewDetected, expired.Single().Status);
            // The expired case empties the printer's viewed list.
            Assert.Equal("{\"" + Printer + "\":[]}", Setting("ViewedUpdate"));
            Assert.Equal(UpdateStatus.Postponed, pending.Single().Status);
            Assert.Equal(new[] { UpdateStatus.Postponed, UpdateStatus.Failed }, closed.Select(i => i.Status).ToArray());
        }
    }
}
