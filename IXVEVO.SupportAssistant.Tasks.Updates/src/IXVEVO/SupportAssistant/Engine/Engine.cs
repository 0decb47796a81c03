using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using IXVEVO.SupportAssistant.Common.Models;
using IXVEVO.SupportAssistant.Common.Storage;
using Microsoft.Win32;
using Newtonsoft.Json;
using Windows.Foundation;
using Windows.Security.Cryptography.DataProtection;

namespace IXVEVO.SupportAssistant.Engine
{
    /// <summary>
    /// Content shared with the updater is base64 text of data protected for this machine.
    /// </summary>
    public static class DataProtection
    {
        public static string DecryptSharedContentAsync(string content) =>
            Encoding.UTF8.GetString(new DataProtectionProvider().UnprotectAsync(Convert.FromBase64String(content.Trim())).AsTask().Result);
    }
}

namespace IXVEVO.SupportAssistant.Engine.Devices
{
    public class DeviceInfo
    {
        public string SerialNumber { get; set; }
        public string ProductType { get; set; }
    }

    /// <summary>
    /// The devices attached in the user's profile, as the app keeps them in the AttachedDevices
    /// local setting (a JSON list of DeviceInfo).
    /// </summary>
    public class DeviceInfoCollection
    {
        public static DeviceInfoCollection Instance { get; } = new DeviceInfoCollection();

        private List<DeviceInfo> attached;

        public IEnumerable<DeviceInfo> AttachedDevicesInfoInMyProfile => attached ?? (attached = Load());

        public Task RefreshAttachedDevices()
        {
            attached = Load();
            return Task.CompletedTask;
        }

        public Task RefreshHostDevices()
        {
            LocalHost.HostProductInfo.Refresh();
            return Task.CompletedTask;
        }

        private static List<DeviceInfo> Load() =>
            JsonConvert.DeserializeObject<List<DeviceInfo>>((string)LocalSettings.GetSetting("AttachedDevices", "", LocalSettingKeys.HPSF_Path)) ?? new List<DeviceInfo>();
    }
}

namespace IXVEVO.SupportAssistant.Engine.LocalHost
{
    /// <summary>
    /// The host PC's product facts; the serial number comes from the BIOS (WMI), or is the machine
    /// name where WMI does not answer.
    /// </summary>
    public class HostProductInfo
    {
        private static string serialNumber;

        public static string SerialNumber => serialNumber ?? (serialNumber = ReadSerialNumber());

        internal static void Refresh() => serialNumber = null;

        private static string ReadSerialNumber()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject bios in searcher.Get())
                    {
                        return bios["SerialNumber"].ToString().Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return Environment.MachineName;
        }
    }

    public static class LocalHost
    {
        public class HostProductInfo : global::IXVEVO.SupportAssistant.Engine.LocalHost.HostProductInfo
        {
        }

        public static class Power
        {
            /// <summary>Completes with true when the system starts to suspend.</summary>
            public static IAsyncOperation<bool> GetCheckSleepStateTask()
            {
                var sleep = new TaskCompletionSource<bool>();
                PowerModeChangedEventHandler handler = null;
                handler = (sender, e) =>
                {
                    if (e.Mode != PowerModes.Suspend) return;
                    SystemEvents.PowerModeChanged -= handler;
                    sleep.TrySetResult(true);
                };
                SystemEvents.PowerModeChanged += handler;
                return sleep.Task.AsAsyncOperation();
            }
        }
    }
}

namespace IXVEVO.SupportAssistant.Engine.Launcher
{
    /// <summary>
    /// Starts the app's helper programs, which lie beside the app as &lt;name&gt;.exe; under Mono
    /// they are started through mono.
    /// </summary>
    public static class AppLauncher
    {
        /// <summary>Runs the program to its end; an exit code outside the white list gives -1.</summary>
        public static IAsyncOperation<int> LaunchProcessWithExitCode(string relativePath, string args, bool hideWindow, bool elevated, List<int> exitCodeWhiteList) =>
            Task.Run(() =>
            {
                using (var process = Process.Start(StartInfo(relativePath, args, hideWindow)))
                {
                    process.WaitForExit();
                    return exitCodeWhiteList.Contains(process.ExitCode) ? process.ExitCode : -1;
                }
            }).AsAsyncOperation();

        public static IAsyncOperation<bool> LaunchProcessAsSystem(string relativePath, string args, bool waitForExit) =>
            Task.Run(() =>
            {
                using (var process = Process.Start(StartInfo(relativePath, args, true)))
                {
                    if (waitForExit) process.WaitForExit();
                    return true;
                }
            }).AsAsyncOperation();

        private static ProcessStartInfo StartInfo(string relativePath, string args, bool hideWindow)
        {
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath.TrimStart('/', '\\') + ".exe");
            var onMono = Type.GetType("Mono.Runtime") != null;
            return new ProcessStartInfo(onMono ? "mono" : program, onMono ? $"\"{program}\" {args}" : args)
            {
                UseShellExecute = false,
                CreateNoWindow = hideWindow
            };
        }
    }
}
