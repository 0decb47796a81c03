/*
 * STAND-IN types of the diagnostic engine (outside code): the requests, responses and enums that
 * the printer health monitor reads.
 */
using System.Collections.Generic;
using Hp.PrintScanDoctor.Enums;

namespace Hp.PrintScanDoctor.Enums
{
    public enum DeviceConnection { NETWORK, USB }

    public enum TestId { PRINT_QUEUE_INSTALLED, PRINTER_CONNECTIVITY }

    public enum DiagnoseResult { NO_PROBLEMS_DETECTED, PROBLEMS_DETECTED }

    public enum PsdrRegisterMonitorResult { SUCCESS = 0, ALREADY_REGISTERED, FAILED }

    public enum PsdrUnregisterMonitorResult { SUCCESS = 0, NOT_REGISTERED_ANYWHERE, FAILED }
}

namespace Hp.PrintScanDoctor
{
    public class HPDevice
    {
        public string ModelName { get; set; }
        public string UUId { get; set; }
        public string IpAddress { get; set; }
        public DeviceConnection Connection { get; set; }
    }

    public class PsdrDeviceDetectionResponse
    {
        public List<HPDevice> DetectedDeviceList { get; set; }
    }

    public class SystemPrintQueue
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string DxpModelName { get; set; }
        public string ContainerIDPnPData { get; set; }
        public string PortNamePnPData { get; set; }
        public bool IsRoamQueue { get; set; }
    }

    public class PsdrTestRequest
    {
        public string PrintQueueName { get; set; }
        public TestId Id { get; set; }
    }

    public class DetectedProblemInfo
    {
        public string ProblemStr { get; set; }
    }

    public class DiagnoseInfo
    {
        public DiagnoseResult Result { get; set; }
        public string Message { get; set; }
        public List<DetectedProblemInfo> DetectedProblemList { get; set; }
    }

    public class FixActionInfo
    {
        public string ProblemId { get; set; }
        public string ActionStr { get; set; }
        public string Status { get; set; }
    }

    public class FixInfo
    {
        public string Result { get; set; }
        public string Message { get; set; }
        public List<FixActionInfo> AttemptedFixActionList { get; set; }
    }

    public class PsdrTestResponse
    {
        public TestId Id { get; set; }
        public string TimeElapsed { get; set; }
        public DiagnoseInfo DiagnoseInfo { get; set; }
        public FixInfo FixInfo { get; set; }
    }

    public class PsdrRegisterMonitorResponse
    {
        public PsdrRegisterMonitorResult Result { get; set; }
        public string Message { get; set; }
    }

    public class PsdrUnregisterMonitorResponse
    {
        public PsdrUnregisterMonitorResult Result { get; set; }
        public string Message { get; set; }
    }
}

namespace Hp.PrintScanDoctor.Issues.Utils
{
    /// <summary>
    /// The engine's logger is the data collection's LoggerUtil, so both parts log alike.
    /// </summary>
    public class LoggerUtil : Ixvevo.DataCollection.Utils.LoggerUtil
    {
    }
}
