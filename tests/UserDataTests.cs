/*
 * Checks how user data is loaded, merged and refused: Intel hex, S-record, binary, -data, image,
 * secure package, user key and boundary files. -output-file runs need no tool and write the merged
 * data out for ReadFile to read back. The other runs program EX-RA and read it through -read-view
 * or -read-flashoptions.
 */
using Xunit;

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    public class UserDataTests : CliTestBase
    {
        [Fact]
        public void OutputFileMergesEveryKindOfUserDataWithoutATool()
        {
            // A data record of 01 02 03 04 at address 0, followed by the end record. Its checksum
            // is 0xF2: the bytes 04+00+00+00+01+02+03+04 sum to 0x0E, and 0x100 - 0x0E = 0xF2.
            var hex = File("a.hex", ":0400000001020304F2\n:00000001FF\n");
            // An S1 record whose count, 07, covers two address bytes, four data bytes and the
            // checksum. 07+00+00+AA+BB+CC+DD = 0x315, and the low byte 0x15 complemented is 0xEA.
            // S9 ends the file.
            var srec = File("b.mot", "S1070000AABBCCDDEA\nS9030000FC\n");
            var bin = Path("c.bin");
            System.IO.File.WriteAllBytes(bin, new byte[] { 0x11, 0x22 });
            var output = Path("all.hex");

            // -file-offset 100 moves the S-record from 0 to 0x100, the binary goes to 0x200, and
            // -data at 2 replaces the hex file's 03 04 with 77 88.
            var text = Ok("-d", "EX-RA", "-output-file", "hex", output, hex, "-file-offset", "100", srec, "-bin", "200", bin, "-data", "2", "7788");

            Assert.Contains("Load: ", text);
            Assert.Contains("CRC=", text);
            Assert.Contains("Save file: " + output, text);
            Assert.Equal(new byte[] { 1, 2, 0x77, 0x88 }, ReadFile(output, 0, 4));
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD }, ReadFile(output, 0x100, 4));
            Assert.Equal(new byte[] { 0x11, 0x22, 0xFF }, ReadFile(output, 0x200, 3));

            // The output file is replaced, not merged: byte 1 from the first run is now 0xFF.
            Ok("-d", "EX-RA", "-output-file", "hex", output, "-data", "0", "55");
            Assert.Equal(new byte[] { 0x55, 0xFF }, ReadFile(output, 0, 2));
        }

        [Fact]
        public void ImageFileCarriesDataAndOptionsAndOpensWithItsPassword()
        {
            var image = Path("app.rpe");
            Ok("-d", "EX-RA", "-output-file", "rpi", image, "-data", "0", "0102", "-fo", "flags", "e", "-rpe-password", "secret");

            Fails("Invalid file password", "-d", "EX-RA", "-t", "e2", "-auto", image);
            Ok("-d", "EX-RA", "-t", "e2", "-auto", image, "-rpe-password", "secret");
            // The flash option stored in the image is programmed too.
            Assert.Contains("Protection flags: e", Ok("-d", "EX-RA", "-t", "e2", "-read-flashoptions"));
            Assert.Contains("00000000: 01 02", Ok("-d", "EX-RA", "-t", "e2", "-read-view", "0", "2"));
        }

        [Fact]
        public void ImageAndSecureFilesRefuseOtherUserData()
        {
            var image = File("app.rpi", "#ELMEREX-IMAGE\nD 00000000 0102\n");
            var secure = File("app.rsu", "#ELMEREX-SECURE-PACKAGE\nD 00000000 0102\n");
            Fails("Multiple files cannot be specified with image file", "-d", "EX-RA", "-t", "e2", "-p", image, secure);
            Fails("-flashoption cannot be used with an image file", "-d", "EX-RA", "-t", "e2", "-p", image, "-fo", "flags", "e");
            Fails("-range cannot be used with an image file", "-d", "EX-RA", "-t", "e2", "-p", image, "-range", "0,FF");
            Fails("-bin cannot be used with a secure file", "-d", "EX-RA", "-t", "e2", "-p", secure, "-bin", "0", image);
            Fails("-data cannot be used with a secure file", "-d", "EX-RA", "-t", "e2", "-p", secure, "-data", "0", "00");
            Fails("-verify cannot be used with a secure file", "-d", "EX-RA", "-t", "e2", "-v", secure);
            Fails("No data specified", "-d", "EX-RA", "-output-file", "hex", Path("x.hex"));
            Fails("No data specified", "-d", "EX-RA", "-t", "e2", "-p");
        }

        [Fact]
        public void SecurePackageIsProgrammedWithTheSecureLoaderPassword()
        {
            var secure = File("app.rsu", "#ELMEREX-SECURE-PACKAGE\nD 00001000 A5A5\n");
            var password = "00CF3BA3E3CC6CC2887CA4115725F521";
            // Both passwords are 16 bytes written as 32 hex digits; a one-byte key-password is
            // refused.
            Ok("-d", "EX-RA", "-t", "e2", "-p", secure, "-key-password", password, "-mac-password", password);
            Assert.Contains("00001000: A5 A5", Ok("-d", "EX-RA", "-t", "e2", "-read-view", "1000", "2"));
            Fails("Invalid data size: key-password", "-d", "EX-RA", "-t", "e2", "-p", secure, "-key-password", "00", "-mac-password", password);
        }

        [Fact]
        public void UserKeyFileIsWrittenAtItsAddress()
        {
            var key = File("user.key", "DEADBEEF");
            // The text DEADBEEF is written as the bytes DE AD BE EF from 0x3000.
            Ok("-d", "EX-RA", "-t", "e2", "-userkey", "3000", key, "-program");
            Assert.Contains("00003000: DE AD BE EF", Ok("-d", "EX-RA", "-t", "e2", "-read-view", "3000", "4"));
            Fails("Not supported: User key", "-d", "EX-RL78", "-t", "e2", "-userkey", "0", key, "-program");
        }

        [Fact]
        public void BadRecordIsReportedWithFileAndLine()
        {
            var hex = File("bad.hex", ":0400000001020304F2\n:0400000001020304F3\n:00000001FF\n");
            // The second record's checksum is F3 instead of F2; the message names the file and its
            // 1-based line.
            Fails("bad.hex(2): invalid record", "-d", "EX-RA", "-output-file", "hex", Path("x.hex"), hex);
        }

        [Fact]
        public void BoundaryFileIsReadAndAMalformedOneRefused()
        {
            var good = File("b.txt", "CodeFlashSecure = 0x2000\nCodeFlashCallable = 0\nDataFlashSecure = 0x400\nSramSecure = 0\nSramCallable = 0\n");
            var bad = File("bad.txt", "CodeFlashSecure = x\n");
            Ok("-d", "EX-RA", "-t", "e2", "-fo", "boundary-file", good, "-program");
            Assert.Contains("TrustZone boundary: 8192,0,1024,0,0", Ok("-d", "EX-RA", "-t", "e2", "-read-flashoptions"));
            Fails("Failed to load file: " + bad, "-d", "EX-RA", "-t", "e2", "-fo", "boundary-file", bad, "-program");
        }
    }
}
