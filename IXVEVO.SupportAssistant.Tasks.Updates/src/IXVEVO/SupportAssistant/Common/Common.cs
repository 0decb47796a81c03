using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IXVEVO.SupportAssistant.Common.Storage;
using Newtonsoft.Json;

namespace IXVEVO.SupportAssistant.Common
{
    /// <summary>
    /// Debug messages go to standard error while the IXVEVO_DEBUG environment variable is set.
    /// </summary>
    public static class DebugLog
    {
        public static bool IsDebug => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXVEVO_DEBUG"));

        public static void DebugMessage(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
    }

    /// <summary>
    /// FeatureConfig.json, beside the program, maps each feature to the lowest app version that
    /// runs it; a feature is valid when it is listed and the package version reaches it.
    /// </summary>
    public class FeatureConfig
    {
        public bool IsFeatureValid(string feature)
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(FeatureConfig).Assembly.Location), "FeatureConfig.json");
            var features = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
            var v = Windows.ApplicationModel.Package.Current.Id.Version;
            return features.TryGetValue(feature, out var minimum) && new Version(v.Major, v.Minor, v.Build, v.Revision) >= Version.Parse(minimum);
        }
    }

    public static class LocalConstants
    {
        /// <summary>Windows in S mode requires signed store apps only; the updater can't run there.</summary>
        public static bool SMode => new RegistryStorage(@"SYSTEM\CurrentControlSet\Control\CI\Policy").GetValue("SkuPolicyRequired")?.ToString() == "1";

        public static string SessionID { get; set; }
    }

    public static class SharedCommon
    {
        /// <summary>Prefix of the version handed to the updater.</summary>
        public const string Client = "SA";

        public static bool IsInWeeklyScan { get; set; }

        /// <summary>The machine's program-data folder (%programdata%).</summary>
        public static string ProgramDataPath => Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>The app's per-user local state folder.</summary>
        public static string LocalStatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVEVO", "SupportAssistant");
    }

    /// <summary>
    /// The user's choices, kept by the app in the UserPreferences local settings.
    /// </summary>
    public static class UserPreferences
    {
        public const string Container = "UserPreferences";

        public static string GetInstallationSettingString() => Get("InstallationSetting", "");
        public static string LastScanDateUTC => Get("LastScanDateUTC", "");
        public static string NextScanDateUTC => Get("NextScanDateUTC", "");
        public static bool CIPOptin => Get("CIPOptin", false);
        public static bool EnableInstallation => Get("EnableInstallation", false);
        public static string ScanDayofWeekSetting => Get("ScanDayofWeekSetting", "");
        public static string ScanTimeSetting => Get("ScanTimeSetting", "");
        public static string UILanguage => Get("UILanguage", CultureInfo.CurrentUICulture.Name);

        private static T Get<T>(string key, T defaultValue) => LocalSettings.GetSetting(key, defaultValue, Container) is T value ? value : defaultValue;
    }
}
