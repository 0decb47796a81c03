/*
 * Lookup tables that turn raw LEDM interface and setting values into the words the collector
 * reports.
 */
using System.Collections.Generic;

namespace Ixvevo.DataCollection.Enums
{
    /// <summary>
    /// Maps the lower-cased LEDM values to the reported ones.
    /// </summary>
    static class PrinterConfigurations
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so a value must be lower-cased before
        /// lookup; wifi0 and wifi1 both report as wireless.
        /// </summary>
        internal static readonly Dictionary<string, string> ConnectionType = new Dictionary<string, string>
        {
            { "wifi0", "wireless" }, { "wifi1", "wireless" }, { "eth0", "wired" }, { "usb", "usb" }
        };

        internal static readonly Dictionary<string, string> FirmwareUpdate = new Dictionary<string, string>
        {
            { "enabled", "on" }, { "disabled", "off" }
        };

        /// <summary>
        /// Has no usb entry, so a USB connection finds no interface name here.
        /// </summary>
        internal static readonly Dictionary<string, string> NetworkInterfaceNameMap = new Dictionary<string, string>
        {
            { "wifi0", "EmbeddedWireless" }, { "wifi1", "WiFiDirect" }, { "eth0", "EIO" }
        };

        internal static readonly Dictionary<string, string> NetworkInterfaceTypeMap = new Dictionary<string, string>
        {
            { "wifiembedded", "wireless" }, { "wifiaccessory", "wireless" }, { "ethernet", "wired" }
        };
    }
}
