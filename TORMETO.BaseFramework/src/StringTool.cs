/*
 * String helpers for collation-aware comparison, password salting and hashing, truncation, and
 * hashing a byte range of a stream. Both hash methods format their digest through ToHex as
 * uppercase hexadecimal. CreateSalt and ConvertToPasswordHash work as a pair: the salt produced by
 * one must be stored and passed back to the other to reproduce the same hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 文字列の比較、ハッシュ化などを行います。
    /// </summary>
    public static class StringTool
    {
        /// <summary>
        /// データベースの照合順序に従って文字列を比較します。
        /// </summary>
        public static int Compare(string strA, string strB, DatabaseCollationType collation)
        {
            // Only Japanese_CI_AS ignores case; every other collation compares raw UTF-16 code
            // units, so "a" and "A" differ there. Neither branch applies culture rules.
            return collation == DatabaseCollationType.Japanese_CI_AS
                ? string.Compare(strA, strB, StringComparison.OrdinalIgnoreCase)
                : string.CompareOrdinal(strA, strB);
        }

        /// <summary>
        /// パスワードのハッシュ化に使う 8 バイトの Salt 値を乱数で作成します。
        /// </summary>
        public static byte[] CreateSalt()
        {
            // The length comes from BECommonSystemUser.SaltLength, so the size of the salt stored
            // alongside user records follows that constant.
            var salt = new byte[BECommonSystemUser.SaltLength];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            return salt;
        }

        /// <summary>
        /// パスワードの ASCII バイト列に Salt 値を続けて SHA-512 でハッシュ化し、大文字の 16 進文字列で返します。
        /// </summary>
        public static string ConvertToPasswordHash(string plainPassword, byte[] salt)
        {
            if (salt == null)
            {
                throw new ArgumentNullException(nameof(salt));
            }
            // A null password is hashed as if empty. The bytes are the password first, then the
            // salt; swapping this order would change every stored hash.
            var buffer = Encoding.ASCII.GetBytes(plainPassword ?? string.Empty).Concat(salt).ToArray();
            using (var sha512 = SHA512.Create())
            {
                // A SHA-512 digest is 64 bytes, so the result is always 128 uppercase hex
                // characters.
                return ToHex(sha512.ComputeHash(buffer));
            }
        }

        /// <summary>
        /// 文字列の先頭から指定した文字数までを切り出します。
        /// </summary>
        public static string GetStartSubString(string value, int length)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // A value already within length is returned as is; e.g. "ABCDEF" with length 3 gives
            // "ABC", and with length 10 gives "ABCDEF".
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// ストリームの指定範囲のハッシュ値を大文字の 16 進文字列で返します。
        /// </summary>
        public static string ConvertToHash(HashAlgorithm hasher, Stream stream, long offset, long count)
        {
            // Seeks relative to the start, so the stream must be seekable and the caller's current
            // position is ignored and lost.
            stream.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[81920];
            while (0 < count)
            {
                // Reads at most the 81920-byte buffer or what is left of count, e.g. count 200000
                // gives reads of 81920, 81920 and 36160.
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                // If the stream ends before count bytes are read, the hash covers only the bytes
                // that exist rather than failing.
                if (read == 0)
                {
                    break;
                }
                hasher.TransformBlock(buffer, 0, read, null, 0);
                count -= read;
            }
            // An empty final block finishes the hash so that hasher.Hash becomes available. The
            // hasher is left finalized and is not disposed here.
            hasher.TransformFinalBlock(buffer, 0, 0);
            return ToHex(hasher.Hash);
        }

        private static string ToHex(byte[] bytes)
        {
            // "X2" writes two uppercase digits per byte, e.g. 0x0A becomes "0A".
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
