/*
 * Runs the command line program in-process for xUnit tests, giving each test its own temporary
 * folder and pointing the environment variable at it. RunWithInput swaps Console.Out and
 * Console.In for a string writer and reader, calls Program.InternalMain with a new Flash, and
 * returns the exit code with everything printed. Ok and Fails add assertions on top of Run, while
 * Path, File and ReadFile create and read files inside the folder. Parallel runs are turned off
 * for the assembly because the environment variable, the console streams and the Terminal logs are
 * shared by the whole process.
 */
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.RFP.CLI;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaltaTor.FlashProgrammer.RFP.CLI.Tests
{
    /// <summary>
    /// Runs the program as its Main does, with a fresh stand-in device folder for each test.
    /// </summary>
    public abstract class CliTestBase : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so Dir already exists when it is
        /// put into the environment variable.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory("rfp-cli-test").FullName;

        protected CliTestBase()
        {
            Environment.SetEnvironmentVariable("ELMEREX_DEVICE_DIR", Dir);
            Terminal.Log.SetFile("");
            Terminal.TraceLog.SetFile("");
        }

        public void Dispose()
        {
            // The logs are reset before the folder is deleted, since a -log or -tracelog run may
            // have named a file inside Dir.
            Terminal.Log.SetFile("");
            Terminal.TraceLog.SetFile("");
            Directory.Delete(Dir, true);
        }

        protected (int Code, string Output) Run(params string[] args) => RunWithInput("", args);

        protected (int Code, string Output) RunWithInput(string input, params string[] args)
        {
            var output = new StringWriter();
            var (oldOut, oldIn) = (Console.Out, Console.In);
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                using var flash = new Flash();
                var code = (int)Program.InternalMain(flash, args);
                return (code, output.ToString());
            }
            finally
            {
                // The streams are restored in finally, so a run that throws does not leave later
                // tests writing into this StringWriter.
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
        }

        /// <summary>Runs and asserts success; returns the output.</summary>
        protected string Ok(params string[] args)
        {
            var (code, output) = Run(args);
            Assert.True(code == 0, output);
            return output;
        }

        /// <summary>Runs and asserts exit code 1 with the message.</summary>
        protected string Fails(string message, params string[] args)
        {
            var (code, output) = Run(args);
            Assert.True(code == 1, output);
            Assert.Contains(message, output);
            return output;
        }

        protected string Path(string name) => System.IO.Path.Combine(Dir, name);

        protected string File(string name, string content)
        {
            System.IO.File.WriteAllText(Path(name), content);
            return Path(name);
        }

        /// <summary>Reads bytes of a hex, S-record or image file.</summary>
        protected static byte[] ReadFile(string fileName, uint address, int size)
        {
            using var buffer = new HexBuffer();
            buffer.LoadFile(fileName, 0, FileFlags.None);
            return buffer.Read(address, size, GetDataFlags.AsRawData);
        }
    }
}
