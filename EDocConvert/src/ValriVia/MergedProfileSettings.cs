/*
 * Reads one setting across several profiles given in order, letting later profiles override
 * earlier ones. Each getter asks every profile for the same section and entry and converts the
 * values. It keeps the last usable one, or falls back to the caller's default when none qualifies.
 * LinkApplication passes the program, common and user profiles in that order.
 */
using TORMETO.BaseFramework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDocConvert.ValriVia
{
    /// <summary>
    /// 環境設定の統合情報を参照するためのクラスです。
    /// </summary>
    class MergedProfileSettings
    {
        /// <summary>
        /// プロファイルを取得する
        /// </summary>
        private ProfileSettings[] Profiles { get; }

        /// <summary>
        /// 環境設定の統合情報を参照するためのクラスのインスタンスを初期化する
        /// </summary>
        /// <param name="profiles">プロファイルのシーケンス</param>
        public MergedProfileSettings(params ProfileSettings[] profiles)
        {
            // The argument order is the override order: the last profile wins.
            Profiles = profiles;
        }

        /// <summary>
        /// プロファイルエントリのシーケンスを取得する
        /// </summary>
        /// <param name="sectionName">セクション名</param>
        /// <param name="entryName">エントリ名</param>
        /// <returns>プロファイルエントリのシーケンス</returns>
        private IEnumerable<ProfileEntry> GetEntries(string sectionName, string entryName)
        {
            // Lazily yields one entry per profile in constructor order; each getter relies on this
            // order to pick the last one.
            return Profiles.Select(profile => profile.Sections[sectionName].Entries[entryName]);
        }

        /// <summary>
        /// 文字列で指定された環境設定情報を読み取ります。
        /// </summary>
        /// <param name="sectionName">セクション名</param>
        /// <param name="entryName">エントリ名</param>
        /// <returns>環境設定に記録された文字列</returns>
        public string GetString(string sectionName, string entryName, string defaultValue = "")
        {
            // Empty values count as unset, so an empty user setting does not hide a program-level
            // value. Example: program "SRV1", common "", user "SRV2" gives "SRV2"; all empty gives
            // defaultValue.
            return GetEntries(sectionName, entryName)
                .Select(entry => entry.GetString())
                .Where(value => !string.IsNullOrEmpty(value))
                .LastOrDefault() ?? defaultValue;
        }

        /// <summary>
        /// TripleDES 暗号化された文字列で指定された環境設定情報を読み取ります。
        /// </summary>
        /// <param name="sectionName">セクション名</param>
        /// <param name="entryName">エントリ名</param>
        /// <returns>（復号化された）環境設定に記録された文字列</returns>
        public string GetStringDecodeByTripleDES(string sectionName, string entryName, string defaultValue = "")
        {
            // Decryption applies to whatever GetString chose, including a non-empty defaultValue;
            // an empty result is returned undecrypted.
            var value = GetString(sectionName, entryName, defaultValue);
            if (!string.IsNullOrEmpty(value)) value = Tool.DecodeByTripleDES(value);
            return value;
        }

        /// <summary>
        /// 列挙型で指定された環境設定情報を読み取ります。
        /// </summary>
        /// <typeparam name="T">列挙型</typeparam>
        /// <param name="sectionName">セクション名</param>
        /// <param name="entryName">エントリ名</param>
        /// <param name="defaultValue">既定値</param>
        /// <returns>環境設定に記録された列挙型の値</returns>
        public T GetEnum<T>(string sectionName, string entryName, T defaultValue) where T : Enum
        {
            // Each entry is converted with defaultValue as its fallback; boxing lets null results
            // be filtered out, and the last remaining value wins.
            return (T)(GetEntries(sectionName, entryName)
                .Select(entry => (object)entry.GetEnum(defaultValue))
                .Where((value) => value != null)
                .LastOrDefault() ?? defaultValue);
        }

        /// <summary>
        /// bool で指定された環境設定情報を読み取ります。
        /// </summary>
        /// <param name="sectionName">セクション名</param>
        /// <param name="entryName">エントリ名</param>
        /// <returns>環境設定に記録された bool の値</returns>
        public bool GetBool(string sectionName, string entryName, bool defaultValue = false)
        {
            // Only entries whose text parses as a bool take part, and the last one wins;
            // bool.TryParse accepts "true" or "False" in any case but not "1". With none, parsed
            // is null and defaultValue is returned.
            var parsed = GetEntries(sectionName, entryName)
                .Select(entry => new { success = bool.TryParse(entry.GetString(), out var value), value })
                .LastOrDefault(x => x.success);
            return parsed?.value ?? defaultValue;
        }
    }
}
