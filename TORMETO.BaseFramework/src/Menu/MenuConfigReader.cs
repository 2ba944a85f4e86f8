/*
 * Reads the menu configuration XML into a MenuConfig: the Application element's Caption and
 * Graphics, and a case-insensitive map from each Edition's AppAlias to its caption. The file is
 * loaded again on every LoadApplicationInfo call. ApplicationCaption appends the edition caption
 * for the current ApplicationAliasName when the map holds a non-empty one. For example, alias sql
 * matches an Edition with AppAlias SQL, giving Caption, a space, then the edition name. IsMulti,
 * SetupMode and ApplicationAliasName are not filled by the reader and are left for the caller to
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace TORMETO.BaseFramework.Menu
{
    /// <summary>
    /// メニュー構成ファイル（<c>TORMETO.Menu.config</c>）を読み取ります。
    /// </summary>
    /// <remarks>
    /// ファイルは次の形式の XML です。Graphics はファイルのフォルダーからの相対パスです。
    /// <code>
    /// &lt;MenuConfig&gt;
    ///   &lt;Application Caption="TORMETO 会計" Graphics="App.ico"&gt;
    ///     &lt;Edition AppAlias="SQL" Caption="SQL 版" /&gt;
    ///   &lt;/Application&gt;
    /// &lt;/MenuConfig&gt;
    /// </code>
    /// </remarks>
    public class MenuConfigReader
    {
        /// <summary>
        /// メニュー構成ファイルのパス
        /// </summary>
        private readonly string m_FileName;

        /// <summary>
        /// メニュー構成ファイルを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="fileName">メニュー構成ファイルのパス</param>
        public MenuConfigReader(string fileName)
        {
            // Only null or empty is rejected here; a missing or unreadable file shows up later,
            // when XDocument.Load runs.
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentException($"{nameof(fileName)} を NULL または空にすることはできません。", nameof(fileName));

            m_FileName = fileName;
        }

        /// <summary>
        /// アプリケーション情報を読み取ります。
        /// </summary>
        public MenuConfig LoadApplicationInfo()
        {
            // A document without an Application element under its root ends in
            // InvalidDataException naming the file.
            var app = XDocument.Load(m_FileName).Root?.Element("Application")
                ?? throw new InvalidDataException($"メニュー構成ファイル '{m_FileName}' に Application 要素がありません。");
            // A relative Graphics value is resolved against the config file's own folder, which is
            // made absolute first so even a bare file name has a directory. An absolute value is
            // kept unchanged, since Path.Combine returns a rooted second part as is, and an empty
            // or missing attribute leaves Graphics null.
            var graphics = (string)app.Attribute("Graphics");
            var config = new MenuConfig
            {
                Caption = (string)app.Attribute("Caption"),
                Graphics = string.IsNullOrEmpty(graphics) ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(m_FileName)), graphics),
            };
            foreach (var edition in app.Elements("Edition"))
            {
                // A missing AppAlias is stored under the empty string, and a repeated alias,
                // matched case-insensitively, overwrites the earlier caption, so the last one
                // wins.
                config.EditionCaptions[(string)edition.Attribute("AppAlias") ?? string.Empty] = (string)edition.Attribute("Caption");
            }
            return config;
        }
    }

    /// <summary>
    /// メニュー構成のアプリケーション名とエディションです。
    /// </summary>
    public partial class MenuConfig
    {
        /// <summary>
        /// アプリケーション名
        /// </summary>
        internal string Caption { get; set; }

        /// <summary>
        /// アプリケーションエイリアスごとのエディション名
        /// </summary>
        internal Dictionary<string, string> EditionCaptions { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// マルチエディションかどうかを取得または設定します。
        /// </summary>
        public bool IsMulti { get; set; }

        /// <summary>
        /// セットアップモードを取得または設定します。
        /// </summary>
        public string SetupMode { get; set; }

        /// <summary>
        /// アプリケーションエイリアスを取得または設定します。
        /// </summary>
        public string ApplicationAliasName { get; set; }

        /// <summary>
        /// アプリケーション名を取得します。アプリケーションエイリアスのエディション名があれば続けて付けます。
        /// </summary>
        public string ApplicationCaption
            => !string.IsNullOrEmpty(ApplicationAliasName) && EditionCaptions.TryGetValue(ApplicationAliasName, out var edition) && !string.IsNullOrEmpty(edition)
                ? Caption + " " + edition
                : Caption;
    }
}
