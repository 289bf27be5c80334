/*
 * Runs connection and device-level actions and checks what is reported: tool and clock lines,
 * memory sizes, range checks, functions a device lacks, flash options, DLM state and SWAS
 * recovery. Several tests run the program more than once, and what an earlier run programs, such
 * as flash options or the DLM state, is read by a later run in the same test.
 */
using Xunit;

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    public class DeviceTests : CliTestBase
    {
        /// <summary>
        /// Sixteen bytes written as hex digits. They read back as four little-endian words, so the
        /// bytes 00 11 22 33 show as 33221100.
        /// </summary>
        private const string Id = "00112233445566778899AABBCCDDEEFF";

        [Fact]
        public void ConnectWithNoActionIsNoOperation()
        {
            // With connection options only, the run reports No operation and exits 0.
            var output = Ok("-d", "EX-RL78", "-port", "COM9", "-dtr-inv", "-rts", "-speed", "500K");
            Assert.Contains("Tool: COM port (COM9)", output);
            Assert.Contains("No operation", output);
        }

        [Fact]
        public void SignatureShowsDeviceAndMemorySizesThroughEveryConnectionStep()
        {
            // Every connection option is given once here. EX-RH reports a 16 MHz main clock
            // without -osc, unlike EX-RX, which asks for it.
            var output = Ok("-d", "EX-RH", "-t", "e2:SIM-E2", "-if", "fine", "-voltage", "3.3", "-iomode", "manual", "-io0", "high",
                "-speed", "2M", "-endian", "big", "-svr-disable", "-run", "-sig");
            Assert.Contains("Tool: E2 emulator (SIM-E2)", output);
            Assert.Contains("Emulator power supply: 3.3V", output);
            Assert.Contains("Main Clock: 16 MHz", output);
            Assert.Contains("Speed: 2,000,000 Hz", output);
            Assert.Contains("Connected to EXRH stand-in", output);
            // 0x00000000 - 0x0003FFFF is 0x40000 bytes, 256 KB; the data flash, 0x8000 bytes, is
            // 32 KB.
            Assert.Contains("Code Flash: 0x00000000 - 0x0003FFFF (256 KB)", output);
            Assert.Contains("Data Flash: 0xFF200000 - 0xFF207FFF (32 KB)", output);
        }

        [Fact]
        public void MainClockIsAskedAndAnEmptyAnswerCancels()
        {
            // 30 lies outside 8.0 - 20.0, so the prompt repeats and 12.5 is taken.
            var (code, output) = RunWithInput("30\n12.5\n", "-d", "EX-RX", "-t", "e2", "-sig");
            Assert.Equal(0, code);
            Assert.Contains("Main clock [MHz] (8.0 - 20.0)", output);
            Assert.Contains("Main Clock: 12.5 MHz", output);

            (code, output) = RunWithInput("\n", "-d", "EX-RX", "-t", "e2", "-sig");
            Assert.Equal(1, code);
            Assert.Contains("User Cancelled", output);
        }

        [Fact]
        public void DataPastTheMemoryIsRefusedOrOnlyWarnedAbout()
        {
            // Address 0x20000 lies past EX-RL78's code flash. -nocheck-range turns the refusal
            // into a warning, and -nocheck-range-force drops even the warning.
            Fails("exceeds the flash memory size of target device (use -nocheck-range)", "-d", "EX-RL78", "-t", "e2", "-p", "-data", "20000", "00");
            var output = Ok("-d", "EX-RL78", "-t", "e2", "-p", "-data", "20000", "00", "-data", "0", "00", "-nocheck-range");
            Assert.Contains("Warning: Specified file exceeds", output);
            Assert.DoesNotContain("exceeds", Ok("-d", "EX-RL78", "-t", "e2", "-p", "-data", "20000", "00", "-data", "0", "00", "-nocheck-range-force"));
        }

        [Fact]
        public void FunctionTheDeviceLacksIsRefused()
        {
            Fails("Not supported: dlm", "-d", "EX-RL78", "-t", "e2", "-dlm", "ssd");
            Fails("Not supported: swas-recover", "-d", "EX-RA", "-t", "e2", "-swas-recover");
        }

        [Fact]
        public void FlashOptionsAreProgrammedAndReadBack()
        {
            var key = File("sec.key", "0x000102030405060708090A0B0C0D0E0F\n");
            Ok("-d", "EX-RA", "-t", "e2", "-fo", "flags", "p,e", "-fo", "id", Id, "-fo", "rp-flags", "protect",
                "-fo", "rp", "0,1FFF", "-fo", "seckey", key, "-fo", "boundary", "2000,400", "-program", "-verify");

            // Once an ID code is programmed, reading the options needs -auth id with the same
            // code.
            Fails("ID code mismatch", "-d", "EX-RA", "-t", "e2", "-read-flashoptions");
            var output = Ok("-d", "EX-RA", "-t", "e2", "-auth", "id", Id, "-read-flashoptions");
            // Flags given as p,e come back as e,p.
            Assert.Contains("Protection flags: e,p", output);
            Assert.Contains("ID code: 33221100,77665544,BBAA9988,FFEEDDCC", output);
            Assert.Contains("Read protection flags: protect", output);
            Assert.Contains("Secure debug key: 000102030405060708090A0B0C0D0E0F", output);
            // The two boundary values become the first and third of five. They are shown in
            // decimal, as the boundary-file test bears out by showing 0x2000 as 8192.
            Assert.Contains("TrustZone boundary: 2000,0,400,0,0", output);
        }

        [Fact]
        public void FlashOptionVerifyMismatchIsAnError()
        {
            Ok("-d", "EX-RA", "-t", "e2", "-fo", "flags", "p", "-program");
            Fails("Flash option verify error: Protection flags", "-d", "EX-RA", "-t", "e2", "-fo", "flags", "e", "-verify");
            // -noverify-fo leaves the flash options out of the verify, so the mismatch passes.
            Ok("-d", "EX-RA", "-t", "e2", "-fo", "flags", "e", "-verify", "-noverify-fo");
        }

        [Fact]
        public void DlmStateChangesAndTheNextRunReadsIt()
        {
            // After an erase the device reads as SSD.
            Ok("-d", "EX-RA", "-t", "e2", "-erase");
            Assert.Contains("DLM state: SSD", Ok("-d", "EX-RA", "-t", "e2", "-read-flashoptions"));
            Ok("-d", "EX-RA", "-t", "e2", "-dlm", "dpl", "-use-uid");
            Assert.Contains("DLM state: DPL", Ok("-d", "EX-RA", "-t", "e2", "-read-flashoptions"));
        }

        [Fact]
        public void RefusedTransitionChangesNothing()
        {
            Ok("-d", "EX-RA", "-t", "e2", "-dlm", "dpl");
            // The run is refused before anything is programmed: address 0 still reads FF.
            Fails("Cannot change the DLM state from DPL to CM_SSD", "-d", "EX-RA", "-t", "e2", "-fo", "state", "ssd", "-data", "0", "00", "-auto");
            Assert.Contains("00000000: FF", Ok("-d", "EX-RA", "-t", "e2", "-read-view", "0", "1"));
        }

        [Fact]
        public void SwasRecoverRunsOnADeviceThatHasIt()
        {
            Ok("-d", "EX-RH", "-t", "e2", "-fo", "opbt", "1,2,3,4,5,6,7,8", "-program");
            Assert.Contains("SWAS recovery completed", Ok("-d", "EX-RH", "-t", "e2", "-swas-recover"));
            // Recovery removes the option bytes programmed in the first run.
            Assert.DoesNotContain("Option bytes", Ok("-d", "EX-RH", "-t", "e2", "-read-flashoptions"));
        }
    }
}
