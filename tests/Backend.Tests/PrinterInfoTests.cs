using System;
using System.IO;
using Ixvevo.DataCollection;
using PrinterStub;
using Xunit;

namespace Backend.Tests
{
    public class PrinterInfoTests : IClassFixture<PrinterFixture>
    {
        private readonly PrinterFixture printer;

        public PrinterInfoTests(PrinterFixture printer) => this.printer = printer;

        [Fact]
        public void ReadsEveryFact_FromCdmWhereItHoldsThemAndFromLedmOtherwise()
        {
            // The expected values below are the ones in the shipped printer files.
            var info = new PrinterInfo(printer.Server.Address);

            Assert.Equal("IXV2412A", info.GetFirmwareVersion());
            Assert.Equal("aa:bb:cc:dd:ee:01", info.GetBSSID());
            Assert.Equal("5GHz", info.GetFrequencyBand());
            Assert.Equal(-48, info.GetSignalStrength());
            Assert.Equal("on", info.IsAutoFWUpdateEnabled());
            Assert.Equal("connected", info.GetConnectionState());
            Assert.Equal("wireless", info.GetPrinterConnectionType());
            Assert.Equal("Office-Guest", info.GetSSID());
            Assert.Equal(6, info.GetChannel());
            Assert.Equal("EmbeddedWireless", info.GetNetworkInterfaceName());
            Assert.Equal("wireless", info.GetNetworkInterfaceType());
            Assert.Equal("enabled", info.CheckforIPV4EnabledStatus());
            Assert.Equal("disabled", info.CheckforIPV6EnabledStatus());
            Assert.Equal("CN12345678", info.GetSerialNumber());
            Assert.Equal("IXVEVO-OJ9010", info.GetHostName());
            Assert.True(info.GetIsConnectedToGuestNetwork());
        }

        /// <summary>Serves a copy of the printer files, changed by edit, while check runs.</summary>
        private static void WithEditedPrinter(Action<string> edit, Action<PrinterInfo> check)
        {
            var server = EditedPrinter.Start(edit);
            try
            {
                // The server serves an edited copy and is stopped in finally, so it ends even when
                // an assertion fails.
                check(new PrinterInfo(server.Address));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void WithoutCdm_FallsBackToLedmAndItsFormats()
        {
            // Deleting the whole cdm folder forces every read onto LEDM. The values differ from
            // the CDM ones, for example band "both" instead of "5GHz" and signal -52 instead of
            // -48.
            WithEditedPrinter(folder => Directory.Delete(Path.Combine(folder, "cdm"), true), info =>
            {
                Assert.Equal("IXV2301B", info.GetFirmwareVersion());
                Assert.Equal("a1:b2:c3:d4:e5:f6", info.GetBSSID());
                Assert.Equal("both", info.GetFrequencyBand());
                Assert.Equal(-52, info.GetSignalStrength());
            });
        }

        [Fact]
        public void UnsupportedResource_IsNotReadAndLeavesItsDefault()
        {
            WithEditedPrinter(folder =>
            {
                var tree = Path.Combine(folder, "DevMgmt", "DiscoveryTree.xml");
                // The discovery tree now points at Other.xml, so ProductConfigDyn.xml is never
                // fetched. Serial number and connection state then keep their defaults.
                File.WriteAllText(tree, File.ReadAllText(tree).Replace("/DevMgmt/ProductConfigDyn.xml", "/DevMgmt/Other.xml"));
            }, info =>
            {
                Assert.Equal("", info.GetSerialNumber());
                Assert.Equal("unknown", info.GetConnectionState());
            });
        }

        [Fact]
        public void PrinterThatDoesNotAnswer_GivesTheDefaults()
        {
            var info = new PrinterInfo("127.0.0.1:1");

            Assert.Equal("", info.GetFirmwareVersion());
            Assert.Equal("unknown", info.GetConnectionState());
            Assert.Equal("unknown", info.GetFrequencyBand());
            Assert.Equal(0, info.GetChannel());
            Assert.Equal("unknown", info.GetNetworkInterfaceName());
            Assert.False(info.GetIsConnectedToGuestNetwork());
        }
    }
}
