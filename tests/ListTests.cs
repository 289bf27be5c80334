/*
 * Checks the informational options (help, version and the -ld, -lt, -lp, -li, -ls and -lfo lists)
 * by text that must or must not appear in the output.
 */
using System.IO.Ports;
using Xunit;

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    public class ListTests : CliTestBase
    {
        [Fact]
        public void HelpShowsUsage()
        {
            var output = Ok("-h");
            Assert.Contains("Usage:", output);
            Assert.Contains("-device", output);
            // Help omits -swas-recover, though EX-RH accepts it.
            Assert.DoesNotContain("-swas-recover", output);
        }

        [Fact]
        public void VersionShowsTitleAndModuleVersionAndNologoHidesTitle()
        {
            var output = Ok("-version", "-help");
            Assert.Contains("Elmerex Flash Programmer CLI V1.07", output);
            Assert.Contains("Module Version: V1.0.0", output);
            // With -version the usage is not printed, even though -help is given.
            Assert.DoesNotContain("Usage:", output);

            Assert.DoesNotContain("Elmerex", Ok("-nologo", "-ld"));
        }

        [Fact]
        public void ListDevicesShowsTheDeviceList()
        {
            var output = Ok("-ld");
            Assert.Contains("[Device]", output);
            Assert.Contains("EX-RA", output);
            Assert.Contains("EX-RL78S3", output);
        }

        [Fact]
        public void ListToolsShowsSupportedAndConnectedTools()
        {
            var output = Ok("-d", "EX-RA", "-lt");
            Assert.Contains("e2       E2 emulator", output);
            // A connected emulator appears as an indented line.
            Assert.Contains("  SIM-E2", output);
            Assert.Contains("jlink", output);
            Assert.DoesNotContain("com ", output);
        }

        [Fact]
        public void ListPortsShowsTheSerialPorts()
        {
            var output = Ok("-d", "EX-RA", "-lp");
            Assert.Contains("[Port]", output);
            // Port names come from this machine, so on a machine with no ports only the [Port]
            // heading is checked.
            foreach (var port in SerialPort.GetPortNames())
            {
                Assert.Contains(port, output);
            }
        }

        [Fact]
        public void ListInterfacesShowsTheToolsInterfaces()
        {
            var output = Ok("-d", "EX-RX", "-t", "e2", "-li");
            Assert.Contains("fine     FINE", output);
            Assert.Contains("uart", output);
            Assert.DoesNotContain("swd", output);
        }

        [Fact]
        public void ListSpeedsConnectsAndShowsTheDeviceSpeeds()
        {
            // -ls connects, so -osc is given to skip the clock prompt that EX-RX would otherwise
            // show.
            var output = Ok("-d", "EX-RX", "-t", "e2", "-osc", "12", "-ls");
            Assert.Contains("Main Clock: 12 MHz", output);
            Assert.Contains("[Speed]", output);
            Assert.Contains("2000000", output);
        }

        [Fact]
        public void ListFlashOptionsShowsOnlyWhatTheDeviceSupports()
        {
            var output = Ok("-d", "EX-RA", "-t", "e2", "-lfo");
            Assert.Contains("-fo aw-flags        : Access window flags", output);
            Assert.Contains("-fo state", output);
            // The trailing space keeps a longer option name that starts with opbt from matching.
            Assert.DoesNotContain("-fo opbt ", output);
        }
    }
}
