/*
 * Plain property-bag classes with no behavior of their own. AdapterConfig holds four strings
 * describing an adapter. CDMServiceDiscovery nests a list of CDMServices, each service holds a
 * list of CDMLinks, and each link carries a rel, an href and a list of CDMHints that name a
 * method.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace CDMBaseObjects
{
    class AdapterConfig
    {
        public string FirmwareVersion { get; set; }
        public string SignalStrength { get; set; }
        public string AssociatedBssid { get; set; }
        public string Band { get; set; }
    }

    class CDMServiceDiscovery
    {
        public string Version { get; set; }
        public List<CDMServices> Services { get; set; }
    }

    class CDMServices
    {
        public string Version { get; set; }
        public string ServiceGun { get; set; }
        public string Description { get; set; }
        public List<CDMLinks> Links { get; set; }
    }

    class CDMLinks
    {
        public string Rel { get; set; }
        public string Href { get; set; }
        public List<CDMHints> hints { get; set; }
    }

    class CDMHints
    {
        public string Method { get; set; }
    }
}
