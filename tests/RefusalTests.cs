/*
 * Lists command lines that must end with exit code 1 and a given message. They cover unknown
 * options and values, missing parameters and required options, options or actions that cannot be
 * combined, flash options that need another, and sizes and values out of range. One further test
 * shows a device accepting a combination that is refused on EX-RA.
 */
using Xunit;

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    public class RefusalTests : CliTestBase
    {
        /// <summary>
        /// Fails checks the message with Assert.Contains, so a case may give only its start, as
        /// with the allowed values of -fo state. The size cases follow from their numbers.
        /// -read-view 0 6 with -view-size 4 is not a whole number of 4-byte words. -writebit 0 32
        /// names a bit past 31, and -writebit 0 2 1111 needs four bits from bit 2 down, one more
        /// than bits 2 to 0 hold. -write32 at 0xFFFFFFFC with two words needs 8 bytes where only 4
        /// remain below 0x100000000.
        /// </summary>
        [Theory]
        [InlineData("Invalid option: -foo", "-d", "EX-RA", "-foo")]
        [InlineData("Invalid value: e9 (allowed: com, e1, e20, e2, e2l, jlink, usb)", "-d", "EX-RA", "-t", "e9")]
        [InlineData("Missing parameter: -device", "-d")]
        [InlineData("Option required: -device", "-lt")]
        [InlineData("Invalid value: EX-NONE", "-d", "EX-NONE", "-lt")]
        [InlineData("Not supported: USB direct", "-d", "EX-RA", "-t", "usb")]
        [InlineData("Not supported: SWD", "-d", "EX-RX", "-t", "e2", "-if", "swd")]
        [InlineData("Option required: -tool", "-d", "EX-RX", "-li")]
        [InlineData("Option required: -tool or -port", "-d", "EX-RX", "-sig")]
        [InlineData("Options cannot be combined: -run, -reset", "-d", "EX-RA", "-run", "-reset")]
        [InlineData("Options cannot be combined: -checksum-type, -crc", "-d", "EX-RA", "-checksum-type", "crc", "-crc")]
        [InlineData("Invalid value: md5 (allowed: auto, crc, add16)", "-d", "EX-RA", "-checksum-type", "md5")]
        [InlineData("erase-chip cannot be combined with other actions", "-d", "EX-RA", "-t", "e2", "-erase-chip", "-program")]
        [InlineData("dlm cannot be combined with other actions", "-d", "EX-RA", "-t", "e2", "-dlm", "ssd", "-verify")]
        [InlineData("swas-recover cannot be combined with other actions", "-d", "EX-RH", "-t", "e2", "-swas-recover", "-checksum")]
        [InlineData("Read cannot be combined with other actions", "-d", "EX-RA", "-t", "e2", "-read-flashoptions", "-program")]
        [InlineData("Read modify write cannot be combined with other actions", "-d", "EX-RA", "-t", "e2", "-write32", "0", "1", "-verify")]
        [InlineData("Option required: -flashoption aw", "-d", "EX-RA", "-t", "e2", "-fo", "aw-flags", "protect")]
        [InlineData("Option required: -flashoption rp", "-d", "EX-RA", "-t", "e2", "-fo", "rp-flags", "protect")]
        [InlineData("Option required: -flashoption ex", "-d", "EX-RA", "-t", "e2", "-fo", "ex-flags", "protect")]
        [InlineData("Option required: -flashoption oemrootkey", "-d", "EX-RA", "-t", "e2", "-fo", "oemrootkey-flags", "protect")]
        [InlineData("Option required: -flashoption cert-code", "-d", "EX-RA", "-t", "e2", "-fo", "cert-key", "Devices.xml")]
        [InlineData("Option required: -mac-password", "-d", "EX-RA", "-t", "e2", "-key-password", "00CF3BA3E3CC6CC2887CA4115725F521")]
        [InlineData("Option required: -key-password", "-d", "EX-RA", "-t", "e2", "-mac-password", "00CF3BA3E3CC6CC2887CA4115725F521")]
        [InlineData("Invalid value: blank (allowed: ssd", "-d", "EX-RA", "-t", "e2", "-fo", "state", "blank")]
        [InlineData("Invalid data size: 1,2", "-d", "EX-RA", "-t", "e2", "-fo", "opbt", "1,2")]
        [InlineData("Invalid data size: 1,2,3", "-d", "EX-RA", "-t", "e2", "-fo", "boundary", "1,2,3")]
        [InlineData("Invalid size: 6", "-d", "EX-RA", "-t", "e2", "-read-view", "0", "6", "-view-size", "4")]
        [InlineData("Invalid size: 0", "-d", "EX-RA", "-t", "e2", "-read-bin", "0", "0", "x.bin")]
        [InlineData("Invalid value: 1111", "-d", "EX-RA", "-t", "e2", "-writebit", "0", "2", "1111")]
        [InlineData("Invalid size: 32", "-d", "EX-RA", "-t", "e2", "-writebit", "0", "32", "1")]
        [InlineData("Invalid value: 12", "-d", "EX-RA", "-t", "e2", "-writebit", "0", "7", "12")]
        [InlineData("Invalid data size: 1,2", "-d", "EX-RA", "-t", "e2", "-write32", "FFFFFFFC", "1,2")]
        [InlineData("No range for processing", "-d", "EX-RA", "-t", "e2", "-erase", "-range", "0,FF", "-range-exclude", "0,FF")]
        public void RefusedWithExitCodeOne(string message, params string[] args)
        {
            // xUnit builds a new instance for each case, so each case gets its own folder.
            Fails(message, args);
        }

        /// <summary>
        /// EX-RL78S3 accepts -erase-chip together with -program and -verify, which EX-RA refuses,
        /// and address 0 reads 00 afterwards.
        /// </summary>
        [Fact]
        public void Rl78S3DropsEraseAndVerifySoEraseChipMayComeWithProgram()
        {
            Ok("-d", "EX-RL78S3", "-t", "e2l", "-erase-chip", "-program", "-verify", "-data", "0", "00");
            Assert.Contains("00000000: 00", Ok("-d", "EX-RL78S3", "-t", "e2l", "-read-view", "0", "1"));
        }
    }
}
