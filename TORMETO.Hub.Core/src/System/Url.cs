using System;
using System.Text;

namespace System
{
    /// <summary>
    /// URLを操作するためのユーティリティ
    /// </summary>
    public static class Url
    {
        /// <summary>
        /// ベース URL に相対 URL を結合した文字列を返します。
        /// </summary>
        /// <param name="url">ベース URL</param>
        /// <param name="relatives">結合する相対URL</param>
        /// <returns></returns>
        public static string Combine(string url, params string[] relatives)
        {
            // A null base URL is treated as empty, and its trailing slashes are removed so that
            // each joined part adds exactly one slash.
            var stringBuilder = new StringBuilder(url?.TrimEnd('/') ?? "");

            foreach (var relative in relatives)
            {
                if (!string.IsNullOrEmpty(relative))
                {
                    stringBuilder.Append("/" + relative.Trim('/'));
                }
            }
            return stringBuilder.ToString();
        }
    }
}
