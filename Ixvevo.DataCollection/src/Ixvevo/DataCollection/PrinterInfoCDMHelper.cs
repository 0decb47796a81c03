/*
 * Reads printer facts from the printer's CDM JSON over HTTPS. The service discovery document lists
 * the services and their links; the "adapterConfig" link that allows GET gives the AdapterConfig
 * with the firmware version, signal strength, associated BSSID and band. A method returns true only
 * when CDM gave its value, so PrinterInfo asks LEDM otherwise; facts that CDM does not carry always
 * return false.
 */
using System;
using System.Linq;
using CDMBaseObjects;
using Ixvevo.DataCollection.Utils;
using Newtonsoft.Json;

namespace Ixvevo.DataCollection
{
    static class PrinterInfoCDMHelper
    {
        private const string ServicesDiscovery = "/cdm/servicesDiscovery";
        private const string AdapterConfigRel = "adapterConfig";

        /// <summary>
        /// The four CDM-backed getters differ only in the AdapterConfig field they select. Each
        /// call fetches discovery and AdapterConfig afresh, with nothing cached between calls.
        /// </summary>
        internal static bool GetFirmwareVersion(string ipAddress, out string firmwareVersion) => ReadAdapterValue(ipAddress, a => a.FirmwareVersion, out firmwareVersion);

        internal static bool GetBSSID(string ipAddress, out string bssid) => ReadAdapterValue(ipAddress, a => a.AssociatedBssid, out bssid);

        internal static bool GetFrequencyBand(string ipAddress, out string frequencyBand) => ReadAdapterValue(ipAddress, a => a.Band, out frequencyBand);

        internal static bool GetSignalStrength(string ipAddress, out string signalStrength) => ReadAdapterValue(ipAddress, a => a.SignalStrength, out signalStrength);

        /// <summary>
        /// Each of these answers false at once without contacting the printer.
        /// </summary>
        internal static bool IsAutoFirmwareUpdateEnabled(string ipAddress, out string status) => NotInCdm(out status);

        internal static bool GetConnectionState(string ipAddress, out string status) => NotInCdm(out status);

        internal static bool GetPrinterConnectionType(string ipAddress, out string connectionType) => NotInCdm(out connectionType);

        internal static bool GetSSID(string ipAddress, out string ssid) => NotInCdm(out ssid);

        internal static bool GetChannel(string ipAddress, out string channel) => NotInCdm(out channel);

        internal static bool GetNetworkInterfaceName(string ipAddress, out string name) => NotInCdm(out name);

        internal static bool GetNetworkInterfaceType(string ipAddress, out string type) => NotInCdm(out type);

        internal static bool GetIPV4Status(string ipAddress, out string status) => NotInCdm(out status);

        internal static bool GetIPV6Status(string ipAddress, out string status) => NotInCdm(out status);

        internal static bool GetSerialNumber(string ipAddress, out string serialNumber) => NotInCdm(out serialNumber);

        internal static bool GetHostname(string ipAddress, out string hostname) => NotInCdm(out hostname);

        /// <summary>
        /// The bool counterpart of NotInCdm, which only fills a string.
        /// </summary>
        internal static bool IsConnectedToGuestNetwork(string ipAddress, out bool isConnectedToGuest)
        {
            isConnectedToGuest = false;
            return false;
        }

        private static bool NotInCdm(out string value)
        {
            value = null;
            return false;
        }

        private static bool ReadAdapterValue(string ipAddress, Func<AdapterConfig, string> select, out string value)
        {
            // CallerMemberName records ReadAdapterValue here, not the public getter that called
            // it.
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            value = null;
            // A null or empty address returns false without any request.
            if (string.IsNullOrEmpty(ipAddress)) return false;
            try
            {
                var discovery = JsonConvert.DeserializeObject<CDMServiceDiscovery>(HttpUtil.ReadData("https://" + ipAddress + ServicesDiscovery));
                // Links of all services are flattened, skipping services without links. The first
                // adapterConfig link wins if it has no hints, or a hint whose method is GET in any
                // letter case. A link with an empty hints list, or with only PUT hints, is passed
                // over.
                var link = discovery?.Services?.Where(s => s.Links != null).SelectMany(s => s.Links)
                    .FirstOrDefault(l => l.Rel == AdapterConfigRel && (l.hints == null || l.hints.Any(h => string.Equals(h.Method, "GET", StringComparison.OrdinalIgnoreCase))));
                if (link != null)
                {
                    // The link's Href is appended to the host just as the discovery path is, and
                    // select takes one field from the parsed AdapterConfig; without a matching
                    // link the value stays null.
                    value = select(JsonConvert.DeserializeObject<AdapterConfig>(HttpUtil.ReadData("https://" + ipAddress + link.Href)));
                }
            }
            catch (Exception e)
            {
                // Network and HTTP errors thrown by HttpUtil.ReadData, and malformed JSON, all end
                // here and yield false.
                LoggerUtil.LogException(e);
                value = null;
            }
            LoggerUtil.LogExit($"value={value}");
            // An empty string counts as not given, the same as null.
            return !string.IsNullOrEmpty(value);
        }
    }
}
