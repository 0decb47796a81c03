/*
 * Holds the fixed strings and status codes shared across the monitor, such as the app-service
 * name, the target package family, and the Command, GET_USER_OPT_IN and Result keys that
 * FetchUserConsentFromHPSmart sends and reads. It also holds log, WMI, registry and cleanup-script
 * values. Success and Failure fill that response's Status when the call completes or throws.
 */
namespace Ixvevo.PrintHealthMonitor.Constants
{
    /// <summary>
    /// Explicit values keep each member stable when the result is passed or stored as an integer.
    /// </summary>
    public enum HPSAMonitorStatusResult
    {
        Success = 0,
        InvalidArguments = 1,
        Failed = 2,
        TaskAlreadyRegistered = 3,
        TaskDoesNotExist = 4,
        TaskDisabled = 5,
        TaskExist = 6
    }

    static class PrintHealthMonitorConstants
    {
        public const string HPSmartPackageFamilyName = "AD2F1837.HPPrinterControl_v10z8vjag6ke6";
        public const string MockAppPackageFamilyName = "SampleHPSmartHybridApp_v10z8vjag6ke6";
        internal const string TaskFolderHierarchy = "IXVEVO\\IXVEVO Print Scan Doctor for HPSA";
        public const string BatchFileName = "cleanup.bat";

        /// <summary>
        /// Batch text with a {0} directory placeholder. F starts at -1 and the exit test follows
        /// the increment, so rd runs 201 times with 200 one-second waits between runs, and then the
        /// script deletes its own file through %0.
        /// </summary>
        public const string BatchFileCommand = "@echo off\n" +

                                                 "set /a F=-1\n" +
                                              ":loop\n" +
                                              "rd /s /q \"{0}\"\n" +
                                              "set /a F += 1\n" +
                                              "if %F% LSS  200 TIMEOUT /T 1\n" +
                                              "if %F% LSS  200  GOTO loop\n" +
                                              "del %0";

        public const string File_Logging_Environment_VariableName = "ENABLE_PSDR_LOGGING";

        //Do not change folder hierarachy. Do not change file name.
        public const string TempLogFileName = @"{0}{1}mPSDrMon_9E8B3DEB-25DC-4143-BA5A-8CDE380CEA25.txt";

        /// <summary>
        /// WQL query run against the local cimv2 namespace given in ManagementScopePath; the
        /// UserName property of its result gives the signed-in account.
        /// </summary>
        public const string LoggedInUserNameQuery = @"SELECT * FROM Win32_ComputerSystem";
        public const string UserPropertyName = "UserName";
        public const string ManagementScopePath = "\\\\.\\root\\cimv2";
        public const string ImpersonateProcess = "explorer";

        public const string UCDEAppServiceName = "InProcessAppService";

        public const string Command = "Command";
        public const string CommandParameter = "GET_USER_OPT_IN";
        public const string Result = "Result";
        public const string Failure = "Failure";
        public const string Success = "Success";

        internal const string keyPath = @"SOFTWARE\\IXVEVO\\HPPSDr";
        internal const string UserConsent = @"MonitorServiceUserConsent";

        public const string WSD_SCAN_ONLY = "Scan Only -";
        public const string WSD_DO_NOT_DEL_NEEDED = "DO NOT DELETE - Needed for ";
    }
}
