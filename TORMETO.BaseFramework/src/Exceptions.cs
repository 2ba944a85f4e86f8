/*
 * Exception types for validation failures and file I/O. TormetoBEException carries the field
 * caption and a tag along with the message, and TormetoBEStringRegexException adds the pattern
 * that did not match. TormetoFileIOException wraps an inner exception as an IOException, so
 * IOException handlers also catch it.
 */
using System;
using System.IO;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// ビジネスエンティティの検証エラーを表す例外です。
    /// </summary>
    [Serializable]
    public class TormetoBEException : Exception
    {
        /// <summary>
        /// 項目名、メッセージ、検証した値を指定して例外を作成します。
        /// </summary>
        public TormetoBEException(string caption, string message, object tag)
            : base(message)
        {
            // Caption and Tag may be null; validators that have no caption pass null and put the
            // checked value in Tag.
            Caption = caption;
            Tag = tag;
        }

        /// <summary>項目名</summary>
        public string Caption { get; }

        /// <summary>検証した値などの付加情報</summary>
        public object Tag { get; }
    }

    /// <summary>
    /// 文字列が正規表現に合わないことを表す検証エラーです。
    /// </summary>
    [Serializable]
    public class TormetoBEStringRegexException : TormetoBEException
    {
        /// <summary>
        /// 項目名、メッセージ、検証した値、正規表現を指定して例外を作成します。
        /// </summary>
        public TormetoBEStringRegexException(string caption, string message, object tag, string regex)
            : base(caption, message, tag)
        {
            Regex = regex;
        }

        /// <summary>正規表現</summary>
        public string Regex { get; }
    }

    /// <summary>
    /// ファイル入出力のエラーを表す例外です。
    /// </summary>
    [Serializable]
    public class TormetoFileIOException : IOException
    {
        /// <summary>
        /// メッセージと元の例外を指定して例外を作成します。
        /// </summary>
        public TormetoFileIOException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
