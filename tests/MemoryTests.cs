/*
 * Checks memory actions on EX-RA, and once on EX-RL78, by reading the device back: blank check,
 * range erase, program, verify and read, checksums, image writing, chip erase, binary and view
 * reads, and word and bit writes. Most tests first program AppFile's hex file with -auto, then
 * look at single addresses through -read-view.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    public class MemoryTests : CliTestBase
    {
        /// <summary>
        /// -nologo keeps the title out of the output the tests search.
        /// </summary>
        private static readonly string[] Ra = { "-d", "EX-RA", "-t", "e2", "-nologo" };

        private string Device(params string[] args) => Ok(Join(Ra, args));

        private static string[] Join(string[] first, string[] second)
        {
            var all = new string[first.Length + second.Length];
            first.CopyTo(all, 0);
            second.CopyTo(all, first.Length);
            return all;
        }

        /// <summary>A hex file with data in the first two erase blocks and in the data flash.</summary>
        private string AppFile()
        {
            var file = Path("app.hex");
            // Made by -output-file without a tool: eight bytes at 0, four at 0x2000 and two at
            // 0x8000000.
            Ok("-d", "EX-RA", "-output-file", "hex", file, "-data", "0", "0102030405060708", "-data", "2000", "A1A2A3A4", "-data", "8000000", "CAFE");
            return file;
        }

        [Fact]
        public void BlankCheckReportsAndStopsOnItsResult()
        {
            Assert.Matches("Code Flash \\(0x00000000 - 0x0003FFFF\\): Blank", Device("-blankcheck"));
            Device("-program", "-data", "100", "00");
            Assert.Contains("Not Blank", Device("-blankcheck"));
            // Address 0x100 now holds data, so -blankcheck-mode blank does not match the result
            // and the run fails.
            Fails("Blank check results do not match", Join(Ra, new[] { "-blankcheck", "-blankcheck-mode", "blank", "-erase" }));
        }

        [Fact]
        public void BlankCheckOfAWholeAreaOnADeviceWithoutRangeBlankCheck()
        {
            Ok("-d", "EX-RL78", "-t", "e2", "-program", "-data", "F1000", "00");
            var output = Ok("-d", "EX-RL78", "-t", "e2", "-blankcheck", "-range", "F1000,F1003");
            // Only four bytes are asked for, yet the whole data flash area holding them is
            // checked, and the code flash outside the range is skipped.
            Assert.Contains("Data Flash (0x000F1000 - 0x000F1FFF): Not Blank", output);
            Assert.DoesNotContain("Code Flash", output);
        }

        [Fact]
        public void EraseOfOneRangeLeavesTheRest()
        {
            Device("-auto", AppFile());
            Device("-erase", "-range", "0,FF");
            Assert.Contains("00000000: FF FF", Device("-read-view", "0", "2"));
            Assert.Contains("00002000: A1 A2", Device("-read-view", "2000", "2"));
        }

        [Fact]
        public void ProgramVerifyAndReadBackEqualTheFile()
        {
            var file = AppFile();
            var output = Device("-auto", file);
            Assert.Contains("Load: ", output);
            Assert.Contains("Operation successful", output);
            Device("-verify", file);

            var read = Path("read.hex");
            Device("-read", read, "-format", "hex", "-skip-blankread");
            // 0x2004 bytes reach from address 0 to just past A1 A2 A3 A4 at 0x2000, covering both
            // code flash runs.
            Assert.Equal(ReadFile(file, 0, 0x2004), ReadFile(read, 0, 0x2004));
            Assert.Equal(ReadFile(file, 0x8000000, 2), ReadFile(read, 0x8000000, 2));
            // Address 0x4000 holds no data and reads 0xFF from the read file.
            Assert.Equal(new byte[] { 0xFF }, ReadFile(read, 0x4000, 1));
        }

        [Fact]
        public void VerifyMismatchIsAnError()
        {
            Device("-auto", AppFile());
            // Address 0 holds 0x01 from AppFile, and the second run's 0xFE there does not verify.
            Fails("Verify error at 0x00000000", Join(Ra, new[] { "-pv", "-data", "0", "FE" }));
        }

        [Fact]
        public void ChecksumOfTheDeviceEqualsChecksumOfTheFile()
        {
            var file = AppFile();
            Device("-auto", "-fill", "all", file);
            var output = Device("-checksum", "-checksum-file", "-checksum-type", "crc", file);
            // A failed match gives an empty group value, so the NotEqual check keeps two missing
            // lines from passing as equal.
            var device = Regex.Match(output, "^Checksum \\(CRC-32\\) 0x00000000 - 0x0003FFFF: (0x[0-9A-F]{8})", RegexOptions.Multiline).Groups[1].Value;
            var data = Regex.Match(output, "^File checksum \\(CRC-32\\) 0x00000000 - 0x0003FFFF: (0x[0-9A-F]{8})", RegexOptions.Multiline).Groups[1].Value;
            Assert.NotEqual("", device);
            Assert.Equal(device, data);
        }

        [Fact]
        public void WriteRpiSavesTheDataInsideTheRangesToAnImage()
        {
            var image = Path("out.rpi");
            Device("-write-rpi", image, "-range", "0,1FFF", AppFile());
            // The image holds only the range 0 - 0x1FFF, so 0x2000 reads 0xFF, and writing the
            // image leaves the device unprogrammed.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ReadFile(image, 0, 4));
            Assert.Equal(new byte[] { 0xFF }, ReadFile(image, 0x2000, 1));
            Assert.Contains("00000000: FF FF", Device("-read-view", "0", "2"));
        }

        [Fact]
        public void EraseChipErasesEveryAreaAndTheFlashOptions()
        {
            Device("-auto", "-fo", "flags", "e", AppFile());
            Device("-erase-chip");
            Assert.DoesNotContain("Not Blank", Device("-blankcheck"));
            Assert.DoesNotContain("Protection flags", Device("-read-flashoptions"));
        }

        [Fact]
        public void ReadBinAndReadViewShowTheDeviceMemory()
        {
            Device("-auto", AppFile());
            var bin = Path("out.bin");
            // The four bytes from address 2 are 03 04 05 06.
            Device("-read-bin", "2", "4", bin);
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, System.IO.File.ReadAllBytes(bin));

            // With -view-size 4, the bytes 01 02 03 04 show as the little-endian word 04030201;
            // -endian big with size 2 shows 0102.
            Assert.Contains("00000000: 04030201 08070605", Device("-read-view", "0", "8", "-view-size", "4"));
            Assert.Contains("00000000: 0102 0304", Device("-read-view", "0", "4", "-view-size", "2", "-endian", "big"));
        }

        [Fact]
        public void Write32AndWriteBitChangeExactlyTheAskedBits()
        {
            Device("-auto", AppFile());
            Device("-write32", "100", "11223344,55667788");
            // The digits of 101 go to bits 7, 6 and 5 of the word at 0x104, most significant
            // first. 0x88 is 10001000, and setting bit 5 gives 10101000, 0xA8, while the rest of
            // the word stays 556677.
            Device("-writebit", "104", "7", "101");
            var output = Device("-read-view", "0", "8", "-read-view", "100", "8", "-view-size", "4");
            Assert.Contains("00000000: 04030201 08070605", output);
            Assert.Contains("00000100: 11223344 556677A8", output);
        }
    }
}
