using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 文字列の暗号化と復号化を行います。
    /// </summary>
    public static class CryptManager
    {
        /// <summary>
        /// 鍵を省略したときに使う、このプロジェクト共通の鍵
        /// </summary>
        private const string DefaultKey = "TORMETO.BaseFramework/EDocConvert";

        /// <summary>
        /// 文字列を TripleDES で暗号化し、Base64 文字列で返します。
        /// </summary>
        /// <param name="value">平文</param>
        /// <param name="key">鍵（null の場合はプロジェクト共通の鍵）</param>
        public static string EncryptTripleDES(string value, string key = null)
        {
            using (var des = CreateTripleDES(key))
            using (var encryptor = des.CreateEncryptor())
            {
                // Text is UTF-8 in both directions. Decryption only succeeds with the same key
                // string used for encryption.
                var plain = Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// <see cref="EncryptTripleDES"/> で暗号化した Base64 文字列を復号化します。
        /// </summary>
        /// <param name="value">暗号文</param>
        /// <param name="key">鍵（null の場合はプロジェクト共通の鍵）</param>
        public static string DecryptTripleDES(string value, string key = null)
        {
            using (var des = CreateTripleDES(key))
            using (var decryptor = des.CreateDecryptor())
            {
                // Input that is not Base64 throws FormatException before any decryption starts.
                var cipher = Convert.FromBase64String(value);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// 文字列を UTF-8 の Base64 文字列にします。
        /// </summary>
        public static string EncodeBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// 鍵文字列の SHA-256 から鍵（24 バイト）と IV（8 バイト）を作ります。
        /// </summary>
        private static TripleDES CreateTripleDES(string key)
        {
            // One SHA-256 hash of the key string gives 32 bytes. The first 24 become the TripleDES
            // key and the last 8 the IV, so the same key string always yields the same IV.
            byte[] hash;
            using (var sha256 = SHA256.Create())
            {
                // Only null falls back to DefaultKey. An empty string is hashed as given.
                hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(key ?? DefaultKey));
            }
            var des = TripleDES.Create();
            des.Key = hash.Take(24).ToArray();
            des.IV = hash.Skip(24).ToArray();
            return des;
        }
    }
}
