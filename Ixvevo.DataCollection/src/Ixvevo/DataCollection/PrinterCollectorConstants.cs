/*
 * Holds the XML namespaces and the resource paths used to read a printer's LEDM data.
 */
using System.Xml.Linq;

namespace Ixvevo.DataCollection
{
    static class PrinterCollectorConstants
    {
        /// <summary>
        /// XML namespaces of the printer's LEDM resources.
        /// </summary>
        internal static class Schemas
        {
            /// <summary>
            /// Each string converts implicitly to an XNamespace, so adding a local name, as in
            /// Schemas.Lb + "Name", forms an element name in that namespace.
            /// </summary>
            internal static readonly XNamespace LedmIOMgmt = "http://schemas.ixvevo.example/ledm/iomgmt";
            internal static readonly XNamespace Lb = "http://schemas.ixvevo.example/ledm/dictionaries";
            internal static readonly XNamespace ProductConfigDyn = "http://schemas.ixvevo.example/ledm/productconfigdyn";
            internal static readonly XNamespace LedmWifi = "http://schemas.ixvevo.example/ledm/wifi";
            internal static readonly XNamespace FirmwareUpdateDyn = "http://schemas.ixvevo.example/ledm/firmwareupdatedyn";
            internal static readonly XNamespace LedmResMap = "http://schemas.ixvevo.example/ledm/resourcemap";
            internal static readonly XNamespace Lm = "http://schemas.ixvevo.example/ledm/management";
        }

        /// <summary>
        /// LEDM resource paths on the printer; ActiveProfile and ProtocolInfo are appended to an
        /// adapter's resource path.
        /// </summary>
        internal static class IPPMiddleLayer
        {
            /// <summary>
            /// HttpUtil.IsLedmUriSupported reads this tree and compares a path with its trimmed
            /// ResourceURI elements, so a path counts as supported only when it is listed exactly.
            /// </summary>
            internal const string DiscoveryTree = "/DevMgmt/DiscoveryTree.xml";
            internal const string ProductConfigDyn = "/DevMgmt/ProductConfigDyn.xml";
            internal const string FirmwareUpdateDyn = "/FirmwareUpdate/FirmwareUpdateDyn.xml";
            internal const string Adapters = "/IoMgmt/Adapters";
            internal const string ActiveProfile = "/Profiles/Active";
            internal const string ProtocolInfo = "/Protocols";
            internal const string DeviceIpConfig = "/IoMgmt/IoConfig.xml";
        }
    }
}
