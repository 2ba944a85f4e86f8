using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーションのエディション情報です。
    /// </summary>
    [Serializable]
    public class BECommonEditionInfo : BusinessEntityBase
    {
        /// <summary>
        /// 全製品に共通のオプションのライセンス テンプレート。
        /// </summary>
        public static List<BECommonOptionLicenseTemplate> OptionLicenseTemplates { get; } = new List<BECommonOptionLicenseTemplate>();

        /// <summary>
        /// モジュール名ごとのオプションのライセンス テンプレート。
        /// </summary>
        public static Dictionary<string, List<BECommonOptionLicenseTemplate>> ModuleOptionLicenseTemplates { get; } = new Dictionary<string, List<BECommonOptionLicenseTemplate>>();

        /// <summary>
        /// エディション（SaaS、Standard など）の別名。
        /// </summary>
        public string AppAlias { get; set; }

        /// <summary>
        /// 利用許諾されたモジュール。
        /// </summary>
        public List<BECommonModuleInfo> Modules { get; set; } = new List<BECommonModuleInfo>();

        private static string GetLicenseDirectory(string appId)
            => Path.Combine(Tool.GetUserAppDataPath(appId, Environment.SpecialFolder.CommonApplicationData), "License");

        /// <summary>
        /// アプリケーションのライセンス ファイル（[共通アプリケーション データ]\TORMETO\[appId]\License\*.lic）があるかどうかを返します。
        /// </summary>
        public static bool ExistsLicenseFile(string appId) => GetLicenseFiles(appId).Any();

        /// <summary>
        /// アプリケーションのライセンス ファイルのパスを返します。
        /// </summary>
        public static IEnumerable<string> GetLicenseFiles(string appId)
        {
            var directory = GetLicenseDirectory(appId);
            return Directory.Exists(directory) ? Directory.GetFiles(directory, "*.lic") : new string[0];
        }

        /// <summary>
        /// ライセンス ファイル（<c>&lt;EditionInfo AppAlias="…"&gt;&lt;Module Name="…" /&gt;&lt;/EditionInfo&gt;</c>）を読み込みます。
        /// </summary>
        public static BECommonEditionInfo FromFile(string path)
        {
            var root = XDocument.Load(path).Root;
            return new BECommonEditionInfo
            {
                AppAlias = (string)root.Attribute("AppAlias"),
                Modules = root.Elements("Module").Select(x => new BECommonModuleInfo { ModuleName = (string)x.Attribute("Name") }).ToList(),
            };
        }
    }
}
