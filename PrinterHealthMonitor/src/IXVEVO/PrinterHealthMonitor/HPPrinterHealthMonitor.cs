/*
 * Runs as a console monitor. With no arguments it first downloads JSON settings and initializes a
 * Print Scan Doctor instance with the user's telemetry opt-in. It then diagnoses print queues
 * whose manufacturer matches a short list and which it can map to discovered online printers, and
 * writes the combined report to a temp file and to the log. After that it reads the IXVEVO Smart
 * Printing queue's target printer UUID and IP through HallasanProvider, and rewrites the IP when
 * the discovered printer with that UUID reports a different address. With arguments, Main instead
 * registers or unregisters the monitor, stores the opt-in choice in the registry, or reports the
 * scheduled-task state as the exit code. The psdr and onlinePrinters fields and the static report
 * buffer are shared between steps, so configuration must come before testing, and queue discovery
 * must come before the UUID/IP match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Xml.Linq;
using Hp.PrintScanDoctor;
using Hp.PrintScanDoctor.Issues.Utils;
using Hp.PrintScanDoctor.FunctionProvider;
using Hp.PrintScanDoctor.Enums;
using Ixvevo.PrintHealthMonitor.Constants;
using System.Management;
using TaskScheduler;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using IXVEVO.PrinterHealthMonitor.AppService;

namespace IXVEVO.PrinterHealthMonitor
{
    /// <summary>
    /// IXVEVO Printer Health Monitor: diagnoses the installed print queues
    /// and manages the HPSA monitor scheduled task
    /// </summary>
    class HPPrinterHealthMonitor
    {
        /// <summary>
        /// Cached path of the dump file; it is set from PrintReportFileName on the first dump and,
        /// being static, reused for every later dump in the process.
        /// </summary>
        private static string absolutefilename = null;
        /// <summary>
        /// Report text gathered across queues by WriteDiagnosticData(queue, responses), then
        /// written out and cleared by the parameterless WriteDiagnosticData.
        /// </summary>
        private static string DiagnosticsOutputBuffer = "";
        /// <summary>
        /// Values of the name attribute that identify the PROPERTY elements inside the PROPERTIES
        /// element of the GetUPB response; they must match the names written into the request XML
        /// strings further down.
        /// </summary>
        private static string rQueueTargetPrinterUuidPropertyName = "JobCloudPrinterUUID";
        private static string rQueueTargetPrinterIpAddressPropertyName = "JobLocalNW_Device_IPAddress";
        private static string RootPropertyName = "PROPERTIES";
        private static string PropertyAttributeName = "name";

        /// <summary>
        /// Telemetry Sending Setting constants
        /// </summary>
        private const int SendTelemetryForAllModels = 0;
        /// <summary>
        /// GetTelemetrySendingSetting returns one of these. ConfigurePsdrMonitorWithWebJsonSettings
        /// acts only on 1 and 2, so 0 and any other number keep the user's opt-in and pass no model
        /// list.
        /// </summary>
        private const int DontSendTelemetry = 1;
        private const int SendTelemetryForSelectedModels = 2;

        /// <summary>
        /// Telemetry Sending Frequency constants
        /// </summary>
        private const int DefaultTelemetrySendingFrequency = 7;
        /// <summary>
        /// Bounds checked inclusively by GetTelemetrySendingFrequency; a value outside 1..100 falls
        /// back to the default of 7.
        /// </summary>
        private const int MinTelemetrySendingFrequency = 1;
        private const int MaxTelemetrySendingFrequency = 100;

        /// <summary>
        /// Filled by GetSelectedQueuesToDiagnose during RunAllTests and read later by
        /// PerformRqueueTargetPrinterUuidAndIpMatch, so it is null until queue selection has run.
        /// </summary>
        private List<HPDevice> onlinePrinters;
        /// <summary>
        /// Created and initialized only in ConfigurePsdrMonitorWithWebJsonSettings; every instance
        /// method that runs tests or queries printers needs that to have happened first.
        /// </summary>
        private Hp.PrintScanDoctor.PrintScanDoctor psdr;

        /// <summary>
        /// Get the opt in choice from the IXVEVO Smart 
        /// </summary>
        /// <returns></returns>
        private HpSmartTelemetryInfoResponse GetOptInFromHpSmart()
        {
            LoggerUtil.LogEntry();
            // These defaults are returned unchanged if the call throws: opt-out, failure status
            // and an empty deployment UUID, so telemetry stays off when the app service cannot be
            // reached.
            HpSmartTelemetryInfoResponse response = new HpSmartTelemetryInfoResponse() { OptInChoice = false, Status = PrintHealthMonitorConstants.Failure, AppDeployedUuid = "" };
            try
            {
                // The async app-service call runs on a thread-pool task and is blocked on with
                // Wait, which lets this synchronous method return its result. A fault surfaces
                // from Wait as an AggregateException and is caught below.
                System.Threading.Tasks.Task<HpSmartTelemetryInfoResponse> result = System.Threading.Tasks.Task.Run(async () => {
                    return await AppServiceClient.FetchUserConsentFromHPSmart();
                });

                result.Wait();
                response = result.Result;
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExit();
            return response;
        }

        /// <summary>
        /// Get the Psdr test result in the desired format
        /// </summary>
        /// <param name="printQueueName"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private string GetFormattedStringForRunSingleTest(string printQueueName, PsdrTestResponse response)
        {
            string formattedString = "";
            string ProblemsDetectedList = "";
            string AutoFixListStr = "";
            if (response == null)
            {
                // A null response still produces a visible line in the report instead of an empty
                // string.
                return "\r\nNull response received for [" + printQueueName + "]";
            }
            // If DiagnoseInfo or FixInfo is null, the exception is logged and the method returns
            // the empty string, so that test leaves no entry in the report.
            try
            {
                // The problem list is written only when the diagnosis reports problems; a null
                // DetectedProblemList then gives just the heading.
                if (response.DiagnoseInfo.Result == DiagnoseResult.PROBLEMS_DETECTED)
                {
                    ProblemsDetectedList += "\tLIST OF PROBLEMS DETECTED:" + Environment.NewLine;
                    IEnumerable<DetectedProblemInfo> problems = response.DiagnoseInfo.DetectedProblemList;
                    foreach (DetectedProblemInfo problem in problems ?? Enumerable.Empty<DetectedProblemInfo>())
                    {
                        ProblemsDetectedList += "\t\t=====> " + problem.ProblemStr + Environment.NewLine;
                    }
                    ProblemsDetectedList += Environment.NewLine;
                }
                // The fix-action heading is written whenever the list is non-null, even when it
                // holds no actions.
                if (response.FixInfo.AttemptedFixActionList != null)
                {
                    AutoFixListStr += "\r\n\r\n\tLIST OF AUTO FIX ACTIONS PERFORMED:";
                    IEnumerable<FixActionInfo> fixActions = response.FixInfo.AttemptedFixActionList;
                    foreach (FixActionInfo action in fixActions ?? Enumerable.Empty<FixActionInfo>())
                    {
                        // Padding each problem id to 30 characters keeps the action and status
                        // columns lined up from one action to the next.
                        AutoFixListStr += String.Format("\r\n\t\t====> [{0}] [{1}] [{2}]", action.ProblemId.ToString().PadRight(30), action.ActionStr, action.Status);
                    }
                }
                string DiagnoseStr = "";
                if (!string.IsNullOrEmpty(response.DiagnoseInfo.Message))
                {
                    DiagnoseStr = "\tDIAGNOSE RESULT MESSAGE: " + response.DiagnoseInfo.Message + "\r\n\r\n";
                }
                string FixStr = "";
                if (!string.IsNullOrEmpty(response.FixInfo.Message))
                {
                    FixStr = "\n\tFIX RESULT MESSAGE:" + response.FixInfo.Message + "\r\n\r\n";
                }
                // Sections follow a fixed order: test id, queue, elapsed time, diagnose code and
                // message, problems, fix code and message, then fix actions. Three trailing line
                // breaks separate one test from the next.
                formattedString = String.Format("\tTEST ID: {0}\r\n\r\n", response.Id) +
                            "\tPrint Queue Name: " + printQueueName + "\r\n\r\n" +
                            "\tTIME ELAPSED: " + response.TimeElapsed + "\r\n\r\n" +
                            String.Format("\tDIAGNOSE RESULT CODE: {0}\r\n\r\n", response.DiagnoseInfo.Result) +
                            DiagnoseStr +
                            ProblemsDetectedList +
                            String.Format("\tFIX RESULT CODE: {0}", response.FixInfo.Result) + FixStr +
                            AutoFixListStr + "\r\n\r\n\r\n";
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            return formattedString;
        }
        /// <summary>
        /// Builds the dump path from the user's temp folder and a fixed file name, so every run
        /// targets the same file.
        /// </summary>
        private string PrintReportFileName
        {
            get
            {
                char dirSeparator = System.IO.Path.DirectorySeparatorChar;
                return string.Format("{0}{1}mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt", System.IO.Path.GetTempPath(), dirSeparator);

            }
        }
        /// <summary>
        /// Checks if PSDR log file dumping is enabled
        /// </summary>
        /// <returns></returns>
        bool IsLogDumpingEnabled()
        {
            // Returns true in every case, so WriteDiagnosticData always attempts the file dump.
            bool IsEnable = true;


            return IsEnable;

        }
        /// <summary>
        /// Writes the diaganostic data to the log file
        /// </summary>
        private void WriteDiagnosticData()
        {
            LoggerUtil.LogEntry();
            try
            {
                // The user-name header is prepended rather than appended, so it appears above all
                // the per-queue sections gathered earlier.
                DiagnosticsOutputBuffer = "\r\n\r\nLogin User Name : " + GetLoggedInUserName() + "\r\n\r\n" + DiagnosticsOutputBuffer;
                if (IsLogDumpingEnabled())
                {

                    //dump the output to a temp text file
                    absolutefilename = absolutefilename ?? PrintReportFileName;
                    // The path is resolved once and kept in the static field; later calls reuse
                    // it.
                    if (absolutefilename.Length > 0)
                    {
                        // A StreamWriter built from just a path overwrites an existing file, so
                        // the dump holds only the latest run's report.
                        using (var writer = new StreamWriter(absolutefilename))
                        {
                            if (writer != null)
                            {
                                writer.WriteLine(DiagnosticsOutputBuffer);
                            }
                        }
                    }
                }


                // This line runs only after the file write succeeds; an exception from the write
                // jumps to the catch and skips the log entry.
                LoggerUtil.LogMultiLineInfo(DiagnosticsOutputBuffer);


            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            // Cleared after the catch, so even after a failed write the next report starts empty
            // instead of repeating old text.
            DiagnosticsOutputBuffer = "";


            LoggerUtil.LogExit();
        }
        /// <summary>
        /// Writes the diaganostic data to the log file
        /// </summary>
        /// <param name="printQueueName"></param>
        /// <param name="responses"></param>
        private void WriteDiagnosticData(string printQueueName, List<PsdrTestResponse> responses)
        {
            LoggerUtil.LogEntry();

            try
            {
                // Each queue gets its own banner: 80 '#' characters, the library version and a
                // local timestamp in yyyy-MM-dd HH:mm:ss form.
                string output = new string('#', 80) + "\r\n\r\n" +
                                " PSDR MONITOR " + Hp.PrintScanDoctor.PrintScanDoctor.GetVersion() + " DIAGNOSTICS RESULT: " +
                                DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss]") + "\r\n\r\n";


                foreach (PsdrTestResponse response in responses ?? Enumerable.Empty<PsdrTestResponse>())
                {
                    output += GetFormattedStringForRunSingleTest(printQueueName, response);

                }
                // Appended to the shared buffer rather than written out; nothing reaches the file
                // until the parameterless overload runs at the end of RunAllTests.
                DiagnosticsOutputBuffer += output;


            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogExit();
        }


        /// <summary>
        /// Add the printqueue to the list of queues to be diagnosed.
        /// </summary>
        /// <param name="printQueueName"></param>
        /// <param name="printQueueList"></param>
        void AddPrintQueue(string printQueueName, ref List<string> printQueueList)
        {
            // Creates the caller's list on first use, which is why it is passed by ref.
            // GetSelectedQueuesToDiagnose starts from null and gets a list only once a queue is
            // added.
            printQueueList = printQueueList ?? new List<string>();
            // Duplicates are skipped using case-sensitive string equality, so a queue reached by
            // more than one match path is diagnosed once.
            if (!printQueueList.Contains(printQueueName))
            {
                LoggerUtil.LogInfo("=============> Added Print queue [" + printQueueName + "] to the list of queues to be diagnosed");
                printQueueList.Add(printQueueName);
            }
        }

        /// <summary>
        /// Perform connection type match on discovered device and the print queue
        /// </summary>
        /// <param name="printQueue"></param>
        /// <param name="device"></param>
        /// <param name="printQueueList"></param>
        /// <returns></returns>
        bool CheckConnectionTypeAndAddPrintQueue(SystemPrintQueue printQueue, HPDevice device, ref List<string> printQueueList)
        {
            bool foundMatch = false;
            // A queue counts as USB when its port PnP data contains usb in any case. With no PnP
            // data the connection check is skipped and the queue is accepted.
            if (!string.IsNullOrEmpty(printQueue.PortNamePnPData))
            {
                // A NETWORK device whose queue port data contains USB is rejected, and so is a USB
                // device whose port data lacks it. Any other device connection type is accepted.
                if (device.Connection == DeviceConnection.NETWORK && printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfo("Connection type mismatch. [Device : NETWORK] [PrintQueue: USB]. Skipping this queue......");
                    return foundMatch;
                }
                else if (device.Connection == DeviceConnection.USB && !printQueue.PortNamePnPData.ToLower().Contains("usb"))
                {
                    LoggerUtil.LogInfo("Connection type mismatch. [Device : USB] [PrintQueue: NETWORK]. Skipping this queue......");
                    return foundMatch;
                }
            }

            // Getting here means no mismatch was found, so the queue is added and true tells the
            // match loops to stop searching.
            foundMatch = true;
            AddPrintQueue(printQueue.Name, ref printQueueList);
            return foundMatch;
        }

        /// <summary>
        /// Case-insensitive substring test on the manufacturer, so any manufacturer text containing
        /// hp, velvito or microsoft passes, for example HP or Microsoft.
        /// </summary>
        bool IsHPOrMicrosoftQueue(SystemPrintQueue printQueue)
        {

            return printQueue.Manufacturer.ToLower().Contains("hp") || printQueue.Manufacturer.ToLower().Contains("velvito") ||
                printQueue.Manufacturer.ToLower().Contains("microsoft");
        }
        /// <summary>
        /// Looks for an online printer whose non-blank UUID occurs inside the queue's ContainerID
        /// PnP data. A UUID hit that fails the connection check does not end the search; the next
        /// printer is tried. The first printer passing both checks stops the loop.
        /// </summary>
        bool PerformUuidMatchAndAddPrintQueue(SystemPrintQueue printQueue, List<HPDevice> onlinePrinters, ref List<string> printQueueList)
        {
            bool foundMatch = false;
            foreach (HPDevice printer in onlinePrinters ?? Enumerable.Empty<HPDevice>())
            {
                if (!string.IsNullOrWhiteSpace(printer.UUId) && printQueue.ContainerIDPnPData.Contains(printer.UUId))
                {
                    LoggerUtil.LogInfo("Found ContainerID match for [" + printer.ModelName + "][" + printer.IpAddress + "]");
                    foundMatch = CheckConnectionTypeAndAddPrintQueue(printQueue, printer, ref printQueueList);
                    if (foundMatch) break;
                }
            }
            return foundMatch;
        }

        /// <summary>
        /// Fallback used when the UUID pass finds nothing. A printer matches when the queue name
        /// contains its model name, compared case-sensitively, with the same connection check and
        /// early stop as the UUID match.
        /// </summary>
        bool PerformModelNameMatchAndAddPrintQueue(SystemPrintQueue printQueue, List<HPDevice> onlinePrinters, ref List<string> printQueueList)
        {
            bool foundMatch = false;
            foreach (HPDevice printer in onlinePrinters ?? Enumerable.Empty<HPDevice>())
            {

                if (printQueue.Name.Contains(printer.ModelName))
                {
                    LoggerUtil.LogInfo("Found ModelName/DxpModelName match for [" + printer.ModelName + "][" + printer.IpAddress + "]");
                    foundMatch = CheckConnectionTypeAndAddPrintQueue(printQueue, printer, ref printQueueList);
                    if (foundMatch) break;
                }

            }
            return foundMatch;
        }

        /// <summary>
        /// Discovers online printers and stores them in onlinePrinters, then walks every installed
        /// print queue. Returns the names chosen for diagnosis, or null when none qualify or
        /// discovery throws before any is added.
        /// </summary>
        private List<string> GetSelectedQueuesToDiagnose()
        {
            LoggerUtil.LogEntry();
            List<string> selectedPrintQueueList = null;
            try
            {
                PsdrDeviceDetectionResponse response = psdr.DiscoverOnlinePrinters();
                onlinePrinters = response.DetectedDeviceList;
                IEnumerable<SystemPrintQueue> printQueueList = Hp.PrintScanDoctor.PrintScanDoctor.GetInstalledSystemPrintQueues(false);
                foreach (SystemPrintQueue pt in printQueueList ?? Enumerable.Empty<SystemPrintQueue>())
                {
                    LoggerUtil.LogInfo("");
                    LoggerUtil.LogInfo("Map Queue [" + pt.Name + "][" + pt.DxpModelName + "][" + pt.ContainerIDPnPData + "] to online devices");
                    if (IsHPOrMicrosoftQueue(pt))
                    {
                        // Roam queues are taken without any printer match or connection check.
                        if (pt.IsRoamQueue)
                        {
                            AddPrintQueue(pt.Name, ref selectedPrintQueueList);
                        }
                        else if (pt.Name.Contains("Scan Only -") || pt.Name.Contains("DO NOT DELETE - Needed for "))
                        {
                            // Scan-only and helper queues, recognised by these name fragments, are
                            // logged and never diagnosed.
                            LoggerUtil.LogInfo("queue is scan only or do not delete queue");
                        }
                        else if (!PerformUuidMatchAndAddPrintQueue(pt, onlinePrinters, ref selectedPrintQueueList))
                        {
                            // Model-name matching runs only when the UUID pass found nothing, so
                            // each queue is tried against the printers by at most these two paths.
                            PerformModelNameMatchAndAddPrintQueue(pt, onlinePrinters, ref selectedPrintQueueList);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }


            // Runs even after an exception, logging whatever was selected before it happened.
            LogSelectedPrinterQueuesList(selectedPrintQueueList);
            return selectedPrintQueueList;
        }

        private void LogSelectedPrinterQueuesList(List<string> selectedPrintQueueList)
        {
            // A null list, meaning nothing was selected, produces no summary at all.
            if (selectedPrintQueueList != null)
            {
                LoggerUtil.LogMultiLineInfo("\r\n\r\n");
                LoggerUtil.LogInfo(String.Format("List of print queues selected for diagnose and fix [Total = {0}]", selectedPrintQueueList.Count));
                foreach (string pQueue in selectedPrintQueueList)
                {
                    LoggerUtil.LogInfo("\t==============> " + pQueue);
                }
            }

        }

        /// <summary>
        /// Checks of the substring has atleast 2 numeric characters
        /// </summary>
        /// <param name="substring"></param>
        /// <returns></returns>
        private bool IsModelNumber(string substring)
        {
            try
            {
                if (string.IsNullOrEmpty(substring)) return false;
                // Returns as soon as a second digit is seen. For example, M479 returns true at the
                // 7, while M4 and an empty string return false.
                int numCount = 0;
                foreach (char c in substring)
                {
                    if (Char.IsDigit(c)) numCount++;
                    if (numCount >= 2) return true;
                }

            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }

            return false;
        }
        /// <summary>
        /// Runs all the tests of PSDR
        /// </summary>
        private void RunAllTests()
        {
            LoggerUtil.LogEntry('#');
            try
            {
                // Queue selection also fills onlinePrinters, which ExecuteMonitorTask needs
                // afterwards for the target-printer match.
                List<string> selectedPrintQueueList = GetSelectedQueuesToDiagnose();
                foreach (string printQueueName in selectedPrintQueueList ?? Enumerable.Empty<string>())
                {
                    LoggerUtil.LogInfo("PrintQueueName=" + printQueueName);
                    List<PsdrTestResponse> responses = new List<PsdrTestResponse>();
                    // Every value of the TestId enum is run against the queue, one request per
                    // test, in the enum's declared order.
                    foreach (TestId id in (TestId[])Enum.GetValues(typeof(TestId)))
                    {
                        PsdrTestResponse response = psdr.RunSingleTest(new PsdrTestRequest { PrintQueueName = printQueueName, Id = id });
                        responses.Add(response);
                    }
                    // Results are grouped per queue before being appended to the shared buffer.
                    WriteDiagnosticData(printQueueName, responses);
                }
            }
            catch (Exception ex)
            {
                // The exception message is put into the buffer so that it shows up in the dump
                // written just below.
                DiagnosticsOutputBuffer += "Exception occured in RunAllTests.." + ex.Message;
                LoggerUtil.LogException(ex);
            }
            // Called after the try/catch so the collected report is written and the buffer cleared
            // whether or not the loop finished.
            WriteDiagnosticData();

            LoggerUtil.LogExit('#');
        }
        /// <summary>
        /// Gets the name of the logged in user
        /// </summary>
        /// <returns></returns>
        private string GetLoggedInUserName()
        {
            string userName = "";
            try
            {
                // Queries WMI for the local computer system, whose UserName property holds the
                // name of the interactively logged-on user.
                ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2");
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject result in searcher.Get())
                {
                    // A null UserName makes ToString throw; the catch logs it and the method
                    // returns the last name set, normally the empty string. The loop stops at the
                    // first non-empty name.
                    userName = result["UserName"].ToString();
                    if (userName != "")
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            LoggerUtil.LogInfo("current logged in user name is = [" + userName + "]");
            return userName;
        }

        /// <summary>
        /// Gets the printer models list where printer telemetry need to be send
        /// </summary>
        /// <param name="psdrMonitorConfigJson"></param>
        /// <returns></returns>
        private List<string> GetTelemetryEnabledPrintersList(string psdrMonitorConfigJson)
        {
            // Stays null unless the array has at least one entry. A missing key, an empty array or
            // any parse error all give null, which is then passed to Initialize as no model list.
            List<string> printerModels = null;
            try
            {
                var jsonObject = JObject.Parse(psdrMonitorConfigJson);
                var modelsList = jsonObject["telemetryEnabledPrintersList"].ToObject<JArray>();
                LoggerUtil.LogInfo(" Printer models list:");
                foreach (var model in modelsList)
                {
                    printerModels = printerModels ?? new List<string>();
                    printerModels.Add(model.ToString());
                    LoggerUtil.LogInfo($"=======> {model}");
                }
            }
            catch (Exception ex) {
                LoggerUtil.LogException(ex);
            }
            return printerModels;
        }

        /// <summary>
        /// Gets the telemetry sending frequency
        /// </summary>
        /// <param name="psdrMonitorConfigJson"></param>
        /// <returns></returns>
        private int GetTelemetrySendingFrequency(string psdrMonitorConfigJson)
        {
            int telemetrySendingFrequency = DefaultTelemetrySendingFrequency; 
            try
            {
                var jsonObject = JObject.Parse(psdrMonitorConfigJson);
                telemetrySendingFrequency = jsonObject["telemetrySendingFrequency"].ToObject<int>();
               

                // Inclusive range check: for example, 0 or 150 becomes 7 while 30 is kept. A
                // missing key or a non-integer value throws before this point and also leaves 7.
                if (telemetrySendingFrequency < MinTelemetrySendingFrequency || telemetrySendingFrequency > MaxTelemetrySendingFrequency)
                {
                    LoggerUtil.LogInfo($" TelemetrySendingFrequency is out of range: {telemetrySendingFrequency}");
                    telemetrySendingFrequency = DefaultTelemetrySendingFrequency;
                }
                LoggerUtil.LogInfo($" TelemetrySendingFrequency:  {telemetrySendingFrequency}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            return telemetrySendingFrequency;
        }
        /// <summary>
        /// Get telemetry sending setting
        /// </summary>
        /// <param name="psdrMonitorConfigJson"></param>
        /// <returns></returns>
        private int GetTelemetrySendingSetting(string psdrMonitorConfigJson)
        {
            // A missing key or unparsable JSON leaves 0, the all-models setting. The value is not
            // range-checked here.
            int telemetrySendingSetting = SendTelemetryForAllModels;
            try
            {
                var jsonObject = JObject.Parse(psdrMonitorConfigJson);
                telemetrySendingSetting = jsonObject["telemetrySendingSetting"].ToObject<int>();
                LoggerUtil.LogInfo($" TelemetrySendingSetting : {telemetrySendingSetting}");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            return telemetrySendingSetting;
        }
        /// <summary>
        /// Check if the IP address is IP V4 or V6
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="IsIpV4Address"></param>
        internal static bool ValidateIPAddress(string ipAddress, ref bool IsIpV4Address)
        {
            LoggerUtil.LogEntry();
            IPAddress address = IPAddress.None;
            bool validateIPAddress = false;
            string[] ipArray;
            // Reset first so the IPv4 flag is false on every return path that does not positively
            // detect IPv4.
            IsIpV4Address = false;

            if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                ipAddress = ipAddress.Trim();
                // Splitting on dots is a cheap pre-filter: only text with four dot-separated parts
                // or a colon is actually parsed, so for example 10.1.2 is rejected without
                // parsing.
                ipArray = ipAddress.Split('.');

                //ip address can either IPv4 format or IPv6 format
                if ((4 == ipArray.Length) || (ipAddress.Contains(":")))
                {
                    validateIPAddress = IPAddress.TryParse(ipAddress, out address);

                    if (validateIPAddress && (4 == ipArray.Length))
                    {
                        IsIpV4Address = true;
                        LoggerUtil.LogInfo($"IsIpV4Address={IsIpV4Address}");
                    }
                }
            }
            LoggerUtil.LogExit($"result={validateIPAddress}");
            return validateIPAddress;
        }
        /// <summary>
        /// Gets the targeet printer ip adress and uuid from the Hallasan provider
        /// </summary>
        /// <param name="targetPrinterUuid"></param>
        /// <param name="targetPrinterIpAddress"></param>
        private void GetRqueueTargetPrinterIpAndUuid(ref string targetPrinterUuid, ref string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();
            // Request asking the provider for the IP and UUID properties of the IXVEVO Smart
            // Printing queue; the empty PROPERTY elements name the values to return.
            string xmlStr = "<PARAM>\r\n  <QUEUE>IXVEVO Smart Printing</QUEUE>\r\n  <PROPERTIES>\r\n     <PROPERTY name=\"JobLocalNW_Device_IPAddress\"></PROPERTY>\r\n     <PROPERTY name=\"JobCloudPrinterUUID\"></PROPERTY>\r\n  </PROPERTIES>\r\n</PARAM>";

            // Both outputs start empty, so a failed command leaves them blank, which
            // ExecuteMonitorTask treats as nothing to do.
            targetPrinterUuid = "";
            targetPrinterIpAddress = "";
            try
            {
                string res = new HallasanProvider().RunCommand("GetUPB", xmlStr);
                LoggerUtil.LogInfo("GetUPB returns [" + res + "]");
                {
                    XElement xmlResp = XElement.Parse(res);
                    // The descendants of PROPERTIES are the PROPERTY elements, which are told
                    // apart by their name attribute.
                    IEnumerable<XElement> response = xmlResp?.Descendants(RootPropertyName).Descendants();
                    if (response != null)
                    {
                        // FirstOrDefault returns null for an absent property, and the ?. chain
                        // then sets the output to null instead of throwing. Values found are
                        // trimmed of surrounding whitespace.
                        targetPrinterIpAddress = response.Where(property => property?.Attribute(PropertyAttributeName)?.Value == rQueueTargetPrinterIpAddressPropertyName)?.FirstOrDefault()?.Value.Trim();
                        targetPrinterUuid = response.Where(property => property?.Attribute(PropertyAttributeName)?.Value == rQueueTargetPrinterUuidPropertyName)?.FirstOrDefault()?.Value.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "Failed to run GetUPB command...");
            }
            LoggerUtil.LogInfo("Smart driver target printer UUId and IPAddress [" + targetPrinterUuid + "][" + targetPrinterIpAddress + "]");
        }
        /// <summary>
        /// Performs uuid match with target printer. If found then update the ipaddress as required.
        /// </summary>
        /// <param name="targetPrinterUuid"></param>
        /// <param name="targetPrinterIpAddress"></param>
        /// <param name="IsTargetPrinterAddressIpV4"></param>
        /// <returns></returns>
        private bool PerformRqueueTargetPrinterUuidAndIpMatch(ref string targetPrinterUuid, ref string targetPrinterIpAddress, bool IsTargetPrinterAddressIpV4)
        {
            LoggerUtil.LogEntry();
            string onlinePrinterIpAddress = "";
            bool result = false;
            try
            {
                // Relies on onlinePrinters having been filled during RunAllTests; if it is null
                // the loop does nothing and the method returns false.
                foreach (HPDevice printer in onlinePrinters ?? Enumerable.Empty<HPDevice>())
                {
                    // UUIDs are compared case-insensitively, and only the first matching printer
                    // is used because of the break below.
                    if (targetPrinterUuid.ToLower().Equals(printer.UUId?.ToLower()))
                    {
                        LoggerUtil.LogInfo("Found UUId match for targetPrinterUuid. Online printer: [" + printer.ModelName + "][" + printer.IpAddress + "][" + printer.UUId + "]");
                        onlinePrinterIpAddress = printer.IpAddress;
                        bool IsOnlinePrinterIpAddressV4 = false;
                        ValidateIPAddress(onlinePrinterIpAddress, ref IsOnlinePrinterIpAddressV4);
                        LoggerUtil.LogInfo($"IsOnlinePrinterIpAddressV4 [{IsOnlinePrinterIpAddressV4}]");
                        // When the online address family differs from the target's, the printer is
                        // asked through LEDM for an address of the target's family. For example,
                        // an IPv6 target with an IPv4 online address leads to an IPv6 lookup, so
                        // the two addresses are compared like for like.
                        if (!IsTargetPrinterAddressIpV4 && IsOnlinePrinterIpAddressV4)
                        {
                            onlinePrinterIpAddress = psdr.GetIPV6AddressFromLEDM(printer.IpAddress);
                        }
                        else if (IsTargetPrinterAddressIpV4 && !IsOnlinePrinterIpAddressV4)
                        {
                            onlinePrinterIpAddress = psdr.GetIPV4AddressFromLEDM(onlinePrinterIpAddress);
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "PerformRqueueTargetPrinterUuidAndIpMatch Failed...");
            }
            // No UUID match, or a lookup that returned blank, leaves the target unchanged and the
            // result false.
            if (!string.IsNullOrWhiteSpace(onlinePrinterIpAddress))
            {
                LoggerUtil.LogInfo("targetPrinterIpAddress and onlinePrinterIpAddress are [" + targetPrinterIpAddress + "][" + onlinePrinterIpAddress + "]");
                //update target ip address if mis matched. trim needed since in some cases a space is added by driver in the port
                if (!targetPrinterIpAddress.ToLower().Equals(onlinePrinterIpAddress.Trim().ToLower()))
                {
                    targetPrinterIpAddress = onlinePrinterIpAddress.Trim();
                    LoggerUtil.LogInfo("targetPrinterIpAddress is changed " + targetPrinterIpAddress);
                    result = true;
                }
            }

            LoggerUtil.LogExit($" PerformRqueueTargetPrinterUuidAndIpMatch result={result}");
            return result;
        }
        /// <summary>
        /// Sets the target printer ipaddress and uuid with hallasan provider
        /// </summary>
        /// <param name="targetPrinterUuid"></param>
        /// <param name="targetPrinterIpAddress"></param>
        private void SetRqueueTargetPrinterIpAndUuid(string targetPrinterUuid, string targetPrinterIpAddress)
        {
            LoggerUtil.LogEntry();
            // Values are escaped with SecurityElement.Escape so characters such as & or < cannot
            // break the XML sent to SetUPB.
            string xmlStr = "<PARAM>\r\n<QUEUE>IXVEVO Smart Printing</QUEUE>\r\n  <PROPERTIES>\r\n     <PROPERTY name=\"JobLocalNW_Device_IPAddress\"> " + System.Security.SecurityElement.Escape(targetPrinterIpAddress) + "</PROPERTY>\r\n     <PROPERTY name=\"JobCloudPrinterUUID\"> " + System.Security.SecurityElement.Escape(targetPrinterUuid) + "</PROPERTY>\r\n  </PROPERTIES>\r\n</PARAM>";
            try
            {
                // Failures are only logged; the caller gets no sign of whether the update was
                // applied.
                string res = new HallasanProvider().RunCommand("SetUPB", xmlStr);
                LoggerUtil.LogInfo("SetUPB returns [" + res + "]");
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex, "Failed to run SetUPB command...");
            }
        }

        private void ExecuteMonitorTask()
        {
            LoggerUtil.LogEntry();
            // Diagnosis runs first because it discovers the online printers that the UUID match
            // below depends on.
            RunAllTests();
            //Target printer UUID and target ip address
            string targetPrinterUuid = null;
            string targetPrinterIpAddress = null;

            bool IstargetPrinterAddressIpV4 = false;
            GetRqueueTargetPrinterIpAndUuid(ref targetPrinterUuid, ref targetPrinterIpAddress);
            // A blank or missing UUID or IP from GetUPB ends the task without any update.
            if (string.IsNullOrWhiteSpace(targetPrinterUuid) || string.IsNullOrWhiteSpace(targetPrinterIpAddress))
            {
                return;
            }
            // An address that fails validation is never compared. The IPv4 flag set here decides
            // which address family the match converts to.
            if (!ValidateIPAddress(targetPrinterIpAddress, ref IstargetPrinterAddressIpV4))
            {
                LoggerUtil.LogInfo("Invalid ip addresss");
                return;
            }
            LoggerUtil.LogInfo($"IstargetPrinterAddressIpV4 [{IstargetPrinterAddressIpV4}]");
            // SetUPB is called only when the match actually changed the IP, so unchanged settings
            // are not rewritten.
            if (PerformRqueueTargetPrinterUuidAndIpMatch(ref targetPrinterUuid, ref targetPrinterIpAddress, IstargetPrinterAddressIpV4))
            {
                SetRqueueTargetPrinterIpAndUuid(targetPrinterUuid, targetPrinterIpAddress);
            }

            LoggerUtil.LogExit();

        }
        private void CleanupMonitorTask()
        {
            try
            {
                LoggerUtil.LogInfo("IXVEVO Smart is un-installed. Self deleting the Printer Health Monitor Task.");
                // Unregisters the monitor service, uninstalls the NT service and monitor, then
                // ends the process with code 0, so no caller code runs after a successful cleanup.
                PsdrUnregisterMonitorResponse response = psdr.UnregisterMonitorService(false);
                LoggerUtil.LogInfo((string.Format("Unregistering Monitor Service status ={0}, Message = {1}", response?.Result, response?.Message)));
                psdr.UnInstallNTServiceAndMonitor();
                LoggerUtil.LogInfo("Exiting PSDr Monitor....");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // On failure the method returns normally and the caller carries on, so
                // ExecuteMonitorTask still runs after a failed cleanup.
                LoggerUtil.LogException(ex, "Failed to do self-deletion. Exiting....");
            }
        }
        private void ConfigurePsdrMonitorWithWebJsonSettings()
        {
            LoggerUtil.LogEntry();
            // Fetched before the settings so that a DontSendTelemetry setting can override the
            // user's choice below.
            HpSmartTelemetryInfoResponse optInInfo = GetOptInFromHpSmart();

            // The downloaded text is parsed as JSON by the helper methods. An empty or blank
            // result goes to the else branch, which uses default settings.
            string psdrMonitorConfigJson = Hp.PrintScanDoctor.PrintScanDoctor.DownloadFile("https://downloads.vendor.example/pub/softlib/software13/printers/ModernPSDr/PsdrMonitorConfig.xml");
            if (!string.IsNullOrWhiteSpace(psdrMonitorConfigJson))
            {
                LoggerUtil.LogInfo("psdrMonitorConfigJson = [" + psdrMonitorConfigJson + "]");
                int  telemetrySendingSetting = GetTelemetrySendingSetting(psdrMonitorConfigJson);
                int telemetrySendingFrequency = GetTelemetrySendingFrequency(psdrMonitorConfigJson);
                List<string> telemetryEnabledPrintersList = null;
                // Setting 1 forces opt-out even if the user opted in. Setting 2 keeps the user's
                // choice but limits telemetry to the listed models. Any other value keeps the
                // choice with no model list.
                if (telemetrySendingSetting == DontSendTelemetry)
                {
                    optInInfo.OptInChoice = false;

                    LoggerUtil.LogInfo($" Turning off telemetry sending...");

                }
                else if (telemetrySendingSetting == SendTelemetryForSelectedModels)
                {
                    telemetryEnabledPrintersList = GetTelemetryEnabledPrintersList(psdrMonitorConfigJson);
                    LoggerUtil.LogInfo($" Turning on telemetry sending for specific models only...");

                }
                // psdr is created here on both branches; ExecuteMonitorTask and CleanupMonitorTask
                // both need it to exist.
                psdr = new Hp.PrintScanDoctor.PrintScanDoctor();
                psdr.Initialize(optInInfo.OptInChoice, optInInfo.AppDeployedUuid, telemetrySendingFrequency, telemetryEnabledPrintersList);
                // This is a plain substring test: any config text containing taskList is passed on
                // to create or update scheduled tasks.
                if (psdrMonitorConfigJson.Contains("taskList"))
                {
                    psdr.CreateOrUpdateScheduledTask(psdrMonitorConfigJson);
                }
            }
            else
            {
                psdr = new Hp.PrintScanDoctor.PrintScanDoctor();
                psdr.Initialize(optInInfo.OptInChoice, optInInfo.AppDeployedUuid, DefaultTelemetrySendingFrequency, null);
            }
            // Status is a string, so it is compared with the enum member's name. When the app is
            // reported as not installed, the monitor removes itself, which ends the process on
            // success.
            if (optInInfo.Status == Windows.ApplicationModel.AppService.AppServiceConnectionStatus.AppNotInstalled.ToString())
                CleanupMonitorTask();
            LoggerUtil.LogExit();
        }
        /// <summary>
        /// Start method of the PSDR monitor
        /// </summary>
        private void Start()
        {
            LoggerUtil.LogEntry();

            // Work happens only when the PSDr NT service runs and the monitor service does not; in
            // every other case the method just logs and returns.
            if (Hp.PrintScanDoctor.PrintScanDoctor.IsPsdrServiceRunning())
            {
                LoggerUtil.LogInfo("PSDr NT Service is running in elevated mode...");
                if (!Hp.PrintScanDoctor.PrintScanDoctor.IsPsdrMonitorServiceRunning())
                {
                    LoggerUtil.LogInfo("IXVEVO Print Scan Doctor Monitor Service is not running...");
                    // Configuration must come first because it creates psdr, which
                    // ExecuteMonitorTask uses for every test.
                    ConfigurePsdrMonitorWithWebJsonSettings();
                    ExecuteMonitorTask();
                }
                else
                {
                    LoggerUtil.LogInfo("IXVEVO Print Scan Doctor Monitor Service is running...");
                }
            }
            else
            {
                LoggerUtil.LogInfo("PSDr NT Service is not running in elevated mode...");
            }

            LoggerUtil.LogExit();

        }

        /// <summary>
        ///  Gets the status of the HPSA Monitor scheduled tasks
        ///  Checks the state of all HPSA Monitor scheduled tasks.
        /// </summary>
        static HPSAMonitorStatusResult GetTaskStatus()
        {
            // Holds each task's state in enumeration order; the combined check below reads both
            // slots when exactly two tasks exist.
            String[] taskState = new String[2];
            int i = 0;

            HPSAMonitorStatusResult hPSAMonitorStatusResult = HPSAMonitorStatusResult.Failed;

            LoggerUtil.LogEntry();

            TaskScheduler.ITaskService STaskScheduler = new TaskScheduler.TaskScheduler();

            // Passing Type.Missing for every argument connects to the local Task Scheduler as the
            // current user.
            STaskScheduler.Connect(System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing);

            // Flag 0 lists only the non-hidden tasks in this folder. If the folder does not exist
            // the call throws, and since this method has no catch, the exception reaches the catch
            // in Main.
            TaskScheduler.IRegisteredTaskCollection TasksCollection =
                STaskScheduler.GetFolder("IXVEVO\\IXVEVO Print Scan Doctor for HPSA").GetTasks(0);
            int TaskCount = TasksCollection.Count;

            if (TaskCount == 0)
            {
                LoggerUtil.LogInfo("No tasks are registered.");
                hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDoesNotExist;
            }
            else
            {
                LoggerUtil.LogInfo("Number of tasks registered: " + TaskCount);

                foreach (IRegisteredTask task in TasksCollection)
                {
                    LoggerUtil.LogInfo("Task Name: " + task.Name);

                    // Each task overwrites the result, so with a single task its state alone
                    // decides: Disabled gives TaskDisabled; Queued, Ready or Running give
                    // TaskExist; anything else gives TaskDoesNotExist.
                    switch (task.State)
                    {
                        case _TASK_STATE.TASK_STATE_DISABLED:
                            taskState[i] = "Disabled";
                            hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDisabled;
                            break;
                        case _TASK_STATE.TASK_STATE_QUEUED:
                            taskState[i] = "Queued";
                            hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskExist;
                            break;
                        case _TASK_STATE.TASK_STATE_READY:
                            taskState[i] = "Ready";
                            hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskExist;
                            break;
                        case _TASK_STATE.TASK_STATE_RUNNING:
                            taskState[i] = "Running";
                            hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskExist;
                            break;
                        default:
                            taskState[i] = "Unknown";
                            hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDoesNotExist;
                            break;
                    }

                    LoggerUtil.LogInfo("Task State: " + taskState[i]);
                    i++;
                }

                // With exactly two tasks the result is recomputed from both. Both Unknown gives
                // TaskDoesNotExist. Both Disabled, or one Disabled and one Unknown, gives
                // TaskDisabled. Every other mix, for example Ready with Unknown, gives TaskExist.
                if (TaskCount == 2)
                {
                    if (taskState[0].Equals("Unknown") && taskState[1].Equals("Unknown"))
                    {
                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDoesNotExist;
                    }
                    else if (taskState[0].Equals("Disabled") && taskState[1].Equals("Disabled"))
                    {
                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDisabled;
                    }
                    else if ((taskState[0].Equals("Disabled") && taskState[1].Equals("Unknown")) ||
                            (taskState[0].Equals("Unknown") && taskState[1].Equals("Disabled")))
                    {
                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDisabled;
                    }
                    else if (!taskState[0].Equals("Unknown") && !taskState[1].Equals("Unknown"))
                    {
                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskExist;
                    }
                    else
                    {
                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskExist;
                    }
                }
            }

            LoggerUtil.LogInfo("\nExiting GetTaskStatus..................");

            LoggerUtil.LogExit();

            return hPSAMonitorStatusResult;
        }

        /// <summary>
        /// Main method of the monitor service
        /// </summary>
        /// <param name="args"></param>
        static int Main(string[] args)
        {
            // monitorStatus is the exit code. hPSAMonitorStatusResult is only logged at the end
            // and is not updated by the /monitorstatus or /optin cases.
            int monitorStatus = (int)HPSAMonitorStatusResult.Failed;
            HPSAMonitorStatusResult hPSAMonitorStatusResult = HPSAMonitorStatusResult.Failed;
            try
            {
                // With no arguments the process runs the monitor itself and exits with 0 once
                // Start returns.
                if (args.Length == 0)
                {
                    LoggerUtil.LogInfo("Zero args");
                    HPPrinterHealthMonitor service = new HPPrinterHealthMonitor();
                    service.Start();
                    return 0;
                }

                if (args.Length >= 3)
                {
                    LoggerUtil.LogInfo("Invalid args");
                    return (int)HPSAMonitorStatusResult.InvalidArguments;
                }

                // Two arguments are accepted only as /register followed by /optin:true or
                // /optin:false. This check is case-sensitive and runs before the trimming and
                // lower-casing done in the loop below.
                if (args.Length == 2)
                {
                    string command = args[0];
                    string userConsent = args[1];

                    if (command.Equals("/register"))
                    {
                        if (userConsent.Equals("/optin:true") || userConsent.Equals("/optin:false"))
                        {
                            // Do nothing as the values are handled later in the code
                        }
                        else
                        {
                            LoggerUtil.LogInfo("Invalid args");
                            return (int)HPSAMonitorStatusResult.InvalidArguments;
                        }
                    }
                    else
                    {
                        LoggerUtil.LogInfo("Invalid args");
                        return (int)HPSAMonitorStatusResult.InvalidArguments;
                    }
                }

                // Always true at this point because longer lists returned above. A single argument
                // may be any command; it is matched after trimming and lower-casing.
                if (args.Length <= 2)
                {
                    bool foundvalidCommand = true;
                    for (int i = 0; i < args.Length; i++)
                    {
                        string _commandArg = args[i].Trim().ToLower();
                        switch (_commandArg)
                        {
                            case "/register":
                                {
                                    LoggerUtil.LogInfo("\nCalling RegisterHPSAMonitorService................");
                                    PsdrRegisterMonitorResponse registerHPSAMonitorResponse = new Hp.PrintScanDoctor.PrintScanDoctor().RegisterHPSAMonitorService();
                                    LoggerUtil.LogInfo("\n\n RegisterHPSAMonitorService Response:");
                                    LoggerUtil.LogInfo("\tResult = " + registerHPSAMonitorResponse.Result);
                                    LoggerUtil.LogInfo("\tMessage = " + registerHPSAMonitorResponse.Message);
                                    LoggerUtil.LogInfo("\nExiting RegisterHPSAMonitorService..................");

                                    // A result of 0 or ALREADY_REGISTERED counts as success.
                                    // Anything else clears foundvalidCommand, so an opt-in that
                                    // follows is not stored.
                                    if (registerHPSAMonitorResponse.Result == 0)
                                    {
                                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.Success;
                                    }
                                    else if (registerHPSAMonitorResponse.Result == PsdrRegisterMonitorResult.ALREADY_REGISTERED)
                                    {
                                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskAlreadyRegistered;
                                    }
                                    else
                                    {
                                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.Failed;
                                        foundvalidCommand = false;
                                    }

                                    monitorStatus = ((int)hPSAMonitorStatusResult);

                                    // With /register alone, a successful registration jumps to the
                                    // /optin:false case so consent is recorded as false. With two
                                    // arguments, the second loop pass handles the given opt-in
                                    // instead.
                                    if ((hPSAMonitorStatusResult != HPSAMonitorStatusResult.Failed) && (args.Length == 1))
                                    {
                                        _commandArg = "/optin:false";
                                        goto case "/optin:false";
                                    }

                                    break;
                                }
                            case "/unregister":
                                {
                                    LoggerUtil.LogInfo("\nCalling UnregisterHPSAMonitorService.................");

                                    PsdrUnregisterMonitorResponse unregisterHPSAMonitorResponse = new Hp.PrintScanDoctor.PrintScanDoctor().UnregisterHPSAMonitorService(true);
                                    LoggerUtil.LogInfo("\n\n UnregisterHPSAMonitorService Response:");
                                    LoggerUtil.LogInfo("\tResult = " + unregisterHPSAMonitorResponse.Result);
                                    LoggerUtil.LogInfo("\tMessage = " + unregisterHPSAMonitorResponse.Message);
                                    LoggerUtil.LogInfo("\nExiting UnregisterHPSAMonitorService..................");

                                    if (unregisterHPSAMonitorResponse.Result == 0)
                                    {
                                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.Success;
                                    }
                                    else if (unregisterHPSAMonitorResponse.Result == PsdrUnregisterMonitorResult.NOT_REGISTERED_ANYWHERE)
                                    {
                                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.TaskDoesNotExist;
                                    }
                                    else
                                    {
                                        hPSAMonitorStatusResult = HPSAMonitorStatusResult.Failed;
                                    }

                                    monitorStatus = ((int)hPSAMonitorStatusResult);

                                    // Delete the key from registry.
                                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
                                    {
                                        using (RegistryKey subkey = baseKey.OpenSubKey("SOFTWARE\\\\IXVEVO\\\\HPPSDr", true))
                                        {
                                            if (subkey != null)
                                            {
                                                baseKey.DeleteSubKeyTree("SOFTWARE\\\\IXVEVO\\\\HPPSDr");
                                                LoggerUtil.LogInfo("Key Deleted");
                                            }
                                        }
                                    }

                                    break;
                                }
                            case "/optin:true":
                            case "/optin:false":
                                {
                                    // Consent is stored only while the PSDr NT service runs and,
                                    // after /register, only if registration did not fail.
                                    if (Hp.PrintScanDoctor.PrintScanDoctor.IsPsdrServiceRunning())
                                    {
                                        if (foundvalidCommand)
                                        {
                                            // Takes the text after the last colon, so /optin:true
                                            // gives true. This case never changes monitorStatus: a
                                            // lone /optin argument exits with the initial Failed
                                            // code, and after /register the exit code is the
                                            // registration result.
                                            string userConsent = _commandArg.Substring(_commandArg.LastIndexOf(':') + 1);

                                            if (string.IsNullOrEmpty(userConsent))
                                            {
                                                return monitorStatus;
                                            }

                                            try
                                            {
                                                string keyPath = "SOFTWARE\\\\IXVEVO\\\\HPPSDr\\MonitorServiceUserConsent";
                                                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
                                                {
                                                    using (RegistryKey subkey = baseKey.OpenSubKey(keyPath, true))
                                                    {
                                                        // The consent value is written to a subkey in the
                                                        // 64-bit HKLM view; the subkey is created when
                                                        // absent and updated when present.
                                                        if (subkey == null)
                                                        {
                                                            using (RegistryKey registryKey = baseKey.CreateSubKey(keyPath, true))
                                                                registryKey.SetValue("MonitorServiceUserConsent", userConsent);
                                                            LoggerUtil.LogInfo("\tMonitorServiceUserConsent = " + userConsent);
                                                            baseKey.Close();
                                                        }
                                                        else
                                                        {
                                                            subkey.SetValue("MonitorServiceUserConsent", userConsent);
                                                            LoggerUtil.LogInfo("\tMonitorServiceUserConsent = " + userConsent);
                                                            baseKey.Close();
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Registry failures are only logged; they do not
                                                // change the exit code.
                                                LoggerUtil.LogInfo(ex.Message);
                                            }
                                        }
                                        else
                                        {
                                            LoggerUtil.LogInfo("\t Failed to register monitor service,Therefore there is no need to create or update the registry key");
                                        }
                                    }
                                    else
                                    {
                                        LoggerUtil.LogInfo("PSDr NT Service is not running in elevated mode...");
                                    }

                                    LoggerUtil.LogExit();

                                    break;
                                }
                            case "/monitorstatus":
                                {
                                    LoggerUtil.LogInfo("\nCalling GetTaskStatus................");
                                    // The task state becomes the exit code, and continue moves on
                                    // to the next argument.
                                    monitorStatus = (int)GetTaskStatus();
                                    continue;
                                }
                            default:
                                {
                                    LoggerUtil.LogInfo("Invalid command");
                                    // An unrecognised single argument makes the exit code
                                    // InvalidArguments.
                                    monitorStatus = (int)HPSAMonitorStatusResult.InvalidArguments;
                                    continue;
                                }
                        }

                    }
                }
                else
                {
                    LoggerUtil.LogInfo("arg list too long");
                    monitorStatus = (int)HPSAMonitorStatusResult.InvalidArguments;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those from GetTaskStatus or the registry deletion, are
                // logged, and the last stored monitorStatus is returned.
                LoggerUtil.LogException(ex);
            }

            LoggerUtil.LogInfo($"\thPSAMonitorStatusResult = " + hPSAMonitorStatusResult);

            return monitorStatus;
        }
    }
}
