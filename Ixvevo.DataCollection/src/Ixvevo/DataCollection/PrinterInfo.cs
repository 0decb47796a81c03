/*
 * Wraps one printer address and gives one getter per attribute, all built the same way: ask
 * PrinterInfoCDMHelper first, and only when it returns false call the matching
 * PrinterInfoLedmHelper method into the same out variable. Exceptions are caught and logged but
 * not rethrown, so callers always get a value back. That value is a default such as "unknown", 0
 * or false when nothing could be read. The only state is the address, so the getters can be called
 * in any order and repeatedly.
 */
using System;
using System.Net.Http;
using Ixvevo.DataCollection;
using Ixvevo.DataCollection.Utils;

namespace Ixvevo.DataCollection
{
    public class PrinterInfo
    {
        /// <summary>
        /// The address passed to every helper call; it is set once in the constructor and not
        /// changed anywhere in this class.
        /// </summary>
        private string ipAddress;

        /// <summary>
        /// The address is stored unchecked, so a null or malformed value only surfaces later,
        /// inside the helper calls.
        /// </summary>
        public PrinterInfo(string _ipAddress)
        {
            ipAddress = _ipAddress;
        }

        public string GetFirmwareVersion() {
            LoggerUtil.LogEntry();

            string firmwareVersion = string.Empty;
            try
            {
                // A false return from the CDM helper triggers the Ledm fallback, whose own bool
                // result is ignored, so whatever it writes is returned.
                if (!PrinterInfoCDMHelper.GetFirmwareVersion(ipAddress, out firmwareVersion))
                {
                    PrinterInfoLedmHelper.GetFirmwareVersion(ipAddress, out firmwareVersion);
                }
            }
            catch (Exception e)
            {
                // Reset because an out argument is written by reference: the helper may have
                // stored a partial value before throwing, and this keeps that value from being
                // returned.
                firmwareVersion = "";
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return firmwareVersion;
        }

        public string IsAutoFWUpdateEnabled()
        {
            LoggerUtil.LogEntry();
            // Because an out argument must be assigned on a normal return, "unknown" survives only
            // if the CDM helper throws before writing to status.
            String status = "unknown";
            try
            {
                if(!PrinterInfoCDMHelper.IsAutoFirmwareUpdateEnabled(ipAddress, out status))
                {
                  // Even if this fallback also fails, its written value replaces whatever the CDM
                  // helper left in status.
                  PrinterInfoLedmHelper.IsAutoFirmwareUpdateEnabled(ipAddress, out status);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return status;
        }

        public string GetConnectionState()
        {
            LoggerUtil.LogEntry();
            String status = "unknown";
            try
            {
                if (!PrinterInfoCDMHelper.GetConnectionState(ipAddress, out status))
                {
                    PrinterInfoLedmHelper.GetConnectionState(ipAddress, out status);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return status;
        }
        /// <summary>
        /// Follows the same pattern: "unknown" is returned only when the first helper throws before
        /// assigning, otherwise the last helper's value is returned.
        /// </summary>
        public string GetPrinterConnectionType()
        {
            LoggerUtil.LogEntry();
            String printerConnectionType = "unknown";
            try
            {
                if (!PrinterInfoCDMHelper.GetPrinterConnectionType(ipAddress, out printerConnectionType))
                {
                  PrinterInfoLedmHelper.GetPrinterConnectionType(ipAddress, out printerConnectionType);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return printerConnectionType;
        }

        /// <summary>
        /// On failure this returns an empty string rather than "unknown", so callers cannot tell a
        /// failed read from an empty network name.
        /// </summary>
        public string GetSSID()
        {
            LoggerUtil.LogEntry();
            string ssid = "";
            try
            {
                if (!PrinterInfoCDMHelper.GetSSID(ipAddress, out ssid))
                {
                    PrinterInfoLedmHelper.GetSSID(ipAddress, out ssid);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return ssid;
        }
        public string GetBSSID()
        {
            LoggerUtil.LogEntry();
            string bssid= "";
            try
            {
                if (!PrinterInfoCDMHelper.GetBSSID(ipAddress, out bssid))
                {
                    PrinterInfoLedmHelper.GetBSSID(ipAddress, out bssid);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return bssid;
        }
        /// <summary>
        /// Unlike the string getters, this one keeps the fallback's bool and converts the text to
        /// an int, and 0 means both failure and no channel. For example "6" gives 6, "" gives 0,
        /// and "abc" makes Convert.ToInt32 throw a FormatException, which is logged before 0 is
        /// returned.
        /// </summary>
        public int GetChannel()
        {
            LoggerUtil.LogEntry();
            string channel = "";
            int enumValChannel = 0;
            bool getChannelFlag = false;
            try
            {
                getChannelFlag = PrinterInfoCDMHelper.GetChannel(ipAddress, out channel);
                if (!getChannelFlag)
                {
                    getChannelFlag = PrinterInfoLedmHelper.GetChannel(ipAddress, out channel);
                }
                // Both checks are needed: the flag rejects a failed read, and the emptiness test
                // stops Convert.ToInt32 from throwing on "".
                if ((getChannelFlag) && (!string.IsNullOrEmpty(channel)))
                {
                    enumValChannel = Convert.ToInt32(channel);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return enumValChannel;
        }
        public string GetFrequencyBand()
        {
            LoggerUtil.LogEntry();
            String frequencyBand = "unknown";
            try
            {
                if (!PrinterInfoCDMHelper.GetFrequencyBand(ipAddress, out frequencyBand))
                {
                    PrinterInfoLedmHelper.GetFrequencyBand(ipAddress, out frequencyBand);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return frequencyBand;
        }

        /// <summary>
        /// Works the same way as GetChannel. A signed text such as "-55" parses to -55, while text
        /// outside the Int32 range throws an OverflowException, which is caught, so 0 is returned.
        /// </summary>
        public int GetSignalStrength()
        {
            LoggerUtil.LogEntry();
            string signalStrength = string.Empty;
            int enumValSignalStrength = 0;
            bool getSignalStrengthFlag = false;
            try
            {
                getSignalStrengthFlag = PrinterInfoCDMHelper.GetSignalStrength(ipAddress, out signalStrength);
                if (!getSignalStrengthFlag)
                {
                    getSignalStrengthFlag = PrinterInfoLedmHelper.GetSignalStrength(ipAddress, out signalStrength);
                }
                if ((getSignalStrengthFlag) && (!string.IsNullOrEmpty(signalStrength)))
                {
                    enumValSignalStrength = Convert.ToInt32(signalStrength);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return enumValSignalStrength;
        }

        /// <summary>
        /// Null is the fallback value here, not "unknown", so callers must check for null.
        /// </summary>
        public string GetNetworkInterfaceName()
        {
            LoggerUtil.LogEntry();
            string interfaceType = null;
            try
            {
                if (!PrinterInfoCDMHelper.GetNetworkInterfaceName(ipAddress, out interfaceType))
                {
                    PrinterInfoLedmHelper.GetNetworkInterfaceName(ipAddress, out interfaceType);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return interfaceType;
        }

        public string GetNetworkInterfaceType()
        {
            LoggerUtil.LogEntry();
            string networkType = null;
            try
            {
                if (!PrinterInfoCDMHelper.GetNetworkInterfaceType(ipAddress, out networkType))
                {
                    PrinterInfoLedmHelper.GetNetworkInterfaceType(ipAddress, out networkType);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            LoggerUtil.LogExit();
            return networkType;
        }

        /// <summary>
        /// The Ledm side has no dedicated IPv4 method; it uses the shared protocol check, with the
        /// literal "IPv4" selecting which protocol to report.
        /// </summary>
        public string CheckforIPV4EnabledStatus()
        {
            LoggerUtil.LogEntry();
            string ipv4 = null;
            try
            {
                if (!PrinterInfoCDMHelper.GetIPV4Status(ipAddress, out ipv4))
                {
                    PrinterInfoLedmHelper.CheckInternetProtocolStatus(ipAddress, "IPv4", out ipv4);
                }

            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            // Return the status of whether IPV4 is enabled or not
            return ipv4;
        }

        /// <summary>
        /// Mirrors the IPv4 check, with "IPv6" passed as the protocol name to the shared Ledm
        /// check.
        /// </summary>
        public string CheckforIPV6EnabledStatus()
        {
            LoggerUtil.LogEntry();
            string ipv6 = null;
            try
            {
                if (!PrinterInfoCDMHelper.GetIPV6Status(ipAddress, out ipv6))
                {
                    PrinterInfoLedmHelper.CheckInternetProtocolStatus(ipAddress, "IPv6", out ipv6);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            // Return the status of whether IPV6 is enabled or not
            return ipv6;
        }

        /// <summary>
        /// Returns null only when the CDM helper throws before assigning; otherwise it returns
        /// whichever helper's value was written last.
        /// </summary>
        public string GetSerialNumber()
        {
            LoggerUtil.LogEntry();
            string serialnumber = null;
            try
            {
                if (!PrinterInfoCDMHelper.GetSerialNumber(ipAddress, out serialnumber))
                {
                    PrinterInfoLedmHelper.GetSerialNumber(ipAddress, out serialnumber);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            return serialnumber;
        }

        public string GetHostName()
        {
            LoggerUtil.LogEntry();
            string hostname = null;
            try
            {
                if (!PrinterInfoCDMHelper.GetHostname(ipAddress, out hostname))
                {
                    PrinterInfoLedmHelper.GetHostName(ipAddress, out hostname);
                }
            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            return hostname;
        }

        /// <summary>
        /// A false result means either that the printer is not on a guest network or that the query
        /// failed; the bool cannot tell these apart.
        /// </summary>
        public bool GetIsConnectedToGuestNetwork()
        {
            LoggerUtil.LogEntry();
            bool isConnectedToGuest = false;
            try
            {
                if (!PrinterInfoCDMHelper.IsConnectedToGuestNetwork(ipAddress, out isConnectedToGuest))
                {
                    PrinterInfoLedmHelper.IsConnectedToGuestNetwork(ipAddress, out isConnectedToGuest);
                }

            }
            catch (Exception e)
            {
                LoggerUtil.LogException(e);
            }
            return isConnectedToGuest;
        }

        /// <summary>
        /// Returns a constant empty string without contacting the printer.
        /// </summary>
        public string GetNoise()
        {
            return "";
        }

        /// <summary>
        /// Also a constant empty string; no helper is called.
        /// </summary>
        public string GetRouterModelname()
        {
            return "";
        }
    }
}
