/*
 * STAND-IN for the diagnostic engine and its NT service (outside code), with only the members the
 * printer health monitor calls. Its settings and state live in the stand-in folder (StubHome):
 * settings.json gives PsdrServiceRunning, MonitorServiceRunning, DownloadHost (host:port that
 * replaces the download host), PrinterAddresses (printers to ask over LEDM) and Queues (the
 * installed print queues); Initialize writes engine.json; scheduled tasks go to the Task Scheduler
 * stand-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Hp.PrintScanDoctor.Enums;
using Ixvevo.DataCollection.Utils;
using Ixvevo.PrintHealthMonitor.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;
using TaskScheduler;

namespace Hp.PrintScanDoctor
{
    public class PrintScanDoctor
    {
        /// <summary>Folder of the scheduled tasks that the downloaded task list describes.</summary>
        private const string MonitorTaskFolder = "IXVEVO\\IXVEVO Print Scan Doctor";
        private const string ProductConfigPath = "/DevMgmt/ProductConfigDyn.xml";
        private const string IpConfigPath = "/IoMgmt/IoConfig.xml";

        /// <summary>Printer IP address, as its LEDM IP config reports it, to the address it was asked at.</summary>
        private readonly Dictionary<string, string> printerAddresses = new Dictionary<string, string>();

        public static bool IsPsdrServiceRunning() => StubHome.Setting<bool>("PsdrServiceRunning");

        public static bool IsPsdrMonitorServiceRunning() => StubHome.Setting<bool>("MonitorServiceRunning");

        public static string GetVersion() => typeof(PrintScanDoctor).Assembly.GetName().Version.ToString();

        /// <summary>GETs the URL, with its host replaced by the DownloadHost setting; empty on failure.</summary>
        public static string DownloadFile(string url)
        {
            try
            {
                var target = new UriBuilder(url);
                var host = StubHome.Setting<string>("DownloadHost");
                if (!string.IsNullOrEmpty(host))
                {
                    var local = new Uri(target.Scheme + "://" + host);
                    target.Host = local.Host;
                    target.Port = local.Port;
                }
                return HttpUtil.ReadData(target.Uri.ToString());
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
                return "";
            }
        }

        public static IEnumerable<SystemPrintQueue> GetInstalledSystemPrintQueues(bool includeHidden) =>
            StubHome.Setting<List<SystemPrintQueue>>("Queues") ?? new List<SystemPrintQueue>();

        public void Initialize(bool optIn, string appDeployedUuid, int telemetrySendingFrequency, List<string> telemetryEnabledPrintersList)
        {
            var engine = new JObject
            {
                ["OptIn"] = optIn,
                ["AppDeployedUuid"] = appDeployedUuid,
                ["TelemetrySendingFrequency"] = telemetrySendingFrequency,
                ["TelemetryEnabledPrintersList"] = telemetryEnabledPrintersList == null ? null : new JArray(telemetryEnabledPrintersList)
            };
            System.IO.File.WriteAllText(StubHome.PathOf("engine.json"), engine.ToString());
        }

        /// <summary>Creates or updates one task per taskList entry ({"name": ..., "enabled": ...}).</summary>
        public void CreateOrUpdateScheduledTask(string psdrMonitorConfigJson)
        {
            foreach (var task in JObject.Parse(psdrMonitorConfigJson)["taskList"] ?? new JArray())
            {
                var enabled = task["enabled"]?.ToObject<bool>() ?? true;
                TaskStore.Save(MonitorTaskFolder, (string)task["name"], enabled ? _TASK_STATE.TASK_STATE_READY : _TASK_STATE.TASK_STATE_DISABLED);
            }
        }

        /// <summary>Asks each configured printer address for its LEDM product and IP config.</summary>
        public PsdrDeviceDetectionResponse DiscoverOnlinePrinters()
        {
            var devices = new List<HPDevice>();
            foreach (var address in StubHome.Setting<List<string>>("PrinterAddresses") ?? new List<string>())
            {
                try
                {
                    var product = XElement.Parse(HttpUtil.ReadData("https://" + address + ProductConfigPath));
                    var ipAddress = ReadIpConfig(address, "IPv4Address");
                    ipAddress = string.IsNullOrEmpty(ipAddress) ? address : ipAddress;
                    printerAddresses[ipAddress] = address;
                    devices.Add(new HPDevice
                    {
                        ModelName = ValueOf(product, "MakeAndModel"),
                        UUId = ValueOf(product, "UUID"),
                        IpAddress = ipAddress,
                        Connection = DeviceConnection.NETWORK
                    });
                }
                catch (Exception e)
                {
                    LoggerUtil.LogException(e, "Printer does not answer: " + address);
                }
            }
            return new PsdrDeviceDetectionResponse { DetectedDeviceList = devices };
        }

        public string GetIPV4AddressFromLEDM(string ipAddress) => ReadIpConfig(AddressOf(ipAddress), "IPv4Address");

        public string GetIPV6AddressFromLEDM(string ipAddress) => ReadIpConfig(AddressOf(ipAddress), "IPv6Address");

        /// <summary>
        /// PRINT_QUEUE_INSTALLED checks that the queue is installed; PRINTER_CONNECTIVITY checks that
        /// the printer the queue belongs to (by container ID or model name) answers over LEDM.
        /// </summary>
        public PsdrTestResponse RunSingleTest(PsdrTestRequest request)
        {
            var watch = Stopwatch.StartNew();
            var queue = GetInstalledSystemPrintQueues(false).FirstOrDefault(q => q.Name == request.PrintQueueName);
            string problem = null;
            if (queue == null)
            {
                problem = "Print queue is not installed";
            }
            else if (request.Id == TestId.PRINTER_CONNECTIVITY)
            {
                var printer = DiscoverOnlinePrinters().DetectedDeviceList.FirstOrDefault(p =>
                    (!string.IsNullOrEmpty(p.UUId) && (queue.ContainerIDPnPData ?? "").Contains(p.UUId)) || queue.Name.Contains(p.ModelName));
                if (printer == null) problem = "Printer does not answer";
            }
            var diagnose = new DiagnoseInfo
            {
                Result = problem == null ? DiagnoseResult.NO_PROBLEMS_DETECTED : DiagnoseResult.PROBLEMS_DETECTED,
                DetectedProblemList = problem == null ? new List<DetectedProblemInfo>() : new List<DetectedProblemInfo> { new DetectedProblemInfo { ProblemStr = problem } }
            };
            return new PsdrTestResponse
            {
                Id = request.Id,
                DiagnoseInfo = diagnose,
                FixInfo = new FixInfo { Result = "NOT_ATTEMPTED" },
                TimeElapsed = watch.Elapsed.ToString()
            };
        }

        /// <summary>Creates the two HPSA monitor tasks; fails while the NT service is not running.</summary>
        public PsdrRegisterMonitorResponse RegisterHPSAMonitorService()
        {
            if (!IsPsdrServiceRunning())
                return new PsdrRegisterMonitorResponse { Result = PsdrRegisterMonitorResult.FAILED, Message = "PSDr NT service is not running" };
            if (TaskStore.All().Any(t => t.Folder == PrintHealthMonitorConstants.TaskFolderHierarchy))
                return new PsdrRegisterMonitorResponse { Result = PsdrRegisterMonitorResult.ALREADY_REGISTERED, Message = "Already registered" };
            TaskStore.Save(PrintHealthMonitorConstants.TaskFolderHierarchy, "HPSA Monitor Logon", _TASK_STATE.TASK_STATE_READY);
            TaskStore.Save(PrintHealthMonitorConstants.TaskFolderHierarchy, "HPSA Monitor Daily", _TASK_STATE.TASK_STATE_READY);
            return new PsdrRegisterMonitorResponse { Result = PsdrRegisterMonitorResult.SUCCESS, Message = "Registered" };
        }

        /// <summary>Deletes the HPSA monitor tasks. Task folders are not modelled, so deleteFolder changes nothing.</summary>
        public PsdrUnregisterMonitorResponse UnregisterHPSAMonitorService(bool deleteFolder) =>
            Unregistered(TaskStore.DeleteFolderTasks(PrintHealthMonitorConstants.TaskFolderHierarchy));

        /// <summary>Deletes the monitor's tasks of both folders. Task folders are not modelled, so deleteFolder changes nothing.</summary>
        public PsdrUnregisterMonitorResponse UnregisterMonitorService(bool deleteFolder) =>
            Unregistered(TaskStore.DeleteFolderTasks(MonitorTaskFolder) + TaskStore.DeleteFolderTasks(PrintHealthMonitorConstants.TaskFolderHierarchy));

        /// <summary>Uninstalls the NT service: both services stop running.</summary>
        public void UnInstallNTServiceAndMonitor()
        {
            StubHome.SaveSetting("PsdrServiceRunning", false);
            StubHome.SaveSetting("MonitorServiceRunning", false);
        }

        private static PsdrUnregisterMonitorResponse Unregistered(int deletedTasks) => deletedTasks > 0
            ? new PsdrUnregisterMonitorResponse { Result = PsdrUnregisterMonitorResult.SUCCESS, Message = $"Deleted {deletedTasks} tasks" }
            : new PsdrUnregisterMonitorResponse { Result = PsdrUnregisterMonitorResult.NOT_REGISTERED_ANYWHERE, Message = "No task registered" };

        private string AddressOf(string ipAddress) => printerAddresses.TryGetValue(ipAddress, out var address) ? address : ipAddress;

        private static string ReadIpConfig(string address, string localName)
        {
            try
            {
                return ValueOf(XElement.Parse(HttpUtil.ReadData("https://" + address + IpConfigPath)), localName);
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
                return "";
            }
        }

        private static string ValueOf(XElement document, string localName) =>
            document.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
    }
}
