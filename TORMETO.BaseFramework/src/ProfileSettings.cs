/*
 * Reads a Section/Entry XML settings file into a tree of lookups that never fail for missing data.
 * The constructor loads the root element, or an empty configuration root when the file does not
 * exist. Sections[name] finds the first matching Section element. That section's Entries[key]
 * finds the first matching Entry element and wraps its text in a ProfileEntry. A missing section
 * or entry gives a ProfileEntry holding null, so the typed getters fall back to their defaults.
 * Each indexer call searches the XML again and builds new wrapper objects; nothing is cached.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 環境設定ファイル（<c>CommonProfile.config</c>、<c>TORMETO.Application.config</c> など）を読み取ります。
    /// </summary>
    /// <remarks>
    /// ファイルは <see cref="ApplicationConfigReader"/> と同じ形式の XML です。ファイル、セクション、エントリが無い場合は値の無いエントリとして扱います。
    /// <code>
    /// &lt;configuration&gt;
    ///   &lt;Section name="ServiceManager"&gt;
    ///     &lt;Entry key="NetworkAvailableTimeout"&gt;10&lt;/Entry&gt;
    ///   &lt;/Section&gt;
    /// &lt;/configuration&gt;
    /// </code>
    /// </remarks>
    public class ProfileSettings : IDisposable
    {
        /// <summary>
        /// Root of the loaded XML. The Sections lookup reads this field at call time, so after
        /// Dispose sets it to null, every lookup yields entries without values.
        /// </summary>
        private XElement m_Root;

        /// <summary>
        /// 環境設定ファイルを読み込みます。
        /// </summary>
        /// <param name="path">環境設定ファイルのパス。</param>
        public ProfileSettings(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException($"{nameof(path)} を NULL または空にすることはできません。", nameof(path));

            // A missing file is not an error: an empty configuration root makes every section and
            // entry lookup come back empty. A file that exists but is not well-formed XML still
            // throws from XDocument.Load.
            m_Root = File.Exists(path) ? XDocument.Load(path).Root : new XElement("configuration");
            // The lambda reads m_Root each time it runs, so it sees the null set by Dispose. When
            // several Section elements share a name, only the first counts, and a Section without
            // a name attribute never matches.
            Sections = new ProfileCollection<ProfileSection>(name => new ProfileSection(
                m_Root?.Elements("Section").FirstOrDefault(x => (string)x.Attribute("name") == name)));
        }

        /// <summary>
        /// アプリケーションの共通アプリケーション データ フォルダーにある <c>CommonProfile.config</c> を読み込みます。
        /// </summary>
        /// <param name="appId">アプリケーション識別ID。</param>
        public static ProfileSettings CreateCustomCommonProfile(string appId)
        {
            if (string.IsNullOrEmpty(appId)) throw new ArgumentException($"{nameof(appId)} を NULL または空にすることはできません。", nameof(appId));

            // GetCustomAppDataPath creates the TORMETO\[appId] folder under CommonApplicationData
            // if it is missing, so this call can create a directory even when no
            // CommonProfile.config exists yet.
            return new ProfileSettings(Path.Combine(Tool.GetCustomAppDataPath(appId, Environment.SpecialFolder.CommonApplicationData), "CommonProfile.config"));
        }

        /// <summary>
        /// セクションを名前で取得します。
        /// </summary>
        public ProfileCollection<ProfileSection> Sections { get; }

        /// <summary>
        /// 読み込んだ設定を破棄します。
        /// </summary>
        public void Dispose()
        {
            // Only the reference is dropped. Later lookups through Sections still work but behave
            // as if the file were empty.
            m_Root = null;
        }
    }

    /// <summary>
    /// 名前で引く環境設定の要素の集まりです。
    /// </summary>
    /// <typeparam name="T">要素の型。</typeparam>
    public class ProfileCollection<T>
    {
        /// <summary>
        /// Turns a name into an element. It is supplied by the owner (ProfileSettings or
        /// ProfileSection) and does the search on every indexer call.
        /// </summary>
        private readonly Func<string, T> m_Find;

        internal ProfileCollection(Func<string, T> find)
        {
            m_Find = find;
        }

        /// <summary>
        /// 指定した名前の要素を取得します。無い場合は値の無い要素を返します。
        /// </summary>
        /// <param name="name">名前。</param>
        public T this[string name] => m_Find(name);
    }

    /// <summary>
    /// 環境設定ファイルのセクションです。
    /// </summary>
    public class ProfileSection
    {
        internal ProfileSection(XElement element)
        {
            // A null element (section not found) makes the whole chain yield null, so every entry
            // is valueless. The string cast of an Entry element takes its text content, e.g. "10"
            // for the sample in the remarks.
            Entries = new ProfileCollection<ProfileEntry>(name => new ProfileEntry(
                (string)element?.Elements("Entry").FirstOrDefault(x => (string)x.Attribute("key") == name)));
        }

        /// <summary>
        /// エントリを名前で取得します。
        /// </summary>
        public ProfileCollection<ProfileEntry> Entries { get; }
    }

    /// <summary>
    /// 環境設定ファイルのエントリです。
    /// </summary>
    public class ProfileEntry
    {
        /// <summary>
        /// Raw entry text, or null when the section or entry was not found. GetBool uses
        /// bool.TryParse, so "True" and "true" parse and "1" gives the default; GetInt turns "10"
        /// into 10 and gives the default for "10.5" or out-of-range numbers.
        /// </summary>
        private readonly string m_Value;

        internal ProfileEntry(string value)
        {
            m_Value = value;
        }

        /// <summary>
        /// 値を文字列で取得します。エントリが無い場合は null。
        /// </summary>
        public string GetString() => m_Value;

        /// <summary>
        /// 値を真偽値で取得します。
        /// </summary>
        /// <param name="defaultValue">エントリが無いか、真偽値でない場合の値。</param>
        public bool GetBool(bool defaultValue) => bool.TryParse(m_Value, out var value) ? value : defaultValue;

        /// <summary>
        /// 値を整数で取得します。
        /// </summary>
        /// <param name="defaultValue">エントリが無いか、整数でない場合の値。</param>
        public int GetInt(int defaultValue) => int.TryParse(m_Value, out var value) ? value : defaultValue;

        /// <summary>
        /// 値を列挙型（名前または数値）で取得します。エントリが無い場合は null（複数の設定ファイルを重ねるとき、前のファイルの値を残すため）。
        /// </summary>
        /// <param name="defaultValue">列挙型の名前でも数値でもない場合の値。</param>
        public object GetEnum<T>(T defaultValue) where T : Enum
        {
            // Null rather than defaultValue lets a caller tell "not set" from "set but invalid",
            // e.g. to keep a value read earlier from another file.
            if (string.IsNullOrEmpty(m_Value)) return null;
            // The value is trimmed and matched case-insensitively, and numeric text is accepted
            // too: for an enum with member Two = 2, " two " and "2" both give Two. Text that is
            // neither a name nor a number raises ArgumentException and yields defaultValue, boxed
            // as object.
            try { return (T)Enum.Parse(typeof(T), m_Value.Trim(), true); }
            catch (ArgumentException) { return defaultValue; }
        }
    }
}
