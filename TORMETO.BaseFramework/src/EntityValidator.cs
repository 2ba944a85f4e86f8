/*
 * Static guard checks for entity fields. Each check returns silently on success and throws
 * TormetoBEException, or its regex subclass, with the caption and a tag, so a caller running
 * several checks stops at the first rule that fails. Most checks let a null value pass and leave
 * null detection to CheckNull, which must run first when a field is required. CheckEnum is the
 * exception and fails on null. CheckLengthRange and CheckNumber take no caption: they pass null as
 * the caption and the checked value itself as the tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// ビジネスエンティティの項目を検証します。検証エラーは <see cref="TormetoBEException"/> で送出します。
    /// </summary>
    public static class EntityValidator
    {
        /// <summary>
        /// 値が設定されているか検証します（DateTime は MinValue を未設定とみなします）。
        /// </summary>
        public static void CheckNull(object value, string caption, object tag)
        {
            // DateTime.MinValue counts as unset because it equals default(DateTime); a boxed
            // DateTime with any other value passes.
            if (value == null || (value is DateTime time && time == DateTime.MinValue))
            {
                throw new TormetoBEException(caption, $"{caption} を入力してください。", tag);
            }
        }

        /// <summary>
        /// 文字列が空でないか検証します。
        /// </summary>
        public static void CheckEmpty(string value, string caption, object tag)
        {
            // Only the empty string fails; null passes, and so does text made only of whitespace.
            if (value != null && value.Length == 0)
            {
                throw new TormetoBEException(caption, $"{caption} を空にすることはできません。", tag);
            }
        }

        /// <summary>
        /// 文字列が最大文字数以内か検証します。
        /// </summary>
        public static void CheckLength(string value, int maxLength, string caption, object tag)
        {
            // Length counts UTF-16 code units, so a character outside the BMP counts as two; with
            // maxLength 10, an 11-unit string throws and a 10-unit one passes.
            if (value != null && maxLength < value.Length)
            {
                throw new TormetoBEException(caption, $"{caption} は {maxLength} 文字以内で入力してください。", tag);
            }
        }

        /// <summary>
        /// 文字列の文字数が範囲内か検証します。
        /// </summary>
        public static void CheckLengthRange(string value, int minLength, int maxLength)
        {
            // Both bounds are inclusive: with minLength 4 and maxLength 8, lengths 4 through 8
            // pass, while 3 or 9 throws.
            if (value != null && (value.Length < minLength || maxLength < value.Length))
            {
                throw new TormetoBEException(null, $"{minLength} 文字以上 {maxLength} 文字以内で入力してください。", value);
            }
        }

        /// <summary>
        /// 文字列が数字だけか検証します。
        /// </summary>
        public static void CheckNumber(string value)
        {
            // Only ASCII 0 to 9 are accepted, so full-width digits, signs and decimal points fail;
            // the empty string passes because All is true when there are no characters.
            if (value != null && !value.All(c => '0' <= c && c <= '9'))
            {
                throw new TormetoBEException(null, "数字で入力してください。", value);
            }
        }

        /// <summary>
        /// コレクションの件数が範囲内か検証します。
        /// </summary>
        public static void CheckCollectionCount<T>(ICollection<T> value, int minCount, int? maxCount, string caption, object tag)
        {
            // A null maxCount means no upper limit; with minCount 1 and maxCount 3, counts 1 to 3
            // pass, and the message then names both bounds.
            if (value != null && (value.Count < minCount || (maxCount.HasValue && maxCount.Value < value.Count)))
            {
                var range = maxCount.HasValue ? $"{minCount} 件以上 {maxCount} 件以下" : $"{minCount} 件以上";
                throw new TormetoBEException(caption, $"{caption} は {range} で指定してください。", tag);
            }
        }

        /// <summary>
        /// 文字列が半角文字だけか検証します。
        /// </summary>
        public static void CheckHarfCharacters(string value, string caption, object tag)
        {
            // The check allows printable ASCII from space to tilde and the half-width katakana
            // block U+FF61 to U+FF9F; tabs, newlines and all full-width characters fail.
            if (value != null && !value.All(c => (' ' <= c && c <= '~') || ('\uFF61' <= c && c <= '\uFF9F')))
            {
                throw new TormetoBEException(caption, $"{caption} は半角文字で入力してください。", tag);
            }
        }

        /// <summary>
        /// 文字列が正規表現に合うか検証します。
        /// </summary>
        public static void CheckStringByRegex(string value, string pattern, string caption, object tag)
        {
            // Regex.IsMatch succeeds on a match anywhere in the value, so the pattern needs its
            // own ^ and $ anchors to test the whole string; the failed pattern is carried in the
            // exception's Regex property.
            if (value != null && !Regex.IsMatch(value, pattern))
            {
                throw new TormetoBEStringRegexException(caption, $"{caption} の形式が正しくありません。", tag, pattern);
            }
        }

        /// <summary>
        /// 値が列挙型に定義されているか検証します。
        /// </summary>
        public static void CheckEnum(object value, Type enumType, string caption, object tag)
        {
            // Unlike the other checks, null fails here. A string value is checked as a member
            // name, and a value of another enum type or of an integer type other than the enum's
            // underlying type makes Enum.IsDefined throw ArgumentException instead of
            // TormetoBEException.
            if (value == null || !Enum.IsDefined(enumType, value))
            {
                throw new TormetoBEException(caption, $"{caption} に不正な値 [{value}] が指定されています。", tag);
            }
        }
    }
}
