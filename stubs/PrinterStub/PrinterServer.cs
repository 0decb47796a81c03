/*
 * STAND-IN for a printer's embedded web server (the printer is a device and is not rebuilt here).
 * A small HTTPS server on 127.0.0.1 that answers GET requests with the files of a folder: the URL
 * path is the file path, and a path that names a folder is answered with the index.xml or
 * index.json inside it. The self-signed certificate is made with openssl at the first start.
 * Start: mono PrinterStub.exe <folder> [port]; port 0 or none picks a free one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PrinterStub
{
    public class PrinterServer
    {
        private readonly string root;
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;

        public PrinterServer(string folder, int port)
        {
            root = Path.GetFullPath(folder);
            certificate = LoadCertificate();
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The printer's address as the data collection takes it: 127.0.0.1:port.</summary>
        public string Address => "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    var requestLine = reader.ReadLine() ?? "";
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    var parts = requestLine.Split(' ');
                    var file = parts.Length > 1 && parts[0] == "GET" ? FindFile(Uri.UnescapeDataString(parts[1].Split('?')[0])) : null;
                    var body = file != null ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not Found");
                    var type = file == null ? "text/plain" : file.EndsWith(".json") ? "application/json" : "text/xml";
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(file != null ? "200 OK" : "404 Not Found")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(body, 0, body.Length);
                    ssl.Flush();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("PrinterStub: " + e.Message);
            }
        }

        private string FindFile(string urlPath)
        {
            var path = Path.GetFullPath(Path.Combine(root, urlPath.TrimStart('/')));
            if (!path.StartsWith(root)) return null;
            if (Directory.Exists(path))
            {
                foreach (var index in new[] { "index.xml", "index.json" })
                {
                    if (File.Exists(Path.Combine(path, index))) return Path.Combine(path, index);
                }
                return null;
            }
            return File.Exists(path) ? path : null;
        }

        private static readonly object certificateLock = new object();

        private static X509Certificate2 LoadCertificate()
        {
            var pfx = Path.Combine(Path.GetTempPath(), "ixvevo-printer-stub.pfx");
            lock (certificateLock)
            {
                if (!File.Exists(pfx))
                {
                    // Made under a name of its own and then moved, so servers starting together
                    // never read a half-written file.
                    var work = Path.Combine(Path.GetTempPath(), "ixvevo-printer-stub-" + Guid.NewGuid().ToString("N"));
                    OpenSsl($"req -x509 -newkey rsa:2048 -nodes -keyout \"{work}.pem\" -out \"{work}.crt\" -subj /CN=127.0.0.1 -days 3650");
                    OpenSsl($"pkcs12 -export -out \"{work}.pfx\" -inkey \"{work}.pem\" -in \"{work}.crt\" -passout pass:stub -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                    try { File.Move(work + ".pfx", pfx); }
                    catch (IOException) { }
                    foreach (var leftover in new[] { ".pem", ".crt", ".pfx" }) File.Delete(work + leftover);
                }
            }
            return new X509Certificate2(pfx, "stub");
        }

        private static void OpenSsl(string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
