// STAND-IN for the printer (a device): starts the HTTPS server of PrinterServer.cs; see README.md.
using System;
using System.Threading;

namespace PrinterStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PrinterStub.exe <folder> [port]");
                Environment.Exit(1);
            }
            var server = new PrinterServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
            server.Start();
            Console.WriteLine("Printer stand-in listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
