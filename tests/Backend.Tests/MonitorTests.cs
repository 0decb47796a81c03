using System;
using System.IO;
using IXVEVO.PrinterHealthMonitor;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PrinterStub;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the built monitor through Main against the stand-ins, each run with its own stand-in
    /// folder and temp folder.
    /// </summary>
    public class MonitorTests : IClassFixture<PrinterFixture>, IDisposable
    {
        private const string PrinterUuid = "5a1c2b3d-0000-4000-8000-00000000a001";
        private const string ConsentKey = "SOFTWARE\\\\IXVEVO\\\\HPPSDr\\MonitorServiceUserConsent";
        private const string HpsaFolder = "IXVEVO\\IXVEVO Print Scan Doctor for HPSA";
        /// <summary>
        /// These are new folders for each instance, and xUnit builds a fresh instance for each
        /// test, so no test sees another test's files.
        /// </summary>
        private readonly string home = Repo.NewTempFolder();
        private readonly string temp = Repo.NewTempFolder();
        private readonly string downloads = Repo.NewTempFolder();
        private readonly PrinterServer downloadServer;
        private readonly JObject settings;

        public MonitorTests(PrinterFixture printer)
        {
            // Serves the downloads folder. Its address goes into DownloadHost, so the monitor
            // fetches the config that Config places under this folder.
            downloadServer = new PrinterServer(downloads, 0);
            downloadServer.Start();
            // Defaults for a healthy run: the service running, one printer at the fixture's
            // address, and the companion app answering "true#uuid-42". There is also one WSD queue
            // from Velvito whose container ID is the printer UUID in braces. Tests change this
            // object before calling Monitor.
            settings = new JObject
            {
                ["PsdrServiceRunning"] = true,
                ["MonitorServiceRunning"] = false,
                ["DownloadHost"] = downloadServer.Address,
                ["PrinterAddresses"] = new JArray(printer.Server.Address),
                ["CompanionAppOptIn"] = "true#uuid-42",
                ["Queues"] = new JArray(Queue("IXVEVO OfficeJet 9010 series", "Velvito", "{" + PrinterUuid + "}", "WSD"))
            };
            // The registry outlives the folders made for each test, so consent left by an earlier
            // test is cleared here, and again in Dispose.
            DeleteConsentKey();
        }

        public void Dispose()
        {
            downloadServer.Stop();
            DeleteConsentKey();
        }

        private static JObject Queue(string name, string manufacturer, string containerId, string port, bool roam = false) =>
            new JObject { ["Name"] = name, ["Manufacturer"] = manufacturer, ["ContainerIDPnPData"] = containerId, ["PortNamePnPData"] = port, ["IsRoamQueue"] = roam };

        private void Config(string json)
        {
            // This is the path the monitor downloads its config from under DownloadHost. If a test
            // never calls Config, the file is absent and the run uses its defaults, as in the null
            // row of the telemetry theory.
            var folder = Path.Combine(downloads, "pub", "softlib", "software13", "printers", "ModernPSDr");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "PsdrMonitorConfig.xml"), json);
        }

        /// <summary>
        /// Each argument is an object with Folder, Name and State, written as the existing
        /// scheduled tasks that the monitor reads and rewrites.
        /// </summary>
        private void Tasks(params object[] folderNameState) =>
            File.WriteAllText(Path.Combine(home, "tasks.json"), new JArray(Array.ConvertAll(folderNameState, t => JObject.FromObject(t))).ToString());

        private int Monitor(params string[] args)
        {
            // Written again on every call, so a setting changed between two calls in one test
            // applies to the next run.
            File.WriteAllText(Path.Combine(home, "settings.json"), settings.ToString());
            return Processes.Run("PrinterHealthMonitor.exe", string.Join(" ", args), start =>
            {
                start.EnvironmentVariables["IXVEVO_STUB_HOME"] = home;
                start.EnvironmentVariables["TMPDIR"] = temp;
            });
        }

        private string Report => File.ReadAllText(Path.Combine(temp, "mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt"));
        private JObject Engine => JObject.Parse(File.ReadAllText(Path.Combine(home, "engine.json")));
        private JArray StoredTasks => JArray.Parse(File.ReadAllText(Path.Combine(home, "tasks.json")));

        /// <summary>
        /// Reads the value from the 64-bit HKLM view. It gives null when the key or the value is
        /// absent, which is how tests check that no consent was written.
        /// </summary>
        private static object Consent()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(ConsentKey))
            {
                return key?.GetValue("MonitorServiceUserConsent");
            }
        }

        private static void DeleteConsentKey()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (baseKey.OpenSubKey("SOFTWARE\\\\IXVEVO\\\\HPPSDr") != null) baseKey.DeleteSubKeyTree("SOFTWARE\\\\IXVEVO\\\\HPPSDr");
            }
        }

        [Fact]
        public void NoArgument_DiagnosesTheQueueWritesTheReportAndMovesTheSmartPrintingTarget()
        {
            // Telemetry setting 2 with frequency 14 and a model list, plus one scheduled task that
            // the monitor should store.
            Config("{\"telemetrySendingSetting\":2,\"telemetrySendingFrequency\":14,\"telemetryEnabledPrintersList\":[\"IXVEVO OfficeJet 9010\"],\"taskList\":[{\"name\":\"PSDr Monitor Daily\",\"enabled\":true}]}");
            File.WriteAllText(Path.Combine(home, "upb.json"), "{\"IXVEVO Smart Printing\":{\"JobLocalNW_Device_IPAddress\":\"10.0.0.5\",\"JobCloudPrinterUUID\":\"" + PrinterUuid + "\"}}");
            // An online printer without a UUID is listed before the target printer.
            var uuidlessPrinter = EditedPrinter.Start(folder =>
            {
                // Dropping the UUID element leaves a printer that answers but cannot match the
                // target.
                var product = Path.Combine(folder, "DevMgmt", "ProductConfigDyn.xml");
                File.WriteAllText(product, File.ReadAllText(product).Replace("<dd:UUID>" + PrinterUuid + "</dd:UUID>", ""));
            });
            ((JArray)settings["PrinterAddresses"]).Insert(0, uuidlessPrinter.Address);

            // The extra server is stopped in finally, so a failed run does not leave it running.
            try
            {
                Assert.Equal(0, Monitor());
            }
            finally
            {
                uuidlessPrinter.Stop();
            }

            Assert.Contains("Print Queue Name: IXVEVO OfficeJet 9010 series", Report);
            Assert.Contains("TEST ID: PRINTER_CONNECTIVITY", Report);
            Assert.DoesNotContain("LIST OF PROBLEMS DETECTED", Report);
            Assert.Equal(14, (int)Engine["TelemetrySendingFrequency"]);
            // The part after "#" in the companion app's "true#uuid-42".
            Assert.Equal("uuid-42", (string)Engine["AppDeployedUuid"]);
            Assert.Equal("PSDr Monitor Daily", (string)StoredTasks[0]["Name"]);
            var upb = JObject.Parse(File.ReadAllText(Path.Combine(home, "upb.json")));
            // The fixture printer's loopback address, not that of the UUID-less printer listed
            // first. Trim allows padding around the stored value.
            Assert.Equal("127.0.0.1", ((string)upb["IXVEVO Smart Printing"]["JobLocalNW_Device_IPAddress"]).Trim());
        }

        [Fact]
        public void NoArgument_WithTheCompanionAppUninstalled_DeletesItsTasksAndStopsTheService()
        {
            settings.Remove("CompanionAppOptIn");
            Tasks(new { Folder = HpsaFolder, Name = "HPSA Monitor Daily", State = 3 });

            Assert.Equal(0, Monitor());

            Assert.Empty(StoredTasks);
            Assert.False(JObject.Parse(File.ReadAllText(Path.Combine(home, "settings.json")))["PsdrServiceRunning"].ToObject<bool>());
        }

        /// <summary>
        /// Per these rows: setting 1 turns opt-in off, while 0 and 2 leave it on. A frequency of
        /// 100 is kept, but 150 and 0 fall back to 7. Only setting 2 stores its printer list as an
        /// array. No config at all gives opt-in with 7.
        /// </summary>
        [Theory]
        [InlineData("{\"telemetrySendingSetting\":1,\"telemetrySendingFrequency\":150}", false, 7, false)]
        [InlineData("{\"telemetrySendingSetting\":0,\"telemetrySendingFrequency\":100}", true, 100, false)]
        [InlineData("{\"telemetrySendingSetting\":2,\"telemetrySendingFrequency\":0,\"telemetryEnabledPrintersList\":[\"A\"]}", true, 7, true)]
        [InlineData(null, true, 7, false)]
        public void NoArgument_AppliesTheTelemetrySettingsWithTheirDefaultsAndRange(string config, bool optIn, int frequency, bool hasModelList)
        {
            if (config != null) Config(config);

            // The exit code is not checked here; only the values stored in engine.json are.
            Monitor();

            Assert.Equal(optIn, (bool)Engine["OptIn"]);
            Assert.Equal(frequency, (int)Engine["TelemetrySendingFrequency"]);
            Assert.Equal(hasModelList, Engine["TelemetryEnabledPrintersList"].Type == JTokenType.Array);
        }

        [Fact]
        public void NoArgument_SelectsOnlyTheQueuesOfOnlineVendorPrinters()
        {
            // The first three queues should be picked: one by UUID match, one by model name under
            // another manufacturer, and one for roaming. The last three are dropped for a Scan
            // Only name, a USB port and the vendor Acme, even though each carries the printer's
            // UUID.
            settings["Queues"] = new JArray(
                Queue("Uuid match", "Velvito", "{" + PrinterUuid + "}", "WSD"),
                Queue("IXVEVO OfficeJet 9010 by model", "Microsoft", "{other}", ""),
                Queue("Roaming", "Microsoft", "", "", roam: true),
                Queue("Scan Only - IXVEVO OfficeJet 9010", "Velvito", "{" + PrinterUuid + "}", ""),
                Queue("USB queue", "Velvito", "{" + PrinterUuid + "}", "USB001"),
                Queue("IXVEVO OfficeJet 9010 of another vendor", "Acme", "{" + PrinterUuid + "}", ""));

            Monitor();

            foreach (var selected in new[] { "Uuid match", "IXVEVO OfficeJet 9010 by model", "Roaming" })
                Assert.Contains("Print Queue Name: " + selected + "\r", Report);
            foreach (var skipped in new[] { "Scan Only", "USB queue", "another vendor" })
                Assert.DoesNotContain(skipped, Report);
        }

        [Fact]
        public void Register_WithOptIn_RegistersTheTasksAndWritesTheConsent()
        {
            Assert.Equal(0, Monitor("/register", "/optin:true"));

            Assert.Equal("true", Consent());
            // Registration with opt-in stores two tasks.
            Assert.Equal(2, StoredTasks.Count);
            // Registering again without /optin gives 3, yet consent is still rewritten as "false".
            Assert.Equal(3, Monitor("/register"));
            Assert.Equal("false", Consent());
        }

        [Fact]
        public void Register_WhileTheServiceIsStopped_Fails()
        {
            settings["PsdrServiceRunning"] = false;

            // Exit code 2 while the service is stopped, and no consent key is created.
            Assert.Equal(2, Monitor("/register"));
            Assert.Null(Consent());
        }

        [Fact]
        public void Unregister_DeletesTheTasksAndTheRegistryKey()
        {
            Monitor("/register", "/optin:true");

            Assert.Equal(0, Monitor("/unregister"));

            Assert.Null(Consent());
            // A second /unregister, with nothing left to remove, gives 4.
            Assert.Equal(4, Monitor("/unregister"));
        }

        [Fact]
        public void OptIn_WritesTheConsentOnlyWhileTheServiceRuns()
        {
            Monitor("/optin:true");
            Assert.Equal("true", Consent());

            settings["PsdrServiceRunning"] = false;
            Monitor("/optin:false");
            // Still "true": with the service stopped, /optin:false writes nothing, and the key is
            // not cleared between the two runs.
            Assert.Equal("true", Consent());
        }

        /// <summary>
        /// Per these rows: a task in state 3 or 4 gives 6; otherwise a task in state 1 gives 5; no
        /// tasks, or only tasks in state 0, give 4.
        /// </summary>
        [Theory]
        [InlineData(new int[0], 4)]
        [InlineData(new[] { 3 }, 6)]
        [InlineData(new[] { 1 }, 5)]
        [InlineData(new[] { 0 }, 4)]
        [InlineData(new[] { 1, 1 }, 5)]
        [InlineData(new[] { 0, 0 }, 4)]
        [InlineData(new[] { 1, 0 }, 5)]
        [InlineData(new[] { 0, 4 }, 6)]
        [InlineData(new[] { 2, 3 }, 6)]
        public void MonitorStatus_MapsTheTaskStatesToItsCode(int[] states, int expected)
        {
            // A fresh GUID keeps apart the names of two tasks that have the same state.
            Tasks(Array.ConvertAll(states, s => (object)new { Folder = HpsaFolder, Name = "Task" + Guid.NewGuid(), State = s }));

            Assert.Equal(expected, Monitor("/monitorstatus"));
        }

        /// <summary>
        /// Three switches, /unregister combined with /optin, an /optin value that is neither true
        /// nor false, and an unknown switch each give 1.
        /// </summary>
        [Theory]
        [InlineData("/a /b /c")]
        [InlineData("/unregister /optin:true")]
        [InlineData("/register /optin:maybe")]
        [InlineData("/unknown")]
        public void BadArguments_ReturnOne(string args)
        {
            Assert.Equal(1, Monitor(args));
        }

        [Fact]
        public void ValidateIPAddress_TellsIPv4FromIPv6AndRejectsOtherText()
        {
            bool isV4 = false;
            // Surrounding spaces are accepted, and isV4 is set through the ref argument.
            Assert.True(HPPrinterHealthMonitor.ValidateIPAddress(" 10.0.0.5 ", ref isV4));
            Assert.True(isV4);
            Assert.True(HPPrinterHealthMonitor.ValidateIPAddress("fe80::1", ref isV4));
            Assert.False(isV4);
            // A three-part dotted address, a host name and empty text are all rejected. isV4 is
            // not checked after a rejection.
            Assert.False(HPPrinterHealthMonitor.ValidateIPAddress("10.0.5", ref isV4));
            Assert.False(HPPrinterHealthMonitor.ValidateIPAddress("printer.local", ref isV4));
            Assert.False(HPPrinterHealthMonitor.ValidateIPAddress("", ref isV4));
        }
    }
}
