/*
 * Seeds the local settings an app would have written, then calls the public UpdateUtil methods in
 * turn and prints each result. Environment defaults come first, then the saved preferences and the
 * attached-printer list, then the queries for the host serial number. The printer-scoped calls
 * follow in a set order: an update is viewed before the updates are listed again, and the preload
 * is waited on before the last listing.
 */
using System;
using System.IO;
using IXVEVO.SupportAssistant.Common;
using IXVEVO.SupportAssistant.Common.Storage;
using IXVEVO.SupportAssistant.Engine.LocalHost;
using IXVEVO.SupportAssistant.Tasks.Updates;

namespace UpdateUtilExample
{
    /// <summary>
    /// Does the app's part: keeps its preferences and attached printer in the local settings, then
    /// calls each public UpdateUtil method and prints what comes back. Without ProgramData and
    /// IXVEVO_UPDATE_CATALOG set, it uses a temp folder and the catalog.json beside it.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Serial number used both in the attached-device list and in the printer-scoped update
        /// calls, so they all refer to one device.
        /// </summary>
        const string Printer = "CN12345678";

        static void Main()
        {
            // Each variable is set only when it is absent, so values already in the environment
            // are kept.
            if (Environment.GetEnvironmentVariable("ProgramData") == null)
                Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Path.GetTempPath(), "ixvevo-example-programdata"));
            if (Environment.GetEnvironmentVariable("IXVEVO_UPDATE_CATALOG") == null)
                Environment.SetEnvironmentVariable("IXVEVO_UPDATE_CATALOG", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"));

            LocalSettings.SaveSetting("InstallationSetting", "1", UserPreferences.Container);
            // The round-trip "o" format keeps the UTC marker and full precision of the date a week
            // ahead.
            LocalSettings.SaveSetting("NextScanDateUTC", DateTime.UtcNow.AddDays(7).ToString("o"), UserPreferences.Container);
            // The JSON is built by concatenation, so the serial must contain no quote or backslash
            // for it to stay valid.
            LocalSettings.SaveSetting("AttachedDevices", "[{\"SerialNumber\":\"" + Printer + "\",\"ProductType\":\"1\"}]", LocalSettingKeys.HPSF_Path);
            var host = HostProductInfo.SerialNumber;

            Console.WriteLine("Host serial number                = " + host);
            Console.WriteLine("IsUpdateEnabled                   = " + UpdateUtil.IsUpdateEnabled());
            Console.WriteLine("IsUpdateSettingNeededDuringLaunch = " + UpdateUtil.IsUpdateSettingNeededDuringLaunch());
            // AsTask().Result blocks until each call finishes, so results print in call order.
            Console.WriteLine("IsUpdateSettingNeeded             = " + UpdateUtil.IsUpdateSettingNeeded(host).AsTask().Result);
            Console.WriteLine("IsRemoteUpdateCard                = " + UpdateUtil.IsRemoteUpdateCard(host).AsTask().Result);
            Console.WriteLine("LaunchUpdateDetectionAsync        = " + UpdateUtil.LaunchUpdateDetectionAsync(host).AsTask().Result);
            Console.WriteLine("GetLastUpdateCheckDate            = " + UpdateUtil.GetLastUpdateCheckDate(host).AsTask().Result);
            Console.WriteLine("GetNextUpdateCheckDate            = " + UpdateUtil.GetNextUpdateCheckDate(host).AsTask().Result);
            Console.WriteLine("GetUpdatesAsync()                 = " + UpdateUtil.GetUpdatesAsync().AsTask().Result);
            UpdateUtil.ViewUpdate(Printer, "fw-printer");
            Console.WriteLine("GetUpdatesAsync(printer), viewed  = " + UpdateUtil.GetUpdatesAsync(Printer).AsTask().Result);
            UpdateUtil.PreLoadUpdateData();
            System.Threading.Thread.Sleep(500); // lets the preload take its semaphore before the wait
            UpdateUtil.WaitPreLoadHPSA8Data();
            Console.WriteLine("After PreLoadUpdateData           = " + UpdateUtil.GetUpdatesAsync(Printer).AsTask().Result);
            Console.WriteLine("CloseUpdateExe(false)             = " + UpdateUtil.CloseUpdateExe(false));
            Console.WriteLine("CloseUpdateExe(true)              = " + UpdateUtil.CloseUpdateExe(true));
        }
    }
}
