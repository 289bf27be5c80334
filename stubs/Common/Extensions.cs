// Stands in for the maker's flash programming library: general helpers that its callers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CaltaTor
{
    public static class CommonExtensions
    {
        public static bool IsNullOrWhiteSpace(this string? text) => string.IsNullOrWhiteSpace(text);

        public static bool IsAny<T>(this T value, params T[] candidates) => value.IsAny((IEnumerable<T>)candidates);

        public static bool IsAny<T>(this T value, IEnumerable<T> candidates) => candidates.Contains(value);

        public static bool Empty<T>(this IEnumerable<T> items) => !items.Any();

        public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }

        public static bool IsInRange(this int value, int min, int max) => min <= value && value <= max;

        public static IEnumerable<string> ToLines(this string text) => text.Replace("\r\n", "\n").Split('\n');

        /// <summary>
        /// A file path as shown to the user: relative to the current folder when it lies inside it,
        /// or only the file name with <paramref name="nameOnly"/>.
        /// </summary>
        public static string? DP(this string? path, bool nameOnly = false)
        {
            if (path.IsNullOrWhiteSpace())
            {
                return path;
            }
            if (nameOnly)
            {
                return Path.GetFileName(path);
            }
            var relative = Path.GetRelativePath(Environment.CurrentDirectory, path!);
            return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? path : relative;
        }
    }
}

namespace CaltaTor.Common
{
    public static class Feature
    {
        /// <summary>The version of this library.</summary>
        public static string GetVersion() => typeof(Feature).Assembly.GetName().Version!.ToString(3);
    }
}
