/*
 * Reads the product customisation file placed beside the program. The constructor loads it once
 * and exposes the registry key and the service message caption as read-only values. Callers can
 * check Exists first, since loading a missing file throws.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// プログラムと同じフォルダーにある <c>TORMETO.AppCustomSettings.config</c>（製品別のカスタマイズ設定）を読み取ります。
    /// </summary>
    /// <remarks>
    /// 形式: <c>&lt;AppCustomSettings&gt;&lt;BaseRegistryKey&gt;…&lt;/BaseRegistryKey&gt;&lt;ServiceMessageCaption&gt;…&lt;/ServiceMessageCaption&gt;&lt;/AppCustomSettings&gt;</c>
    /// </remarks>
    public class AppCustomSettings
    {
        /// <summary>
        /// 設定ファイル名。
        /// </summary>
        public const string FileName = "TORMETO.AppCustomSettings.config";

        /// <summary>
        /// Resolved against the application base directory, not the current working directory.
        /// </summary>
        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

        /// <summary>
        /// 設定ファイルがあるかどうかを返します。
        /// </summary>
        public static bool Exists() => File.Exists(FilePath);

        /// <summary>
        /// 設定ファイルを読み込みます。
        /// </summary>
        public AppCustomSettings()
        {
            var root = XDocument.Load(FilePath).Root;
            // A missing element casts to null instead of throwing, so either property may be null.
            BaseRegistryKey = (string)root.Element("BaseRegistryKey");
            ServiceMessageCaption = (string)root.Element("ServiceMessageCaption");
        }

        /// <summary>
        /// 製品が使うレジストリ キー（<c>SOFTWARE\</c> の下）を取得します。
        /// </summary>
        public string BaseRegistryKey { get; }

        /// <summary>
        /// サービス認証のメッセージ ボックスのキャプションを取得します。
        /// </summary>
        public string ServiceMessageCaption { get; }
    }
}
