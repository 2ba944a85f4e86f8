/*
 * Finds an installed product's home folder in the local machine registry, then merges the
 * application config XML files found for it into one flat lookup table. Read first loads the copy
 * in the Bin folder, then the per-edition copy under the common application data folder. A key in
 * the second file replaces the same key from the first. Get answers later queries from that table
 * without reading the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace EDocConvert
{
    /// <summary>
    /// TORMETO.Application.config の値を読み取るリーダークラス
    /// </summary>
    public class ApplicationConfigReader
    {
        public const string FileName = "TORMETO.Application.config";

        /// <summary>
        /// Keys are "section\entry" and are compared case-sensitively; for example, a Section named
        /// Db with an Entry keyed Host is stored as Db\Host.
        /// </summary>
        private readonly Dictionary<string, string> m_Items = new Dictionary<string, string>(StringComparer.Ordinal);

        private ApplicationConfigReader()
        {
        }

        /// <summary>
        /// TORMETO.Application.config の値を読み取る。
        /// </summary>
        public static ApplicationConfigReader Read(string appId, string edition)
        {
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentException("appId を NULL または空にすることはできません。", nameof(appId));
            }
            if (string.IsNullOrEmpty(edition))
            {
                throw new ArgumentException("edition を NULL または空にすることはできません。", nameof(edition));
            }

            var prefix = string.Empty;
            // プロダクトコードからアプリケーション設定ファイルの格納パスを取得する。
            foreach (var registryName in new[] { @"SOFTWARE\PCAOFC\" + appId, @"SOFTWARE\PCAOFC\" + appId + edition })
            {
                // Any exception here, such as calling GetValue on a key that does not exist, is
                // swallowed and the next name is tried.
                try
                {
                    using (var lmKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryName))
                    {
                        prefix = lmKey.GetValue("HOME") as string;
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
            // Only the Bin copy must exist for the product to count as installed; the per-edition
            // copy is optional.
            if (string.IsNullOrEmpty(prefix) || !File.Exists(Path.Combine(prefix, "Bin\\" + FileName)))
            {
                throw new FileNotFoundException("AppId = '" + appId + "', Edition = '" + edition + "' の製品はインストールされていません。");
            }

            var source = new[]
            {
                Path.Combine(prefix, "Bin\\" + FileName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMETO\\" + appId + "\\@" + edition + "\\" + FileName),
            };
            var cfg = new ApplicationConfigReader();
            // Order matters: a later file overwrites entries that have the same section and key,
            // and a repeated entry within one file keeps its last value.
            foreach (var fileName in source)
            {
                // A file that is missing or fails to load adds nothing, and the remaining files
                // are still read.
                try
                {
                    foreach (var secItem in XDocument.Load(fileName).XPathSelectElements("/configuration/Section[@name]"))
                    {
                        var secName = secItem.Attribute("name").Value;
                        if (string.IsNullOrEmpty(secName))
                        {
                            continue;
                        }
                        foreach (var ent in secItem.XPathSelectElements("./Entry[@key]"))
                        {
                            var key = ent.Attribute("key").Value;
                            var val = ent.Value;
                            cfg.m_Items[secName + "\\" + key] = val;
                        }
                    }
                }
                catch
                {
                }
            }
            return cfg;
        }

        /// <summary>
        /// TORMETO.Application.config から値を読み取る。
        /// </summary>
        /// <param name="section">セクション名</param>
        /// <param name="entry">エントリ名</param>
        /// <param name="defaultValue">未定義の時に返す値。既定値は空文字列</param>
        /// <returns>エントリの値</returns>
        public string Get(string section, string entry, string defaultValue = "")
        {
            string value;
            // Builds the same composite key as Read; a missing pair returns defaultValue, while a
            // stored empty value comes back as empty.
            if (!this.m_Items.TryGetValue(section + "\\" + entry, out value))
            {
                return defaultValue;
            }
            return value;
        }
    }
}
