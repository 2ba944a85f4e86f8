/*
 * Reads the client library's settings once, on first access to Settings.Default, from the XML
 * config file beside the assembly. URL patterns are compiled to case-insensitive regexes and at
 * least one is required. The retry counts and log level fall back to defaults when they are absent
 * or cannot be parsed. Any failure makes the constructor throw, which surfaces as a
 * TypeInitializationException on first access.
 */
namespace TORMETO.Hub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// TORMETO Hub クライアントライブラリの設定情報
    /// </summary>
    internal class Settings
    {
        /// <summary>
        /// プロパティ ストアの既定の設定を取得します。
        /// </summary>
        public static Settings Default { get; } = new Settings();

        /// <summary>
        /// 対応するサイトのURLパターンを正規表現で定義したものの配列を取得します。
        /// </summary>
        public Regex[] SitePatterns { get; }

        /// <summary>
        /// HTTP通信の一時的な失敗時にリトライする回数を取得します。
        /// </summary>
        public int MaxHttpRetryCount { get; }

        /// <summary>
        /// HubのInternalError時にリトライする回数を取得します。
        /// </summary>
        public int MaxHubApiInternalErrorRetryCount { get; }

        /// <summary>
        /// Hubの構成ファイルから取得したトレースレベルを取得します。
        /// </summary>
        public LogLevel LogLevel { get; }

        private Settings()
        {
            var list = new List<Regex>();
            // The path is the assembly location with ".config" appended, so Lib.dll is read from
            // Lib.dll.config in the same folder.
            var configFile = Assembly.GetCallingAssembly().Location + ".config";
            if (!File.Exists(configFile))
            {
                throw new FileNotFoundException($"構成ファイル '{configFile}' が見つかりません。");
            }

            try
            {
                var element = XDocument.Load(configFile).XPathSelectElement("/configuration/applicationSettings/TORMETO.Hub.Settings");
                // If the settings section is missing, element is null and the loop sees no
                // patterns, so the empty-list check below throws.
                foreach (var urlPattern in element?.XPathSelectElements("./setting[@name='SitePatterns']/value/ArrayOfString/string") ?? Array.Empty<XElement>())
                {
                    try
                    {
                        var re = new Regex(urlPattern.Value, RegexOptions.IgnoreCase);
                        list.Add(re);
                    }
                    catch (Exception ex)
                    {
                        // Any pattern the Regex constructor rejects stops loading, and the outer
                        // handler rethrows this InvalidOperationException unchanged.
                        throw new InvalidOperationException($"構成ファイル '{configFile}' の SitePatterns の値 '{urlPattern.Value}' は無効なサイトURLパターンです。", ex);
                    }
                }

                if (!list.Any())
                {
                    throw new InvalidOperationException($"構成ファイル '{configFile}' の SitePatterns に有効なサイトURLパターンが定義されていません。");
                }

                SitePatterns = list.ToArray();

                var str = element?.XPathSelectElement("./setting[@name='MaxHttpRetryCount']/value")?.Value;
                // A missing or non-integer value gives 5; for example "abc" gives 5 and "3" gives
                // 3.
                MaxHttpRetryCount = int.TryParse(str, out var maxHttpRetryCount) ? maxHttpRetryCount : 5;

                str = element?.XPathSelectElement("./setting[@name='MaxHubApiInternalErrorRetryCount']/value")?.Value;
                // Falls back to -1 when the value is missing or is not an integer.
                MaxHubApiInternalErrorRetryCount = int.TryParse(str, out var maxHubApiInternalErrorRetryCount) ? maxHubApiInternalErrorRetryCount : -1;

                str = element?.XPathSelectElement("./setting[@name='LogLevel']/value")?.Value;
                // An unrecognised or missing name gives the enum's default value.
                LogLevel = Enum.TryParse<LogLevel>(str, out var logLevel) ? logLevel : default(LogLevel);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, such as malformed XML or an unreadable file, are wrapped in an
                // IOException that names the file.
                throw new IOException($"構成ファイル '{configFile}' の読み込み中にエラーが発生しました。", ex);
            }
        }
    }
}
