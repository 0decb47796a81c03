using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Ixvevo.DataCollection.Utils
{
    /// <summary>
    /// HTTPS reads from a printer's embedded web server. Printers carry self-signed certificates,
    /// so any server certificate is accepted for these requests.
    /// </summary>
    public static class HttpUtil
    {
        private const int TimeoutMilliseconds = 5000;

        /// <summary>
        /// Whether the printer's LEDM discovery tree lists the resource path.
        /// </summary>
        public static bool IsLedmUriSupported(string ipAddress, string ledmPath)
        {
            try
            {
                var tree = XElement.Parse(ReadData("https://" + ipAddress + PrinterCollectorConstants.IPPMiddleLayer.DiscoveryTree));
                return tree.Descendants().Any(e => e.Name.LocalName == "ResourceURI" && e.Value.Trim() == ledmPath);
            }
            catch (System.Exception e)
            {
                LoggerUtil.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// GETs the URL and returns the body; network and HTTP errors are thrown to the caller.
        /// </summary>
        public static string ReadData(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
