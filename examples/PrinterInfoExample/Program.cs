/*
 * Prints, one labelled line each, the facts a PrinterInfo reports for a single printer address.
 * The address is the first command-line argument, or a local default when there is none. Every
 * getter is then called once, in the order shown, on that one instance, and its value is joined to
 * its label.
 */
using System;
using Ixvevo.DataCollection;

namespace PrinterInfoExample
{
    /// <summary>
    /// Reads every fact of the printer at the given address (such as 127.0.0.1:port of the
    /// printer stand-in) and prints it.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Arguments after the first are ignored, and an empty first argument is still passed
            // on as the address.
            var printer = new PrinterInfo(args.Length > 0 ? args[0] : "127.0.0.1:8443");
            // A getter that returns null prints only its label, because string concatenation
            // treats null as empty. The labels are padded so the equals signs line up.
            Console.WriteLine("FirmwareVersion        = " + printer.GetFirmwareVersion());
            Console.WriteLine("AutoFWUpdate           = " + printer.IsAutoFWUpdateEnabled());
            Console.WriteLine("ConnectionState        = " + printer.GetConnectionState());
            Console.WriteLine("ConnectionType         = " + printer.GetPrinterConnectionType());
            Console.WriteLine("SSID                   = " + printer.GetSSID());
            Console.WriteLine("BSSID                  = " + printer.GetBSSID());
            Console.WriteLine("Channel                = " + printer.GetChannel());
            Console.WriteLine("FrequencyBand          = " + printer.GetFrequencyBand());
            Console.WriteLine("SignalStrength         = " + printer.GetSignalStrength());
            Console.WriteLine("NetworkInterfaceName   = " + printer.GetNetworkInterfaceName());
            Console.WriteLine("NetworkInterfaceType   = " + printer.GetNetworkInterfaceType());
            Console.WriteLine("IPv4                   = " + printer.CheckforIPV4EnabledStatus());
            Console.WriteLine("IPv6                   = " + printer.CheckforIPV6EnabledStatus());
            Console.WriteLine("SerialNumber           = " + printer.GetSerialNumber());
            Console.WriteLine("HostName               = " + printer.GetHostName());
            Console.WriteLine("ConnectedToGuestNetwork= " + printer.GetIsConnectedToGuestNetwork());
            Console.WriteLine("Noise                  = " + printer.GetNoise());
            Console.WriteLine("RouterModelname        = " + printer.GetRouterModelname());
        }
    }
}
