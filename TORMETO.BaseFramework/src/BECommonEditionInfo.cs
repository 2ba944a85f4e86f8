/*
 * Describes an edition license, including the licenses of its modules, as read by XML
 * deserialization from a per-alias license file. FromFile loads one file and runs ValidateLicense.
 * ValidateLicense marks the edition and each module Valid or Invalid by whether its key yields a
 * positive concurrent-license count. CalculateCalCount then turns those statuses into the usable
 * count. Status is not serialized, so it only holds a value after ValidateLicense has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーションのエディション情報です。
    /// </summary>
    [Serializable]
    public class BECommonEditionInfo : BusinessEntityBase
    {
        /// <summary>ライセンスファイル名（アプリケーションデータの「@{AppAlias}」フォルダーに置く XML）</summary>
        private const string LicenseFileName = "TORMETO.Edition.lic";

        /// <summary>エディション・モジュールのライセンスキーの雛形（<see cref="LicenseKeyEvaluator"/> の書式）</summary>
        private const string LicenseTemplate = "CCCC-XXXX-XXXX-XXXX";

        /// <summary>ライセンスが無いことを表すライセンスキー</summary>
        public const string NullLicense = "";

        /// <summary>全エディション共通のオプションサービスのライセンス雛形（この製品には定義がありません）</summary>
        public static readonly List<BECommonOptionLicenseTemplate> OptionLicenseTemplates = new List<BECommonOptionLicenseTemplate>();

        /// <summary>モジュール名ごとのオプションサービスのライセンス雛形（この製品には定義がありません）</summary>
        public static readonly Dictionary<string, List<BECommonOptionLicenseTemplate>> ModuleOptionLicenseTemplates = new Dictionary<string, List<BECommonOptionLicenseTemplate>>();

        /// <summary>アプリケーション識別ID</summary>
        public string AppId { get; set; }

        /// <summary>AppAlias</summary>
        public string AppAlias { get; set; }

        /// <summary>オプション（モジュール必須の場合は "ModuleRequired"）</summary>
        public string Options { get; set; }

        /// <summary>ライセンスキー</summary>
        public string License { get; set; }

        /// <summary>モジュールのライセンス</summary>
        public List<BECommonModuleInfo> Modules { get; set; } = new List<BECommonModuleInfo>();

        /// <summary>ライセンスの状態（<see cref="ValidateLicense"/> が決めます）</summary>
        [XmlIgnore]
        public EditionStatus Status { get; set; }

        /// <summary>アプリケーションのライセンスファイルが存在するかどうかを返します。</summary>
        public static bool ExistsLicenseFile(string appId) => GetLicenseFiles(appId).Length > 0;

        /// <summary>アプリケーションのライセンスファイル（AppAlias ごと）のパスを返します。</summary>
        public static string[] GetLicenseFiles(string appId)
        {
            // The files live in the per-application folder under the common application data
            // folder. If that folder is absent, the result is an empty array rather than an error.
            var path = Tool.GetUserAppDataPath(appId, Environment.SpecialFolder.CommonApplicationData);
            if (!Directory.Exists(path)) return new string[0];

            // Only subfolders whose names start with @ are searched, and a subfolder without a
            // license file is left out of the result.
            return Directory.GetDirectories(path, "@*").Select(x => Path.Combine(x, LicenseFileName)).Where(File.Exists).ToArray();
        }

        /// <summary>ライセンスファイルを読み込み、ライセンスを検証した状態で返します。</summary>
        public static BECommonEditionInfo FromFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var edition = (BECommonEditionInfo)new XmlSerializer(typeof(BECommonEditionInfo)).Deserialize(stream);
                edition.ValidateLicense();
                return edition;
            }
        }

        /// <summary>エディションと各モジュールのライセンスキーを検証し、<see cref="Status"/> を決めます。</summary>
        public void ValidateLicense()
        {
            foreach (var module in this.Modules)
            {
                // Module statuses are set independently of the edition's own status.
                module.Status = CalculateCalCount(module.License) > 0 ? EditionStatus.Valid : EditionStatus.Invalid;
            }
            this.Status = CalculateCalCount(this.License) > 0 ? EditionStatus.Valid : EditionStatus.Invalid;
        }

        /// <summary>
        /// 同時利用ライセンス数を返します。無効なエディションは 0、モジュールがある場合は有効なモジュールの最大数です。
        /// </summary>
        public int CalculateCalCount()
        {
            if (this.Status != EditionStatus.Valid) return 0;
            // Without modules, the edition's own key gives the count.
            if (this.Modules.Count == 0) return CalculateCalCount(this.License);

            // With modules, the edition key only gates the result. Valid modules worth 3 and 5
            // give 5. If no module is valid, DefaultIfEmpty makes the result 0 instead of
            // throwing.
            return this.Modules.Where(x => x.Status == EditionStatus.Valid).Select(x => CalculateCalCount(x.License)).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// A new evaluator is built on each call, always with the fixed edition template.
        /// </summary>
        private static int CalculateCalCount(string license) => new LicenseKeyEvaluator(LicenseTemplate).CalculateCalCount(license);
    }
}
