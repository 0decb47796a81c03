using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.SupportAssistant.Common;
using IXVEVO.SupportAssistant.Common.Models;
using IXVEVO.SupportAssistant.Common.Storage;
using Newtonsoft.Json;

namespace IXVEVO.SupportAssistant.Tasks.Messages
{
    /// <summary>
    /// The taskbar alert of each device and source: the severity to show, kept in the
    /// TaskbarAlerts local settings; no severity clears the alert.
    /// </summary>
    public static class TaskbarAlertService
    {
        public const string Container = "TaskbarAlerts";

        public static bool RebootRequired { get; set; }

        public static void SetDebugLogString(string message) => DebugLog.DebugMessage(message);

        public static Task SetTaskbar(string serialNumber, UpdateSeverity? severity, AlertSource source)
        {
            LocalSettings.SaveSetting($"{source}_{serialNumber}", severity.HasValue ? (object)(int)severity.Value : null, Container);
            return Task.CompletedTask;
        }
    }
}

namespace IXVEVO.SupportAssistant.Tasks.ScanTasks
{
    internal static class Devices8X
    {
        internal static string Folder => Path.Combine(SharedCommon.ProgramDataPath, "IXVEVO", "IXVEVO Support Framework", "Devices");
    }

    public static class TaskOperation
    {
        /// <summary>
        /// Version 8 kept every device's repair actions in one RepairActions.json (serial number to
        /// actions); version 9 keeps one RepairActions.json per device folder.
        /// </summary>
        public static Task Repair8xFileTo9xFiles()
        {
            var file8x = Path.Combine(Devices8X.Folder, "RepairActions.json");
            if (File.Exists(file8x))
            {
                foreach (var device in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file8x)))
                {
                    Directory.CreateDirectory(Path.Combine(Devices8X.Folder, device.Key));
                    File.WriteAllText(Path.Combine(Devices8X.Folder, device.Key, "RepairActions.json"), JsonConvert.SerializeObject(device.Value));
                }
                File.Delete(file8x);
            }
            return Task.CompletedTask;
        }
    }

    public static class UpgradeHelper8X
    {
        /// <summary>Moves version 8's Messages.json into the app's HPSA8Messages setting.</summary>
        public static Task SaveHPSA8Messages() => Task.Run(() =>
        {
            var file8x = Path.Combine(Devices8X.Folder, "Messages.json");
            if (File.Exists(file8x))
            {
                LocalSettings.SaveSetting("HPSA8Messages", File.ReadAllText(file8x), LocalSettingKeys.HPSF_Path);
                File.Delete(file8x);
            }
        });
    }
}
