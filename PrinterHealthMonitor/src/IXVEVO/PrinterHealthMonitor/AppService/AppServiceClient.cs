using Ixvevo.PrintHealthMonitor.Constants;
using Hp.PrintScanDoctor.Issues.Utils;
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace IXVEVO.PrinterHealthMonitor.AppService
{
    /// <summary>
    /// Response of the app service call.
    /// </summary>
    class HpSmartTelemetryInfoResponse
    {
        /// <summary>
        /// Get UUID of the app deploying the helper exe.
        /// </summary>
        public string AppDeployedUuid { get; set; }
        /// <summary>
        /// Get the user consent of IXVEVO Smart done during installation.
        /// </summary>
        public bool OptInChoice { get; set; }
        /// <summary>
        /// App service execution result.
        /// </summary>
        public string Status { get; set; }
    }

    /// <summary>
    /// Class to connect to UCDE App service to get telemetry data like
    /// user consent(OptInChoice), and check for unique id (AppDeployedUuid).
    /// </summary>
    static class AppServiceClient
    {
        /// <summary>
        /// Holds the most recent connection; each call to FetchUserConsentFromHPSmart disposes it
        /// and replaces it with a new one.
        /// </summary>
        static AppServiceConnection connection = null;

        /// <summary>
        /// Handles the closing of the app service connection.
        /// </summary>
        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
        }

        /// <summary>
        /// Handles requests received from the app service.
        /// </summary>
        private static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
        }

        /// <summary>
        /// Make a conection to IXVEVO smart's in-proc app service to get the
        /// users consent for telemetry/cloud.
        /// </summary>
        public static async Task<HpSmartTelemetryInfoResponse> FetchUserConsentFromHPSmart()
        {
            LoggerUtil.LogEntry(' ');

            // Starts from a non-consenting default so every early return and every failure reports
            // OptInChoice false and an empty AppDeployedUuid.
            HpSmartTelemetryInfoResponse response = new HpSmartTelemetryInfoResponse()
            {
                OptInChoice = false, //Default user consent to be false
                Status = PrintHealthMonitorConstants.Success,
                AppDeployedUuid = ""
            };

            connection?.Dispose();
            connection = new AppServiceConnection();

            connection.AppServiceName = PrintHealthMonitorConstants.UCDEAppServiceName;
            connection.PackageFamilyName = PrintHealthMonitorConstants.HPSmartPackageFamilyName;

            connection.RequestReceived += Connection_RequestReceived;
            connection.ServiceClosed += Connection_ServiceClosed;

            try
            {
                // A non-success open status is not an exception, so it is copied into Status as
                // text and the defaults are returned.
                var status = await connection.OpenAsync();

                if (status != AppServiceConnectionStatus.Success)
                {
                    response.Status = status.ToString();
                    return response;
                }

                var message = new ValueSet();
                message.Add(PrintHealthMonitorConstants.Command, PrintHealthMonitorConstants.CommandParameter);

                AppServiceResponse result = await connection.SendMessageAsync(message);

                // A missing response or message leaves commandResponse null, which the empty check
                // below treats as no answer.
                string commandResponse = (string)result?.Message?[PrintHealthMonitorConstants.Result];

                LoggerUtil.LogInfo($"CommandResponse = {commandResponse}");

                if (!string.IsNullOrEmpty(commandResponse))
                {
                    // response is in the format - Boolean value#UserUuid
                    string[] responses = commandResponse.Split('#');
                    // Only the text "true" in any letter case counts as consent; any other first
                    // part keeps consent off.
                    response.OptInChoice = (responses?[0]).ToLower().Equals("true");
                    // A response with no '#' yields one element, so this index throws; the catch
                    // then sets Status to Failure while OptInChoice may already be set.
                    response.AppDeployedUuid = responses?[1];
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening, sending or parsing is logged and reported as Failure
                // rather than thrown to the caller.
                LoggerUtil.LogException(ex);

                response.Status = PrintHealthMonitorConstants.Failure;
            }

            LoggerUtil.LogExit($"OptInChoice = {response.OptInChoice}, AppDeployedUuid = {response.AppDeployedUuid}");
            return response;
        }
    }
}
