using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// プログラムと同じ場所の環境設定ファイル TORMETO.Application.config の ProgramEnvironment セクションを読み取ります。
    /// </summary>
    public class ApplicationConfigReader : IDisposable
    {
        /// <summary>
        /// 呼び出し元が差し込んだリーダーです。設定されている間は <see cref="FromClient"/> と <see cref="FromServer"/> がこれを返します。
        /// </summary>
        public static ApplicationConfigReader s_ApplicationConfigReader;

        /// <summary>
        /// 環境設定ファイルのパスです。
        /// </summary>
        private readonly string m_FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TORMETO.Application.config");

        /// <summary>
        /// 読み込んだエントリです。
        /// </summary>
        private Dictionary<string, string> m_Entries;

        /// <summary>
        /// ApplicationConfigReader クラスのインスタンスを初期化します。
        /// </summary>
        protected ApplicationConfigReader()
        {
        }

        /// <summary>
        /// クライアントの環境設定を読み取るリーダーを返します。
        /// </summary>
        /// <returns>差し込まれたリーダー、またはプログラムの環境設定ファイルのリーダー。</returns>
        public static ApplicationConfigReader FromClient()
        {
            // When no reader is set, each call makes a new reader, and each new reader loads the
            // file again on its first lookup.
            return s_ApplicationConfigReader ?? new ApplicationConfigReader();
        }

        /// <summary>
        /// アプリケーション サーバーの環境設定を読み取るリーダーを返します。
        /// </summary>
        /// <param name="allowTransactionValue">トランザクション中の値を許可するかどうか。このフレームワークはトランザクション中の値を持たないため、常に環境設定ファイルを読みます。</param>
        /// <returns>差し込まれたリーダー、またはプログラムの環境設定ファイルのリーダー。</returns>
        public static ApplicationConfigReader FromServer(bool allowTransactionValue)
        {
            return FromClient();
        }

        /// <summary>
        /// アプリケーション識別IDを取得します。
        /// </summary>
        /// <exception cref="FileNotFoundException">環境設定ファイルが無い場合。</exception>
        public virtual string AppId => GetEntry("AppId");

        /// <summary>
        /// エディション（アプリケーション別名）を取得します。
        /// </summary>
        public string AppAlias => GetEntry("AppAlias");

        /// <summary>
        /// SaaS データベース クライアントの種類を取得します。指定が無い場合は <see cref="SaasClientType.Saas2"/> です。
        /// </summary>
        public SaasClientType SaasClientType => Enum.TryParse(GetEntry("SaasClientType"), out SaasClientType type) ? type : SaasClientType.Saas2;

        /// <summary>
        /// ProgramEnvironment セクションのエントリの値を返します。
        /// </summary>
        /// <param name="key">エントリ名。</param>
        /// <returns>エントリの値。無い場合は null。</returns>
        internal string GetEntry(string key)
        {
            // The file is read on the first lookup and cached until Dispose. A missing file throws
            // FileNotFoundException from every property that reads an entry, not only from AppId.
            if (m_Entries == null)
            {
                if (!File.Exists(m_FileName))
                    throw new FileNotFoundException($"環境設定ファイル '{m_FileName}' が見つかりません。", m_FileName);

                // Keys are compared ignoring case, and when a key appears twice the later Entry in
                // the file wins.
                var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Only Entry elements that have a key attribute, inside the Section named
                // ProgramEnvironment, are read. An empty element gives an empty string, not null.
                foreach (var entry in XDocument.Load(m_FileName).XPathSelectElements("/configuration/Section[@name='ProgramEnvironment']/Entry[@key]"))
                    entries[entry.Attribute("key").Value] = entry.Value;
                // The cache is assigned only after the whole file has parsed, so a failed load
                // leaves it null and the next lookup tries again.
                m_Entries = entries;
            }
            // An unknown key gives null. SaasClientType then falls back to Saas2, because
            // Enum.TryParse fails on null.
            return m_Entries.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// 読み込んだ値を破棄します。
        /// </summary>
        public void Dispose()
        {
            // Only the cache is dropped, so the next lookup reads the file again.
            m_Entries = null;
        }
    }

    /// <summary>
    /// SaaS データベース クライアントの種類です。
    /// </summary>
    public enum SaasClientType
    {
        /// <summary>SaasClient (SaasConnection)</summary>
        Saas1,
        /// <summary>SaasClient2 (Saas2Connection)</summary>
        Saas2,
    }
}
