/*
 * STAND-IN for the updater program (a Windows-only program, not rebuilt). A scan takes the seven
 * quoted arguments (UI language, serial number, last and next scan date, version, session ID,
 * parameters) and an optional mode. It reads the update catalogue named by the
 * IXVEVO_UPDATE_CATALOG environment variable:
 *   { "ScanSeconds": 0, "Installed": { "<SoftwareId>": "<version>" }, "Updates": [ <DeviceUpdateInterchange> ] }
 * and writes the updates newer than the installed versions to UpdatesLight.json, and the scanned
 * device's check dates to UpdatesSettings.json, both protected for this machine, then exits 0.
 * "shutdown" or "Cancel" ends a running scan, which then exits -993 or -995 without results;
 * "reboot" shows the restart prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IXVEVO.SupportAssistant.Common;
using IXVEVO.SupportAssistant.Common.Models;
using Newtonsoft.Json;
using Windows.Security.Cryptography.DataProtection;

namespace Updater
{
    class Catalogue
    {
        public int ScanSeconds { get; set; }
        public Dictionary<string, string> Installed { get; set; } = new Dictionary<string, string>();
        public List<DeviceUpdateInterchange> Updates { get; set; } = new List<DeviceUpdateInterchange>();
    }

    static class Program
    {
        static string Devices => Path.Combine(SharedCommon.ProgramDataPath, "IXVEVO", "IXVEVO Support Framework", "Devices");
        static string StopFile => Path.Combine(Devices, "HPUpdate.stop");

        static int Main(string[] args)
        {
            Directory.CreateDirectory(Devices);
            var command = args.FirstOrDefault() ?? "";
            if (command == "shutdown" || command == "Cancel")
            {
                File.WriteAllText(StopFile, command);
                return 0;
            }
            if (command == "reboot")
            {
                Console.WriteLine("A restart is needed to finish installing the updates.");
                return 0;
            }
            if (args.Length < 7)
            {
                Console.Error.WriteLine("usage: HPUpdate.exe <language> <serial> <last scan> <next scan> <version> <session> <parameters> [mode] | shutdown | Cancel | reboot");
                return 2;
            }
            return Scan(args[1]);
        }

        static int Scan(string serialNumber)
        {
            File.Delete(StopFile);
            var catalogue = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(Environment.GetEnvironmentVariable("IXVEVO_UPDATE_CATALOG")));
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < catalogue.ScanSeconds)
            {
                if (File.Exists(StopFile))
                {
                    var stop = File.ReadAllText(StopFile);
                    File.Delete(StopFile);
                    return stop == "Cancel" ? -995 : -993;
                }
                Thread.Sleep(100);
            }

            var now = DateTime.UtcNow.ToString("o");
            var found = catalogue.Updates.Where(u => !catalogue.Installed.TryGetValue(u.SoftwareId, out var installed) || IsNewer(u.Version, installed)).ToList();
            foreach (var update in found)
            {
                update.DateSaved = update.DateSaved ?? now;
                update.StatusHistory = update.StatusHistory ?? new List<DeviceUpdateStatusHistoryInterchange> { new DeviceUpdateStatusHistoryInterchange { Result = (int)UpdateResultCode.Detected, ChangeDate = now } };
            }
            Write("UpdatesLight.json", new HPUpdateData { Updates = found, UpdateStates = new List<UpdateStateInterchange>() });
            var alerts = found.Count(u => string.IsNullOrEmpty(u.AssociatedDevice) || u.AssociatedDevice == serialNumber);
            Write("UpdatesSettings.json", new HPSAUpdateSetting
            {
                Devices = new List<DeviceUpdateSetting> { new DeviceUpdateSetting { SerialNumber = serialNumber, LastCheck = now, LastStatusCheck = now, AlertStatus = alerts } }
            });
            return 0;
        }

        static bool IsNewer(string version, string installed) =>
            Version.TryParse(version, out var v) && Version.TryParse(installed, out var i) ? v > i : string.CompareOrdinal(version, installed) > 0;

        static void Write(string fileName, object content)
        {
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content));
            var protectedData = new DataProtectionProvider().ProtectAsync(data).AsTask().Result;
            var file = Path.Combine(Devices, fileName);
            File.WriteAllText(file + ".tmp", Convert.ToBase64String(protectedData));
            if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
            else File.Move(file + ".tmp", file);
        }
    }
}
