/*
 * STAND-IN for the sign-in/profile service (an outside sign-in service, not rebuilt). Nobody is
 * signed in: the account has no synced devices and no remote updates, and uploads are refused.
 */
using System.Collections.Generic;
using IXVEVO.SupportAssistant.Common.Models;

namespace Stubs
{
    public class SyncedDevice
    {
        public string SerialNumber { get; set; }
        public string UpdatesMessagesLastCheck { get; set; }
        public string UpdatesMessagesNextCheck { get; set; }
    }

    public class RemoteDeviceUpdate
    {
        public string PCSerialNumber { get; set; }
        public DeviceUpdateInterchange Update { get; set; }
    }

    public static class SignInService
    {
        public static bool IsSignedIn => false;

        public static bool KeepSignedIn => false;

        public static List<SyncedDevice> GetDevices() => new List<SyncedDevice>();

        public static List<RemoteDeviceUpdate> GetRemoteUpdates() => new List<RemoteDeviceUpdate>();

        public static bool UploadUpdates(string serialNumber, List<UpdateItem> updates) => false;
    }
}
