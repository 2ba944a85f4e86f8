/*
 * Compares names loosely for Japanese text. Both values are stripped of whitespace and mapped
 * through the Windows LCMapStringW call to lowercase, hiragana and full-width forms, then compared
 * ordinally ignoring case.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.InteropServices;

namespace EDocConvert
{
    public static class NameMatcher
    {
        public static bool IsMatch(string value1, string value2)
        {
            value1 = NormalizeToNameMatch(value1);
            value2 = NormalizeToNameMatch(value2);
            return string.Equals(value1, value2, StringComparison.OrdinalIgnoreCase);
        }

        public static string NormalizeToNameMatch(string value)
        {
            // 半角/全角同一視、大文字小文字同一視、ひらがなカタカナ同一視、空白無視
            value = Regex.Replace(value ?? string.Empty, @"\s", string.Empty);
            // The mapped text is written into a buffer of the source length filled with '\0', and
            // the trailing '\0' characters are trimmed from the result; a null value is treated as
            // empty.
            var sortKey = new string('\0', value.Length);
            var culture = CultureInfo.GetCultureInfo("ja-JP");
            // For example, half-width "ｱ イ" loses its space, becomes full-width and then hiragana,
            // giving "あい", so it matches both "アイ" and "あい".
            MapFlags flags = MapFlags.LCMAP_LOWERCASE | MapFlags.LCMAP_HIRAGANA | MapFlags.LCMAP_FULLWIDTH;
            var sortKeyLength = LCMapStringW(culture.LCID, flags, value, value.Length, sortKey, sortKey.Length);
            return sortKey.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Bit values of Win32 LCMapString flags; members are combined with | as in
        /// NormalizeToNameMatch.
        /// </summary>
        private enum MapFlags : uint
        {
            NORM_IGNORECASE = 0x1,
            NORM_IGNORENONSPACE = 0x2,
            NORM_IGNORESYMBOLS = 0x4,
            LCMAP_LOWERCASE = 0x100,
            LCMAP_UPPERCASE = 0x200,
            LCMAP_SORTKEY = 0x400,
            SORT_STRINGSORT = 0x1000,
            NORM_IGNOREKANATYPE = 0x10000,
            NORM_IGNOREWIDTH = 0x20000,
            LCMAP_HIRAGANA = 0x100000,
            LCMAP_KATAKANA = 0x200000,
            LCMAP_HALFWIDTH = 0x400000,
            LCMAP_FULLWIDTH = 0x800000,
            LCMAP_LINGUISTIC_CASING = 0x1000000,
            LCMAP_SIMPLIFIED_CHINESE = 0x2000000,
            LCMAP_TRADITIONAL_CHINESE = 0x4000000,
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int LCMapStringW(
            int Locale,
            MapFlags mapFlags,
            [MarshalAs(UnmanagedType.LPWStr)] String lpSrcStr,
            int cchSrc,
            [MarshalAs(UnmanagedType.LPWStr)] String lpDestStr,
            int cchDest);
    }
}
