using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Babel.Android.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether the path ends in one of the extensions (".mp3" or "mp3"), ignoring case.
        /// </summary>
        public static bool HasExtension(this string path, string[] extensions)
        {
            var extension = Path.GetExtension(path ?? "").TrimStart('.');
            return extension.Length > 0 && extensions.Any(e => string.Equals(e.TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<string> SplitByLength(this string s, int length)
        {
            for (var i = 0; i < s.Length; i += length)
                yield return s.Substring(i, Math.Min(length, s.Length - i));
        }

        public static string ToUpperFirstLetter(this string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s.Substring(1);
        }

        /// <summary>
        /// The first letter in upper case, "#" for an empty string.
        /// </summary>
        public static string GetUpperFirstLetter(this string s)
        {
            return string.IsNullOrEmpty(s) ? "#" : char.ToUpper(s[0], CultureInfo.CurrentCulture).ToString();
        }
    }
}
