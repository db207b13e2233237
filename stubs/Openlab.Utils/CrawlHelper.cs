/*
 * Stand-in for the text helpers of the outside utility library Openlab.Utils, which cannot be had.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Openlab.Utils.Html
{
    public static class CrawlHelper
    {
        /// <summary>
        /// The text between the first begin marker and the next end marker; false when either is
        /// missing.
        /// </summary>
        public static bool TrySubString(string s, string begin, string end, out string result)
        {
            result = null;
            int start = string.IsNullOrEmpty(s) ? -1 : s.IndexOf(begin, StringComparison.Ordinal);
            if (start < 0)
            {
                return false;
            }
            start += begin.Length;
            int stop = s.IndexOf(end, start, StringComparison.Ordinal);
            if (stop < 0)
            {
                return false;
            }
            result = s.Substring(start, stop - start);
            return true;
        }

        /// <summary>
        /// The text cut to at most length characters.
        /// </summary>
        public static string SubString(string s, int length)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            return s.Length > length ? s.Substring(0, length) : s;
        }

        /// <summary>
        /// The text without HTML tags and line breaks.
        /// </summary>
        public static string Filter1(string s)
        {
            return Regex.Replace(s ?? string.Empty, @"<[^>]*>|[\r\n\t]", string.Empty);
        }

        public static bool ContainsString(string s, string part)
        {
            return !string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(part)
                && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsString(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns \uXXXX escapes into the characters they stand for.
        /// </summary>
        public static string ConvertUnionToGB2312(string s)
        {
            return Regex.Replace(s, @"\\u([0-9a-fA-F]{4})",
                m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString());
        }
    }
}
