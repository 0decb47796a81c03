using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.SupportAssistant.Common.Models;
using IXVEVO.SupportAssistant.Engine.Devices;
using IXVEVO.SupportAssistant.Tasks.Updates;
using Stubs;

namespace IXVEVO.SupportAssistant.Engine.Profile
{
    /// <summary>
    /// The user's account, as the sign-in service reports it: whether someone is signed in and
    /// the devices synced to the account.
    /// </summary>
    public static class ProfileCommon
    {
        public static bool IsSignedIn => SignInService.IsSignedIn;

        public static bool IsUserSignedIn => SignInService.IsSignedIn;

        public static bool KeepSignedIn => SignInService.KeepSignedIn;

        /// <summary>A synced device that is neither this PC nor attached to it.</summary>
        public static bool IsRemoteDevice(string serialNumber) =>
            serialNumber != LocalHost.HostProductInfo.SerialNumber &&
            !DeviceInfoCollection.Instance.AttachedDevicesInfoInMyProfile.Any(d => d.SerialNumber == serialNumber) &&
            SignInService.GetDevices().Any(d => d.SerialNumber == serialNumber);

        public static Task<IEnumerable<SyncedDevice>> GetDevicesForMessages() => Task.FromResult<IEnumerable<SyncedDevice>>(SignInService.GetDevices());
    }

    /// <summary>
    /// Updates of the account's other devices, and the upload of this PC's results to the account.
    /// </summary>
    public class ProfileUpdateTask
    {
        public static Task<List<UpdateItem>> GetRemoteUpdates(bool includeAllDevices)
        {
            var updates = new List<UpdateItem>();
            if (!ProfileCommon.IsSignedIn) return Task.FromResult(updates);
            foreach (var remote in SignInService.GetRemoteUpdates())
            {
                updates.AddRange(UpdateUtil.ParseRemoteDeviceUpdate(remote.Update, true, remote.PCSerialNumber));
            }
            return Task.FromResult(updates);
        }

        public async Task<bool> UploadUpdateAsyncImp(string serialNumber)
        {
            if (!ProfileCommon.IsSignedIn) return false;
            var updates = (await UpdateUtil.LoadUpdates()).FindAll(o => o.SerialNumber == serialNumber);
            return SignInService.UploadUpdates(serialNumber, updates);
        }
    }
}

namespace IXVEVO.SupportAssistant.Engine.HPWSD
{
    public enum WarrantyStatus { Unknown = 0, InWarranty = 1, OutOfWarranty = 2 }

    public static class HPWarrantyHelper
    {
        public static WarrantyStatus GetWarrantyStatus(string serialNumber) => WarrantyService.Lookup(serialNumber);
    }
}
