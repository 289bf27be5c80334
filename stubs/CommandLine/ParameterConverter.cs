// Stands in for the maker's flash programming library: conversion of option parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CaltaTor.FlashProgrammer.DataType;

namespace CaltaTor.FlashProgrammer.CommandLine
{
    /// <summary>Every invalid text gives ArgumentException("Invalid value: " + text).</summary>
    public static class ParameterConverter
    {
        public static string ToFilePath(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            try
            {
                return Path.GetFullPath(text);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                throw Invalid(text);
            }
        }

        /// <summary>Hexadecimal, "0x" optional.</summary>
        public static uint ToAddress(this string text) => TryHex(text, out var value) ? value : throw Invalid(text);

        /// <summary>Decimal, or hexadecimal with "0x".</summary>
        public static int ToInteger(this string text) => TryInteger(text, out var value) ? value : throw Invalid(text);

        public static int[] ToIntegerArray(this string text) =>
            text.Split(',').Select(s => TryInteger(s, out var value) ? value : throw Invalid(text)).ToArray();

        public static uint[] ToUIntArray(this string text) =>
            text.Split(',').Select(s => TryHex(s, out var value) ? value : throw Invalid(text)).ToArray();

        /// <summary>Two hexadecimal digits a byte, "0x" optional; "" gives an empty array.</summary>
        public static byte[] ToBytes(this string text)
        {
            if (text.Length == 0)
            {
                return Array.Empty<byte>();
            }
            var digits = StripHexPrefix(text.Trim());
            if (digits.Length == 0 || digits.Length % 2 != 0 || !digits.All(Uri.IsHexDigit))
            {
                throw Invalid(text);
            }
            return Convert.FromHexString(digits);
        }

        /// <summary>"start,end" in hexadecimal, both inclusive.</summary>
        public static AddressRange ToAddressRange(this string text)
        {
            var ranges = ToRanges(text);
            return ranges.Count == 1 ? ranges[0] : throw Invalid(text);
        }

        /// <summary>"s1,e1,s2,e2,..." in hexadecimal, taken in pairs.</summary>
        public static IEnumerable<AddressRange> ToAddressRangeList(this string text) => ToRanges(text);

        public static double ToDouble(this string text)
        {
            if (text.Length == 0)
            {
                return 0;
            }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                ? value
                : throw Invalid(text);
        }

        /// <summary>"115200", "500K", "1.5M": K = 1,000, M = 1,000,000, rounded.</summary>
        public static int ToIntegerWithUnit(this string text)
        {
            if (text.Length == 0)
            {
                return 0;
            }
            var number = text.Trim();
            var scale = 1m;
            if (number.EndsWith("K", StringComparison.OrdinalIgnoreCase))
            {
                scale = 1_000m;
            }
            else if (number.EndsWith("M", StringComparison.OrdinalIgnoreCase))
            {
                scale = 1_000_000m;
            }
            if (scale != 1m)
            {
                number = number.Substring(0, number.Length - 1);
            }
            return TryScaled(number, scale, NumberStyles.AllowDecimalPoint, out var value) ? value : throw Invalid(text);
        }

        /// <summary>A decimal number times scale, rounded ("12.5", 1000000 gives 12500000).</summary>
        public static int ToIntegerWithFloatingPoint(this string text, int scale)
        {
            if (text.Length == 0)
            {
                return 0;
            }
            var style = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
            return TryScaled(text, scale, style, out var value) ? value : throw Invalid(text);
        }

        /// <summary>Looks the key up case-insensitively.</summary>
        public static T ToEnum<T>(this string text, IReadOnlyDictionary<string, T> table)
        {
            foreach (var pair in table)
            {
                if (string.Equals(pair.Key, text, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            throw new ArgumentException($"Invalid value: {text} (allowed: {string.Join(", ", table.Keys)})");
        }

        /// <summary>Splits at the first separator; without one the second part is "".</summary>
        public static (string, string) ForceSplit(this string text, char separator)
        {
            var index = text.IndexOf(separator);
            return index < 0 ? (text, "") : (text.Substring(0, index), text.Substring(index + 1));
        }

        private static ArgumentException Invalid(string text) => new ArgumentException("Invalid value: " + text);

        private static string StripHexPrefix(string text) =>
            text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;

        private static bool TryHex(string text, out uint value) =>
            uint.TryParse(StripHexPrefix(text.Trim()), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);

        private static bool TryInteger(string text, out int value)
        {
            var trimmed = text.Trim();
            if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                var ok = TryHex(trimmed, out var hex) && hex <= int.MaxValue;
                value = ok ? (int)hex : 0;
                return ok;
            }
            return int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryScaled(string text, decimal scale, NumberStyles style, out int value)
        {
            value = 0;
            if (!decimal.TryParse(text, style, CultureInfo.InvariantCulture, out var number))
            {
                return false;
            }
            try
            {
                var scaled = Math.Round(number * scale, MidpointRounding.AwayFromZero);
                if (scaled < int.MinValue || scaled > int.MaxValue)
                {
                    return false;
                }
                value = (int)scaled;
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private static List<AddressRange> ToRanges(string text)
        {
            var parts = text.Split(',');
            if (parts.Length % 2 != 0)
            {
                throw Invalid(text);
            }
            var ranges = new List<AddressRange>();
            for (var i = 0; i < parts.Length; i += 2)
            {
                if (!TryHex(parts[i], out var start) || !TryHex(parts[i + 1], out var end) || start > end)
                {
                    throw Invalid(text);
                }
                ranges.Add(new AddressRange(start, end));
            }
            return ranges;
        }
    }
}
