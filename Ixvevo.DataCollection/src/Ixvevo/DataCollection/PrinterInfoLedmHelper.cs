/*
 * Reads printer facts by fetching XML resources over HTTPS from the printer's embedded web service
 * and picking single elements out of them with LINQ to XML. Most public methods start from
 * GetConnectedAdapters, which keeps only adapters whose HardwareConfig reports IsConnected as
 * "true". The Wi-Fi readers then take the first non-USB resource URI and pass it to
 * GetActiveProfiles for a second request. Every public method follows the same contract: it sets
 * its out value to a default first, returns false at once for a null or empty address, and turns
 * any exception into a logged false. The class holds no fields, so calls need no order and each
 * call repeats its own HTTP requests.
 */
using Ixvevo.DataCollection.Enums;
using Ixvevo.DataCollection.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Ixvevo.DataCollection
{
    /// <summary>
    /// Nothing is cached between calls. Reading SSID, BSSID and channel for one printer therefore
    /// fetches the adapter list and the active profile three times.
    /// </summary>
    static class PrinterInfoLedmHelper
    {
        /// <summary>
        /// Retrives 'connection type' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="connectionType">Returns connection type of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetPrinterConnectionType(string ipAddress, out string connectionType)
        {
            LoggerUtil.LogEntry();
            // The default "unknown" is what callers see after the early return below or after any
            // failure.
            connectionType = "unknown";
            var status = false;
            // A null or empty address returns false before any request is made.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // Takes the Name of the first HardwareConfig among connected adapters, USB
                    // included. If no adapter is connected the sequence is empty, so
                    // FirstOrDefault yields null and reading Value throws, which the catch turns
                    // into false.
                    var connTypeString = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "HardwareConfig").Descendants(PrinterCollectorConstants.Schemas.Lb + "Name").FirstOrDefault().Value;
                    // The key is lowercased, so the map needs lowercase keys. On a miss
                    // TryGetValue sets connectionType to null, which the next line replaces with
                    // "unknown" while status still becomes true.
                    PrinterConfigurations.ConnectionType.TryGetValue(connTypeString.ToLower(), out connectionType);
                    connectionType = connectionType ?? "unknown";
                    status = true;
                }
            }
            catch (System.Exception e)
            {
                // Every failure, whether from the network, the XML parse or a missing element,
                // ends here as a logged false.
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"connectionType={connectionType}, status={status}");
            return status;
        }

        /// <summary>
        /// Retrieves 'firmware version' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="fwVersion">Firware version of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetFirmwareVersion(string ipAddress, out string fwVersion)
        {
            LoggerUtil.LogEntry();
            // An empty string, not "unknown", is the default here, and the status check below
            // depends on it.
            fwVersion = string.Empty;
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                // If ProductConfigDyn is not supported, the method returns false with an empty
                // version and never reads the document.
                if (HttpUtil.IsLedmUriSupported(ipAddress, PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn))
                {
                    var productConfigDynData = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn));
                    // Walks ProductInformation, then Version, then Revision. If any level is
                    // missing, Value on null throws and the catch returns false.
                    fwVersion = productConfigDynData.Descendants(PrinterCollectorConstants.Schemas.ProductConfigDyn + "ProductInformation").Descendants(PrinterCollectorConstants.Schemas.Lb + "Version").Descendants(PrinterCollectorConstants.Schemas.Lb + "Revision").FirstOrDefault().Value;

                    // A Revision element that is present but empty still returns false.
                    if (!string.IsNullOrEmpty(fwVersion))
                    {
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"fwVersion={fwVersion}, status={status}");
            return status;
        }

        /// <summary>
        /// Retrieves 'SSID' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="ssid">Returns SSID of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetSSID(string ipAddress, out string ssid)
        {
            LoggerUtil.LogEntry();
            var hexString = string.Empty;
            ssid = string.Empty;
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // Picks the first ResourceURI among connected adapters whose text is not "usb"
                    // in any letter case. It is a relative path that GetActiveProfiles appends to
                    // the host. When more than one non-USB adapter is connected, the first in
                    // document order is used.
                    var adapterResUri = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.Lb + "ResourceURI").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    var activeProfiles = GetActiveProfiles(ipAddress, adapterResUri);
                    // GetActiveProfiles returns null on its own failures, so this check, not the
                    // catch, handles a failed profile read.
                    if (activeProfiles != null)
                    {
                        // The SSID element holds hex text rather than the name itself; it is
                        // decoded into ASCII on the next line.
                        hexString = activeProfiles.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "AdapterProfile").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "WifiProfile").Descendants(PrinterCollectorConstants.Schemas.LedmWifi + "SSID").FirstOrDefault().Value;
                        // If decoding fails, ConvertHexToAscii returns an empty string but status
                        // is still set to true, so a true result can carry an empty ssid.
                        // IsConnectedToGuestNetwork checks for that.
                        ssid = ConvertHexToAscii(hexString);
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status={status}");
            return status;
        }

        /// <summary>
        /// Retrives 'BSSID' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="associatedBssid">Returns BSSID of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetBSSID(string ipAddress, out string associatedBssid)
        {
            LoggerUtil.LogEntry();
            associatedBssid = string.Empty;
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // Uses the same adapter selection as GetSSID, so both read the same active
                    // profile.
                    var adapterResUri = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.Lb + "ResourceURI").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    var activeProfiles = GetActiveProfiles(ipAddress, adapterResUri);
                    if (activeProfiles != null)
                    {
                        associatedBssid = activeProfiles.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "AdapterProfile").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "WifiProfile").Descendants(PrinterCollectorConstants.Schemas.LedmWifi + "BSSID").FirstOrDefault().Value;
                        // An empty BSSID leaves status false even though the read itself
                        // succeeded.
                        if (!string.IsNullOrEmpty(associatedBssid))
                        {
                            // Values that already contain a colon are kept as they are. Otherwise
                            // the pattern matches every two characters not at the end and appends
                            // a colon to each, e.g. "a1b2c3d4e5f6" becomes "a1:b2:c3:d4:e5:f6".
                            if (!associatedBssid.Contains(":"))
                                associatedBssid = Regex.Replace(associatedBssid, ".{2}(?!$)", "$0:");
                            status = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status={status}");
            return status;
        }

        /// <summary>
        /// Returns 'channel' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="channel">Returns channel of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetChannel(string ipAddress, out string channel)
        {
            LoggerUtil.LogEntry();
            channel = string.Empty;
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    var adapterResUri = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.Lb + "ResourceURI").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    var activeProfiles = GetActiveProfiles(ipAddress, adapterResUri);
                    if (activeProfiles != null)
                    {
                        // The channel text is returned as read, with no parsing or range check;
                        // any value, empty included, gives true.
                        channel = activeProfiles.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "AdapterProfile").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "WifiProfile").Descendants(PrinterCollectorConstants.Schemas.LedmWifi + "Channel").FirstOrDefault().Value;
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"channel={channel}, status={status}");
            return status;
        }

        /// <summary>
        /// Returns 'signal strength' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="signalStrength">Return signal stength of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetSignalStrength(string ipAddress, out string signalStrength)
        {
            LoggerUtil.LogEntry();
            signalStrength = string.Empty;
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // Unlike the profile readers, this takes dBm straight from the adapter list's
                    // WifiNetwork SignalInfo, with no second request. The first value found among
                    // connected adapters is returned as unparsed text.
                    signalStrength = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "HardwareConfig").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "WifiNetwork").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "SignalInfo").Descendants(PrinterCollectorConstants.Schemas.LedmWifi + "dBm").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    status = true;
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"signalStrength={signalStrength}, status={status}");
            return status;
        }

        /// <summary>
        /// Retrieves 'FrequencyBand' of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="frequencyBand">Returns frequency band of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetFrequencyBand(string ipAddress, out string frequencyBand)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            // "unknown" stays, with status false, when the band text matches none of the cases
            // below.
            frequencyBand = "unknown";
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    var adapterResUri = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.Lb + "ResourceURI").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    var activeProfiles = GetActiveProfiles(ipAddress, adapterResUri);
                    if (activeProfiles != null)
                    {
                        // FrequencyBand is looked up in the LedmIOMgmt namespace, while SSID,
                        // BSSID and Channel above are in LedmWifi.
                        var frequencyBandString = activeProfiles.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "AdapterProfile").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "WifiProfile").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "FrequencyBand").FirstOrDefault().Value;
                        // These are case-sensitive substring tests. Text containing "2.4GHz" or
                        // "5GHz" is returned whole; otherwise text containing "auto" maps to
                        // "both". Example: "auto" gives "both", but "Auto" matches neither and
                        // returns false with "unknown".
                        if (frequencyBandString.Contains("2.4GHz") || frequencyBandString.Contains("5GHz"))
                        {
                            frequencyBand = frequencyBandString;
                            status = true;
                        }
                        else if (frequencyBandString.Contains("auto"))
                        {
                            frequencyBand = "both";
                            status = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"frequencyBand={frequencyBand}, status={status}");
            return status;
        }

        /// <summary>
        /// Retrieves 'automatic firmware update' setting of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="autoFWUpdate">Returns automatic firmware update setting of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool IsAutoFirmwareUpdateEnabled(string ipAddress, out string autoFWUpdate)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            autoFWUpdate = "unknown";
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                // The ProductConfigDyn probe used elsewhere gates this whole method before
                // FirmwareUpdateDyn is read.
                if (HttpUtil.IsLedmUriSupported(ipAddress, PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn))
                {
                    var firmwareUpdateDyn = HttpUtil.ReadData("https://" + ipAddress + PrinterCollectorConstants.IPPMiddleLayer.FirmwareUpdateDyn);
                    // The FirmwareUpdateDyn response is searched as raw text, not parsed, to
                    // choose the configuration resource. Any occurrence of "WebFWUpdate" wins;
                    // "FWUpdateJob" is tried only when that is absent. If neither appears, status
                    // stays false with "unknown".
                    if (!string.IsNullOrEmpty(firmwareUpdateDyn) && firmwareUpdateDyn.Contains("WebFWUpdate"))
                    {
                        var fwUpdateSettingsCollection = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + "/FirmwareUpdate/WebFWUpdate/Config"));
                        // First, unlike the FirstOrDefault calls elsewhere, throws
                        // InvalidOperationException when no AutomaticUpdate element exists; the
                        // catch reports that as false.
                        var autoFWUpdateSetting = fwUpdateSettingsCollection.Descendants(PrinterCollectorConstants.Schemas.FirmwareUpdateDyn + "AutomaticUpdate").First().Value;

                        if (!string.IsNullOrEmpty(autoFWUpdateSetting))
                        {
                            // The setting is lowercased and mapped through
                            // PrinterConfigurations.FirmwareUpdate. An unmapped value still gives
                            // true with "unknown".
                            PrinterConfigurations.FirmwareUpdate.TryGetValue(autoFWUpdateSetting.ToLower(), out autoFWUpdate);
                            autoFWUpdate = autoFWUpdate ?? "unknown";
                            status = true;
                        }
                    }
                    else if (!string.IsNullOrEmpty(firmwareUpdateDyn) && firmwareUpdateDyn.Contains("FWUpdateJob"))
                    {
                        // Same read as the branch above, but from the FWUpdateJob configuration
                        // resource.
                        var autoFWUpdateData = HttpUtil.ReadData("https://" + ipAddress + "/FirmwareUpdate/FWUpdateJob/Config");
                        var autoFWUpdateXMlDetails = XElement.Parse(autoFWUpdateData);
                        var automaticFWUpdateSetting = autoFWUpdateXMlDetails.Descendants(PrinterCollectorConstants.Schemas.FirmwareUpdateDyn + "AutomaticUpdate").First().Value;

                        if (!string.IsNullOrEmpty(automaticFWUpdateSetting))
                        {
                            PrinterConfigurations.FirmwareUpdate.TryGetValue(automaticFWUpdateSetting.ToLower(), out autoFWUpdate);
                            autoFWUpdate = autoFWUpdate ?? "unknown";
                            status = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"autoFWUpdate={autoFWUpdate}, status={status}");
            return status;
        }

        /// <summary>
        /// Retrieves 'printer connection' state of printer
        /// </summary>
        /// <param name="ipAddress">IP address of printer</param>
        /// <param name="isConnected">Returns connection state of printer</param>
        /// <returns>Returns resultant status</returns>
        internal static bool GetConnectionState(string ipAddress, out string isConnected)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            isConnected = "unknown";
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // Every adapter reaching this point has already passed the IsConnected ==
                    // "true" filter in GetConnectedAdapters. If none is connected the sequence is
                    // empty, so FirstOrDefault yields null, reading Value throws, and the catch
                    // returns false with "unknown".
                    isConnected = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "HardwareConfig").Descendants(PrinterCollectorConstants.Schemas.Lb + "IsConnected").FirstOrDefault().Value;
                    isConnected = "connected";
                    status = true;
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"isConnected={isConnected}, status={status}");
            return status;
        }

        /// <summary>
        ///  GetNetworkInterfaceName Adapter Name - wired network (EIO) or wireless network (WI-FI/ EmbeddedWireless)
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <param name="networkInterfaceName">Output Property - NetworkInterfaceName</param>
        /// <returns>Return True on Success, false otherwise</returns>
        internal static bool GetNetworkInterfaceName(string ipAddress, out string networkInterfaceName)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            var status = false;
            networkInterfaceName = "unknown";
            if (string.IsNullOrEmpty(ipAddress))
            {
                return status;
            }

            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // Takes the first HardwareConfig Name among connected adapters that is not
                    // "usb" in any letter case. It is lowercased and mapped through
                    // NetworkInterfaceNameMap; an unmapped name gives true with "unknown".
                    var adapterName = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "HardwareConfig").Descendants(PrinterCollectorConstants.Schemas.Lb + "Name").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    PrinterConfigurations.NetworkInterfaceNameMap.TryGetValue(adapterName.ToLower(), out networkInterfaceName);
                    networkInterfaceName = networkInterfaceName ?? "unknown";
                    status = true;
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status = {status}");
            return status;
        }

        /// <summary>
        ///  GetNetworkInterfaceType Network Port - wired network (EIO) or wireless network (WI-FI/ EmbeddedWireless)
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <param name="networkInterfaceType">Output Property - NetworkInterfaceType</param>
        /// <returns>Return True on Success, false otherwise</returns>
        internal static bool GetNetworkInterfaceType(string ipAddress, out string networkInterfaceType)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            var status = false;
            networkInterfaceType = "unknown";
            if (string.IsNullOrEmpty(ipAddress))
            {
                return status;
            }

            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // The type comes from the IoMgmtResourceType inside each connected adapter's
                    // ResourceNode ResourceType, skipping "usb". The lowercased value is mapped
                    // through NetworkInterfaceTypeMap, and a miss yields "unknown" with status
                    // true.
                    var adapterType = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.LedmResMap + "ResourceNode").Descendants(PrinterCollectorConstants.Schemas.LedmResMap + "ResourceType").Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "IoMgmtResourceType").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    PrinterConfigurations.NetworkInterfaceTypeMap.TryGetValue(adapterType.ToLower(), out networkInterfaceType);
                    networkInterfaceType = networkInterfaceType ?? "unknown";
                    status = true;
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status = {status}");
            return status;
        }

        /// <summary>
        /// GetInternetProtocolStatus - IPv4/IPv6 Network - Enabled/Disabled
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <param name="ipVersion">IPV4 or IPV6</param>
        /// <param name="protocolStatus">Output Property - ipProtocolStatus</param>
        /// <returns>Returns resultant status</returns>
        internal static bool CheckInternetProtocolStatus(string ipAddress, string ipVersion, out string protocolStatus)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress + ", ipVersion=" + ipVersion);
            var status = false;
            protocolStatus = "unknown";
            if (string.IsNullOrEmpty(ipAddress))
            {
                return status;
            }
            try
            {
                var connectedAdapters = GetConnectedAdapters(ipAddress);
                if (connectedAdapters != null)
                {
                    // The first non-USB ResourceURI under a ResourceNode ResourceLink names the
                    // adapter resource.
                    var resourceLink = connectedAdapters.Descendants(PrinterCollectorConstants.Schemas.LedmResMap + "ResourceNode").Descendants(PrinterCollectorConstants.Schemas.LedmResMap + "ResourceLink").Descendants(PrinterCollectorConstants.Schemas.Lb + "ResourceURI").Where(x => x.Value.ToLower() != "usb").FirstOrDefault().Value;
                    // The URL is the host, the resource path and the ProtocolInfo suffix joined
                    // with no separators, so the path and the suffix must carry their own slashes.
                    XElement protocolInfo = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + resourceLink + PrinterCollectorConstants.IPPMiddleLayer.ProtocolInfo));
                    if (protocolInfo != null)
                    {
                        // ipVersion is used as the element's local name in the Lb namespace, so it
                        // must match exactly, letter case included. The element text is returned
                        // unparsed; a name with no matching element throws on Value and gives
                        // false.
                        protocolStatus = protocolInfo.Descendants(PrinterCollectorConstants.Schemas.LedmIOMgmt + "Protocol").Descendants(PrinterCollectorConstants.Schemas.Lb + ipVersion).FirstOrDefault().Value;
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status = {status}");
            return status;
        }

        /// <summary>
        ///  GetSerialNumber Printer Serial Number
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <param name="serialNumber">Output Property - Serial Number </param>
        /// <returns></returns>
        internal static bool GetSerialNumber(string ipAddress, out string serialNumber)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            var status = false;
            serialNumber = string.Empty;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return status;
            }
            try
            {
                if (HttpUtil.IsLedmUriSupported(ipAddress, PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn))
                {
                    XElement getProductConfigDyn = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn));
                    if (getProductConfigDyn != null)
                    {
                        // Elements looks only at ProductInformation directly under the root, then
                        // searches below it for SerialNumber. A missing element throws on Value
                        // and yields false.
                        serialNumber = getProductConfigDyn.Elements(PrinterCollectorConstants.Schemas.ProductConfigDyn + "ProductInformation").Descendants(PrinterCollectorConstants.Schemas.Lb + "SerialNumber").FirstOrDefault().Value;
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status = {status}");
            return status;
        }

        /// <summary>
        ///  GetHostName Device Host Name
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <param name="hostName">Output Property - Host Name </param>
        /// <returns></returns>
        internal static bool GetHostName(string ipAddress, out string hostName)
        {
            LoggerUtil.LogEntry("ipAddress=" + ipAddress);
            var status = false;
            hostName = string.Empty;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return status;
            }
            try
            {
                if (HttpUtil.IsLedmUriSupported(ipAddress, PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn))
                {
                    // Support is probed on ProductConfigDyn, but the host name itself is read from
                    // the DeviceIpConfig resource.
                    XElement ioConfig = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + PrinterCollectorConstants.IPPMiddleLayer.DeviceIpConfig));
                    if (ioConfig != null)
                    {
                        // Only IoDeviceConfig elements directly under the root are searched, and
                        // Hostname is looked up in the Lm namespace. A missing element throws on
                        // Value and yields false.
                        hostName = ioConfig.Elements(PrinterCollectorConstants.Schemas.LedmIOMgmt + "IoDeviceConfig").Descendants(PrinterCollectorConstants.Schemas.Lm + "Hostname").FirstOrDefault().Value;
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status = {status}");
            return status;
        }

        /// <summary>
        /// Retrives connected adapter data
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <returns>Adapter data if succeeded, null otherwise</returns>
        private static IEnumerable<XElement> GetConnectedAdapters(string ipAddress)
        {
            // Stays null when the resource is unsupported or the fetch or parse fails; otherwise
            // it becomes a filtered query that may be empty but is never null.
            IEnumerable<XElement> adapterCollection = null;
            try
            {
                if (HttpUtil.IsLedmUriSupported(ipAddress, PrinterCollectorConstants.IPPMiddleLayer.ProductConfigDyn))
                {
                    // A network or parse error lands in the catch below and leaves the result
                    // null.
                    var adapters = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + PrinterCollectorConstants.IPPMiddleLayer.Adapters));
                    if (adapters != null)
                    {
                        // The Where query is deferred and runs only when a caller enumerates it,
                        // so an adapter whose HardwareConfig lacks IsConnected throws inside the
                        // caller's try, not here. The test is exact and case-sensitive, so "True"
                        // does not count. An adapter passes when any one of its HardwareConfig
                        // children reports "true".
                        adapterCollection = adapters.Elements(PrinterCollectorConstants.Schemas.LedmIOMgmt + "Adapter").Where(hwConfig => hwConfig.Elements(PrinterCollectorConstants.Schemas.LedmIOMgmt + "HardwareConfig").Any(isConnected => isConnected.Element(PrinterCollectorConstants.Schemas.Lb + "IsConnected").Value == "true"));
                    }
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            return adapterCollection;
        }

        /// <summary>
        /// Retrives active profile data
        /// </summary>
        /// <param name="ipAddress">IP address of the printer</param>
        /// <param name="resourceUri">IP resource URL</param>
        /// <returns>Active profiles data if succeeded, null otherwise</returns>
        private static XElement GetActiveProfiles(string ipAddress, string resourceUri)
        {
            XElement activeProfDoc = null;
            try
            {
                // Both strings must be non-empty, or no request is made and null is returned. The
                // URL is the host, the adapter resource path and the ActiveProfile suffix joined
                // directly.
                if (!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(resourceUri))
                    activeProfDoc = XElement.Parse(HttpUtil.ReadData("https://" + ipAddress + resourceUri + PrinterCollectorConstants.IPPMiddleLayer.ActiveProfile));
            }
            catch (Exception e)
            {
                // Failures are only logged; callers see null and skip their profile reads.
                LoggerUtil.LogException(e);
            }
            return activeProfDoc;
        }

        /// <summary>
        /// API to check if printer is connected to Guest network
        /// </summary>
        /// <param name="ipAddress">Printer ip address</param>
        /// <param name="IsConnectedToGuestNetwork">Resultant value</param>
        /// <returns>Returns true if printer is found on a guest network, false otherwise</returns>
        internal static bool IsConnectedToGuestNetwork(string ipAddress, out bool IsConnectedToGuestNetwork)
        {
            LoggerUtil.LogEntry();
            var ssid = string.Empty;
            // Both the return value and this out value are true only when the decoded SSID
            // contains "guest" in any letter case. A failed read, an empty SSID and a non-guest
            // SSID all return false, so the return value alone cannot tell a non-guest network
            // from an error.
            IsConnectedToGuestNetwork = false;
            var status = false;
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }
            try
            {
                // Reuses GetSSID, so this makes the same adapter and active-profile requests;
                // GetSSID's true result with an empty name is rejected here.
                if (GetSSID(ipAddress, out ssid) && !string.IsNullOrEmpty(ssid))
                {
                    ssid = ssid.ToLower();
                    // Example: "Home-Guest" lowercases to "home-guest" and matches, while "Home"
                    // does not.
                    if (ssid.Contains("guest"))
                    {
                        IsConnectedToGuestNetwork = true;
                        status = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                IsConnectedToGuestNetwork = false;
                LoggerUtil.LogException(e);
                status = false;
            }
            LoggerUtil.LogExit($"status = {status}");
            return status;
        }
        private static string ConvertHexToAscii(string hexString)
        {
            // Decodes two hex characters per byte and reads the bytes as ASCII: "4869" becomes the
            // bytes 0x48 and 0x69 and then "Hi". Null or empty input returns an empty string.
            var ascii = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(hexString))
                {
                    // Only even indexes start a pair. An odd-length string makes the last
                    // Substring run past the end, and a non-hex pair makes Convert.ToByte throw;
                    // either way the catch leaves the result empty.
                    byte[] bytes = Enumerable.Range(0, hexString.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexString.Substring(x, 2), 16)).ToArray();
                    // Encoding.ASCII turns each byte above 0x7F into "?", so a network name with
                    // non-ASCII characters comes back altered.
                    ascii = Encoding.ASCII.GetString(bytes);
                }
            }
            catch (Exception ex)
            {
                LoggerUtil.LogException(ex);
            }
            return ascii;
        }

    }
}
