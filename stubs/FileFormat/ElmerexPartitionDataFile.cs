// Stands in for the maker's flash programming library: the TrustZone boundary file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CaltaTor.FlashProgrammer.FileFormat
{
    public class FileFormatException : Exception
    {
        public FileFormatException(string message) : base(message) { }
    }

    /// <summary>
    /// The boundary file, a plain text format of this stand-in: "Name = value" lines, the value
    /// decimal or 0x hexadecimal; blank lines and lines starting with '#' are ignored.
    /// </summary>
    public sealed class ElmerexPartitionDataFile
    {
        private static readonly string[] Names = { "CodeFlashSecure", "CodeFlashCallable", "DataFlashSecure", "SramSecure", "SramCallable" };

        public uint CodeFlashSecure { get; private set; }
        public uint CodeFlashCallable { get; private set; }
        public uint DataFlashSecure { get; private set; }
        public uint SramSecure { get; private set; }
        public uint SramCallable { get; private set; }

        public void LoadFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileFormatException("File not found: " + fileName);
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new FileFormatException($"Cannot read file: {fileName} ({e.Message})");
            }

            var values = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                var parts = line.Split('=');
                var name = parts[0].Trim();
                if (parts.Length != 2 || Array.FindIndex(Names, s => s.Equals(name, StringComparison.OrdinalIgnoreCase)) < 0 ||
                    !TryParseValue(parts[1].Trim(), out var value))
                {
                    throw new FileFormatException($"{fileName}({i + 1}): invalid line");
                }
                values[name] = value;
            }
            foreach (var name in Names)
            {
                if (!values.ContainsKey(name))
                {
                    throw new FileFormatException($"{fileName}: {name} is missing");
                }
            }
            CodeFlashSecure = values["CodeFlashSecure"];
            CodeFlashCallable = values["CodeFlashCallable"];
            DataFlashSecure = values["DataFlashSecure"];
            SramSecure = values["SramSecure"];
            SramCallable = values["SramCallable"];
        }

        private static bool TryParseValue(string text, out uint value)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return uint.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
