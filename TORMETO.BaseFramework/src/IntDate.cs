/*
 * Value type that stores a calendar date as a yyyyMMdd integer, with 0 reserved for no date. Every
 * non-zero value is checked in the constructor by parsing it into a DateTime, so a constructed
 * IntDate is either Empty or a real date. Equality and ordering compare the raw integer, which
 * sorts correctly because year, month and day sit in fixed decimal places; Empty sorts before
 * every date. Conversion to DateTime, formatting and Japanese-era output all go through
 * ToDateTime, which throws on the empty value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// yyyyMMdd 形式の整数で表す日付です。0 は日付なし（<see cref="Empty"/>）です。
    /// </summary>
    [Serializable]
    public struct IntDate : IEquatable<IntDate>
    {
        /// <summary>
        /// 日付なし
        /// </summary>
        public static readonly IntDate Empty = new IntDate(0);

        /// <summary>
        /// 元号の開始日と名前（新しい順）
        /// </summary>
        private static readonly Tuple<DateTime, string>[] s_Eras =
        {
            Tuple.Create(new DateTime(2019, 5, 1), "令和"),
            Tuple.Create(new DateTime(1989, 1, 8), "平成"),
            Tuple.Create(new DateTime(1926, 12, 25), "昭和"),
            Tuple.Create(new DateTime(1912, 7, 30), "大正"),
            Tuple.Create(new DateTime(1868, 9, 8), "明治"),
        };

        /// <summary>
        /// Zero is both the struct's default and Empty, so default(IntDate) means no date.
        /// </summary>
        private readonly int m_Value;

        /// <summary>
        /// yyyyMMdd 形式の整数から日付を作成します（0 は日付なし）。
        /// </summary>
        public IntDate(int value)
        {
            // ToDateTime is called only to validate the value. An impossible day such as 20240230
            // throws ArgumentOutOfRangeException, so no IntDate is made, and the parsed DateTime
            // is thrown away.
            if (value != 0)
            {
                ToDateTime(value);
            }
            m_Value = value;
        }

        /// <summary>
        /// 年月日から日付を作成します。
        /// </summary>
        public IntDate(int year, int month, int day)
            : this(year * 10000 + month * 100 + day)
        {
        }

        /// <summary>整数から日付へ変換します。</summary>
        public static implicit operator IntDate(int value) => new IntDate(value);

        /// <summary>日付から yyyyMMdd 形式の整数へ変換します。</summary>
        public static explicit operator int(IntDate value) => value.m_Value;

        /// <summary>DateTime の日付部分から日付を作成します。</summary>
        public static explicit operator IntDate(DateTime value) => new IntDate(value.Year, value.Month, value.Day);

        /// <summary>日付を DateTime へ変換します（日付なしは変換できません）。</summary>
        public static explicit operator DateTime(IntDate value) => ToDateTime(value.m_Value);

        /// <summary>日付と DateTime の差を返します。</summary>
        public static TimeSpan operator -(IntDate left, DateTime right) => (DateTime)left - right;

        /// <summary>等しいかどうか</summary>
        public static bool operator ==(IntDate left, IntDate right) => left.m_Value == right.m_Value;

        /// <summary>等しくないかどうか</summary>
        public static bool operator !=(IntDate left, IntDate right) => left.m_Value != right.m_Value;

        /// <summary>左が前の日付かどうか</summary>
        public static bool operator <(IntDate left, IntDate right) => left.m_Value < right.m_Value;

        /// <summary>左が後の日付かどうか</summary>
        public static bool operator >(IntDate left, IntDate right) => left.m_Value > right.m_Value;

        /// <inheritdoc/>
        public bool Equals(IntDate other) => m_Value == other.m_Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is IntDate other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => m_Value;

        /// <summary>
        /// yyyy/MM/dd 形式の文字列を返します（日付なしは空文字）。
        /// </summary>
        public override string ToString()
        {
            // Uses the Gregorian slash form, so 20240401 prints as 2024/04/01 and Empty prints as
            // the empty string.
            return ToDisplayString(KoyomiMode.Seireki, IntDateDisplayStyle.Slash);
        }

        /// <summary>
        /// 暦と表示形式に従った文字列を返します（日付なしは空文字）。
        /// </summary>
        public string ToDisplayString(KoyomiMode koyomi, IntDateDisplayStyle style)
        {
            // Empty is handled before any conversion, because ToDateTime would throw for it.
            if (m_Value == 0)
            {
                return string.Empty;
            }
            var kanji = style == IntDateDisplayStyle.Kanji;
            // For 20240401, the Wareki slash form gives the era name followed by 06/04/01.
            // Gregorian output uses InvariantCulture, so the year stays Gregorian whatever the
            // thread culture is.
            return koyomi == KoyomiMode.Wareki
                ? ToWarekiString(kanji ? "ggy年M月d日" : "ggyy/MM/dd")
                : ((DateTime)this).ToString(kanji ? "yyyy年M月d日" : "yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 和暦の文字列を返します。書式は gg（元号）、yy/y（年）、MM/M（月）、dd/d（日）を置き換えます。
        /// </summary>
        public string ToWarekiString(string format)
        {
            // Converting first makes Empty throw InvalidOperationException here, before any era
            // lookup.
            var date = (DateTime)this;
            // The eras are ordered newest first, so the first era whose start date is on or before
            // the date is the right one; dates before 1868-09-08 match none and throw.
            var era = s_Eras.FirstOrDefault(e => e.Item1 <= date)
                ?? throw new ArgumentOutOfRangeException(nameof(IntDate), "明治より前の日付は和暦にできません。");
            // The era's start year counts as year 1: in 2024, with the era starting in 2019, the
            // year is 2024 - 2019 + 1 = 6.
            var year = date.Year - era.Item1.Year + 1;
            // Each alternative tries its two-letter token first, so yy is taken as a single token
            // and yyyy becomes two yy tokens (0606); characters that match no token pass through
            // unchanged.
            return Regex.Replace(format, "gg?|yy?|MM?|dd?", m =>
            {
                switch (m.Value)
                {
                    case "g":
                    case "gg": return era.Item2;
                    case "yy": return year.ToString("00");
                    case "y": return year.ToString();
                    case "MM": return date.Month.ToString("00");
                    case "M": return date.Month.ToString();
                    case "dd": return date.Day.ToString("00");
                    // Only a single d can reach this branch, since every other possible match is
                    // handled above.
                    default: return date.Day.ToString();
                }
            });
        }

        private static DateTime ToDateTime(int value)
        {
            if (value == 0)
            {
                throw new InvalidOperationException("日付なしの IntDate は DateTime に変換できません。");
            }
            // Padding to eight digits keeps a year below 1000 parseable. Values longer than eight
            // digits, negative values and days that do not exist fail the exact parse; for
            // example, 20230229 fails because 2023 is not a leap year.
            if (!DateTime.TryParseExact(value.ToString("00000000"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "yyyyMMdd 形式の正しい日付ではありません。");
            }
            return date;
        }
    }
}
