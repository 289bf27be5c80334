/*
 * Checks options that change how a run reports rather than what it does to the device: -log,
 * -tracelog and -showtrace, -noquery, -noprogress and -debug-enable.
 */
using Xunit;

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    public class ConsoleTests : CliTestBase
    {
        [Fact]
        public void LogFileHoldsWhatTheConsoleShowed()
        {
            // The logs subfolder is never created here, so the run has to create it for this test
            // to pass.
            var log = Path("logs/run.log");
            var output = Ok("-d", "EX-RA", "-t", "e2", "-sig", "-log", log, "-nocolor", "-time");
            Assert.Contains("Time: ", output);
            var text = System.IO.File.ReadAllText(log);
            Assert.Contains("Connected to EXRA stand-in", text);
            Assert.Contains("Operation successful", text);
        }

        [Fact]
        public void TraceLogHoldsWhatIsSentToTheToolAndShowTraceShowsIt()
        {
            var trace = Path("trace.log");
            var output = Ok("-d", "EX-RA", "-t", "e2", "-erase", "-tracelog", trace);
            Assert.Contains("ERASE", System.IO.File.ReadAllText(trace));
            // Without -showtrace the trace goes only to the file.
            Assert.DoesNotContain("SEND", output);

            // With -time each shown trace line starts with an hh:mm:ss.fff stamp in brackets.
            Assert.Matches("\\[\\d\\d:\\d\\d:\\d\\d\\.\\d{3}\\] .*ERASE", Ok("-d", "EX-RA", "-t", "e2", "-erase", "-showtrace", "-time"));
        }

        [Fact]
        public void NoQueryCancelsTheClockPrompt()
        {
            // The input would answer the EX-RX clock prompt, but -noquery keeps the prompt from
            // being shown, and the run ends cancelled with exit code 1.
            var (code, output) = RunWithInput("12\n", "-d", "EX-RX", "-t", "e2", "-sig", "-noquery");
            Assert.Equal(1, code);
            Assert.DoesNotContain("Main clock [MHz]", output);
            Assert.Contains("User Cancelled", output);
        }

        [Fact]
        public void NoProgressLeavesTheProgressOut()
        {
            Assert.Contains("Erasing: 100%", Ok("-d", "EX-RA", "-t", "e2", "-erase"));
            Assert.DoesNotContain("%", Ok("-d", "EX-RA", "-t", "e2", "-erase", "-noprogress"));
        }

        [Fact]
        public void DebugEnableAddsTheErrorCodeAndTheDescriptionFollows()
        {
            Ok("-d", "EX-RA", "-t", "e2", "-p", "-data", "0", "00");
            // The first run leaves 0x00 at address 0 and -noerase keeps it there, so verifying the
            // file's 0x01 fails.
            var output = Fails("Verify error at 0x00000000: device 0x00, data 0x01 (E0000006)", "-d", "EX-RA", "-t", "e2", "-pv", "-noerase", "-data", "0", "01", "-debug-enable");
            Assert.Contains("Erase the device before programming it.", output);
            Assert.DoesNotContain("(E0000006)", Fails("Verify error", "-d", "EX-RA", "-t", "e2", "-pv", "-noerase", "-data", "0", "01"));
        }
    }
}
