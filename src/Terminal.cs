using CaltaTor.FlashProgrammer.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    /// <summary>
    /// The program's console. Everything written here also goes to the log file; trace lines go to
    /// the trace log file, and to the console too with ShowTraceLog.
    /// </summary>
    internal static class Terminal
    {
        public static bool NoQuery { get; set; }
        public static bool NoProgressBar { get; set; }
        public static bool NoColor { get; set; }
        public static bool ShowTraceLog { get; set; }
        public static bool ShowTraceTime { get; set; }
        public static LogFile Log { get; } = new LogFile();
        public static LogFile TraceLog { get; } = new LogFile();

        public static void Write(string text)
        {
            Console.Write(text);
            Log.Write(text);
        }

        public static void WriteLine() => Write(Environment.NewLine);

        public static void WriteLine(string text) => Write(text + Environment.NewLine);

        public static void WriteLine(string text, ConsoleColor color)
        {
            if (NoColor)
            {
                WriteLine(text);
                return;
            }
            Console.ForegroundColor = color;
            try
            {
                WriteLine(text);
            }
            finally
            {
                Console.ResetColor();
            }
        }

        public static void WriteLines(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                WriteLine(line);
            }
        }

        public static void WriteErrorMessage(string message) => WriteLine("Error: " + message, ConsoleColor.Red);

        public static void WriteWarningMessage(string message) => WriteLine("Warning: " + message, ConsoleColor.Yellow);

        /// <summary>
        /// Reads an answer from the console; with NoQuery nothing is asked and the answer is empty.
        /// </summary>
        public static string Query(string prompt)
        {
            if (NoQuery)
            {
                return "";
            }
            Write(prompt + ": ");
            var answer = Console.ReadLine() ?? "";
            Log.Write(answer + Environment.NewLine);
            return answer;
        }

        /// <summary>
        /// Shows the data as a hex dump, 16 bytes a line, in units of unitSize bytes in the given
        /// byte order.
        /// </summary>
        public static void ViewMemory(uint address, byte[] data, uint unitSize, bool bigEndian)
        {
            for (var offset = 0; offset < data.Length; offset += 16)
            {
                var units = data.Skip(offset).Take(16).Chunk((int)unitSize)
                    .Select(unit => string.Concat((bigEndian ? unit : unit.Reverse()).Select(s => s.ToString("X2"))));
                WriteLine($"{address + (uint)offset:X8}: {string.Join(' ', units)}");
            }
        }

        /// <summary>
        /// Progress is shown on the console only, and not with NoProgressBar.
        /// </summary>
        public static void WriteProgress(string process, int percent)
        {
            if (NoProgressBar)
            {
                return;
            }
            Console.Write($"\r{process}: {percent,3}%");
            if (percent >= 100)
            {
                Console.WriteLine();
            }
        }

        public static void WriteTrace(string text)
        {
            var line = ShowTraceTime ? $"[{DateTime.Now:HH:mm:ss.fff}] {text}" : text;
            TraceLog.Write(line + Environment.NewLine);
            if (ShowTraceLog)
            {
                WriteLine(line, ConsoleColor.DarkGray);
            }
        }

        /// <summary>
        /// A file that receives a copy of the output; an empty path writes no file.
        /// </summary>
        internal sealed class LogFile
        {
            private string path = "";

            public void SetFile(string path)
            {
                this.path = path;
                if (!path.IsNullOrWhiteSpace())
                {
                    FilePath.CreateFileDirectory(path);
                    File.WriteAllText(path, "");
                }
            }

            public void Write(string text)
            {
                if (!path.IsNullOrWhiteSpace())
                {
                    File.AppendAllText(path, text);
                }
            }
        }
    }
}
