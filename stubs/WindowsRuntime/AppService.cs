/*
 * STAND-IN for Windows.ApplicationModel.AppService (a Windows-only host) together with the
 * companion app behind it. The companion app counts as installed when the stand-in settings
 * (StubHome) hold "CompanionAppOptIn"; it then answers the GET_USER_OPT_IN command with that
 * value, which has the form "bool#uuid". Without the setting, opening the connection reports
 * AppNotInstalled.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled
    }

    public sealed class AppServiceClosedEventArgs
    {
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
    }

    public sealed class AppServiceResponse
    {
        public ValueSet Message { get; internal set; }
    }

    public sealed class AppServiceConnection : IDisposable
    {
        private const string OptInSetting = "CompanionAppOptIn";

        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            var status = Stubs.StubHome.Setting<string>(OptInSetting) == null ? AppServiceConnectionStatus.AppNotInstalled : AppServiceConnectionStatus.Success;
            return Task.FromResult(status).AsAsyncOperation();
        }

        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            var reply = new ValueSet();
            var optIn = Stubs.StubHome.Setting<string>(OptInSetting);
            if (optIn != null && message.TryGetValue("Command", out var command) && (command as string) == "GET_USER_OPT_IN")
            {
                reply["Result"] = optIn;
            }
            return Task.FromResult(new AppServiceResponse { Message = reply }).AsAsyncOperation();
        }

        /// <summary>The stand-in holds no open channel, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }
}
