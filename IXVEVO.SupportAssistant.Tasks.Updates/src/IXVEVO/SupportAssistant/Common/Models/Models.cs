/*
 * Defines the data of the update task. UpdateItem is one device's update as the app shows it.
 * HPUpdateData, HPSAUpdateSetting and their entry classes mirror the updater's JSON files, which
 * keep codes as plain ints and dates as strings. The enums name those codes, along with
 * severities, statuses and product types.
 */
using System.Collections.Generic;

namespace IXVEVO.SupportAssistant.Common.Models
{
    public enum UpdateType { PC, Printer }

    /// <summary>A new UpdateItem starts as NewDetected.</summary>
    public enum UpdateStatus { NewDetected, Postponed, Deleted, Completed, Cancelled, Failed, Skipped, Unknown }

    /// <summary>The lowest value is the most severe.</summary>
    public enum UpdateSeverity { Critical = 1, Recommended = 2, Optional = 3 }

    /// <summary>Result codes the updater writes into an update's status history.</summary>
    public enum UpdateResultCode
    {
        /// <summary>
        /// History results are stored as ints, so these explicit numbers are what the updater's
        /// files carry; renumbering a member changes how existing history is read.
        /// </summary>
        Detected = 0,
        SuccessNoReboot = 1,
        SuccessReboot = 2,
        Cancel = 3,
        FailDownload = 4,
        FailSignatureCode = 5,
        FailInvalidDetailFile = 6,
        FailTimeout = 7,
        FailInstall = 8,
        FailInvalidSilentCommand = 9,
        InvalidPackageWrapper = 10,
        ExtractError = 11,
        StoppedInstall = 12,
        Skipped = 13,
        FailUnknownReturnCode = 14,
        Postpone1Day = 15,
        Postpone1Week = 16,
        Postpone1Month = 17,
        PostponeNever = 18
    }

    /// <summary>
    /// The values are explicit, so a stored 4 maps to Monitor whatever the order of the members.
    /// </summary>
    public enum ProductTypeEnum { PC = 0, Printer = 1, Peripheral = 2, Headphone = 3, Monitor = 4, Accessory = 5, Dock = 6 }

    public enum AlertSource { Updates }

    /// <summary>One update of one device, as the app shows it.</summary>
    public class UpdateItem
    {
        public string SerialNumber { get; set; }
        public string PCSerialNumber { get; set; }
        public UpdateType Type { get; set; }
        public string Title { get; set; }
        public string AdditionalInfo { get; set; }
        public string SoftwareId { get; set; }
        public string Version { get; set; }
        public string Size { get; set; }
        /// <summary>
        /// Stays Optional, the least severe value (3), until a severity is assigned.
        /// </summary>
        public UpdateSeverity Severity { get; set; } = UpdateSeverity.Optional;
        public UpdateStatus Status { get; set; }
        /// <summary>
        /// Dates stay strings, as in the interchange classes, so no date format is enforced here.
        /// </summary>
        public string DetectedDate { get; set; }
        public string StatusChangeDate { get; set; }
        public bool IsPending { get; set; }
        public bool IsViewed { get; set; }
    }

    /// <summary>The updater's results file (UpdatesLight.json).</summary>
    public class HPUpdateData
    {
        public List<DeviceUpdateInterchange> Updates { get; set; }
        public List<UpdateStateInterchange> UpdateStates { get; set; }
    }

    /// <summary>One update found by the updater; an empty AssociatedDevice means the PC.</summary>
    public class DeviceUpdateInterchange
    {
        public string AssociatedDevice { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string DateSaved { get; set; }
        public string SoftwareId { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Nullable, so a size missing from the results file stays null instead of becoming 0.
        /// </summary>
        public long? Size { get; set; }
        public int SPState { get; set; }
        public string Severity { get; set; }
        /// <summary>
        /// Each entry pairs an UpdateResultCode number with the date it was written.
        /// </summary>
        public List<DeviceUpdateStatusHistoryInterchange> StatusHistory { get; set; }
    }

    public class DeviceUpdateStatusHistoryInterchange
    {
        /// <summary>
        /// An UpdateResultCode number, e.g. 8 for FailInstall; kept as an int so a code the enum
        /// lacks still deserializes.
        /// </summary>
        public int Result { get; set; }
        public string ChangeDate { get; set; }
    }

    public class UpdateStateInterchange
    {
        public string SPName { get; set; }
        public int Mode { get; set; }
        public int Result { get; set; }
        public int Result2 { get; set; }
    }

    /// <summary>The updater's settings file (UpdatesSettings.json).</summary>
    public class HPSAUpdateSetting
    {
        public List<DeviceUpdateSetting> Devices { get; set; }
    }

    public class DeviceUpdateSetting
    {
        public string SerialNumber { get; set; }
        public string LastCheck { get; set; }
        public string LastStatusCheck { get; set; }
        public int AlertStatus { get; set; }
    }
}
