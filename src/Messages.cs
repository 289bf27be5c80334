/*
 * Builds the text of the program's error and log messages from their arguments, so the wording is
 * kept in one place. The range helpers name a memory area by looking it up in flash.Device's
 * memory map. The nested Cli class holds the texts for command-line parsing errors.
 */
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.DataType;
using System.Collections.Generic;
using System.Linq;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    /// <summary>
    /// The texts of the program's messages.
    /// </summary>
    internal static class Messages
    {
        public static string LoadFileError(string path) => $"Failed to load file: {path}";

        public static string NotSupportFunction(string name) => $"Not supported: {name}";

        /// <summary>
        /// The dash is added here, so pass the bare option name: "range" gives "-range cannot be
        /// used with an image file".
        /// </summary>
        public static string ImageFileWithUnusedOption(string option) => $"-{option} cannot be used with an image file";

        public static string SecureFileWithUnusedOption(string option) => $"-{option} cannot be used with a secure file";

        /// <summary>
        /// The name of the area that the range lies in, and the range.
        /// </summary>
        public static string RangeLogMessage(Flash flash, AddressRange range)
        {
            // Only the range's start is looked up, so a range running past its area is named after
            // the area it begins in. First throws InvalidOperationException when no area contains
            // the start.
            var area = flash.Device.Memory.Areas.First(s => s.Range.Contains(range.Start));
            return $"{area.Name} ({range})";
        }

        public static string RangeLogMessage(Flash flash, AreaType area)
        {
            // Each area of the type is shown as its name and range, joined by ", ". No area of
            // that type gives an empty string.
            return string.Join(", ", flash.Device.Memory.Areas.Where(s => s.Type == area).Select(s => RangeLogMessage(flash, s.Range)));
        }

        internal static class Cli
        {
            public static string InvalidValue(string value) => $"Invalid value: {value}";

            public static string InvalidValue(string value, string[] allowed) => $"Invalid value: {value} (allowed: {string.Join(", ", allowed)})";

            public static string InvalidSize(string value) => $"Invalid size: {value}";

            public static string InvalidDataSize(string value) => $"Invalid data size: {value}";

            public static string RequiredOption(string name) => $"Option required: -{name}";

            /// <summary>
            /// Unlike RequiredOption, no dash is added, so the name is shown exactly as passed.
            /// </summary>
            public static string InvalidCombinedOption(string name) => $"{name} cannot be combined with other actions";

            /// <summary>
            /// The first name in the table that stands for the value.
            /// </summary>
            public static string EnumName<T>(IReadOnlyDictionary<string, T> table, T value) =>
                table.First(s => EqualityComparer<T>.Default.Equals(s.Value, value)).Key;
        }
    }
}
