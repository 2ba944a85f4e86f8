/*
 * Holds one activated product, as stored per AppAlias in the license settings file, with the
 * license list fetched from the license server and summary values. UseFakeLicense is a fixed false
 * computed property that JSON skips.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace TORMETO.Subscription
{
    /// <summary>
    /// アクティベート済み製品情報
    /// </summary>
    public class ActivationProduct
    {
        /// <summary>アクティベート済みの AppAlias を取得または設定します。ライセンス設定の保存先を決めます。</summary>
        public string AppAlias { get; set; }

        /// <summary>製品の英語名称を取得または設定します。</summary>
        public string AppName { get; set; }

        /// <summary>セットアップモードを取得または設定します。</summary>
        public string SetupMode { get; set; }

        /// <summary>ライセンス管理製品かどうかを取得または設定します。</summary>
        public bool IsLicenseManagerTarget { get; set; }

        /// <summary>フェイクライセンスモード（ライセンス管理サーバに接続せず <see cref="Licenses"/> を使う）かどうかを取得します。
        /// ライセンスの確認を迂回させないため、常に false です（ライセンス設定ファイルにも読み書きしません）。</summary>
        [JsonIgnore]
        public bool UseFakeLicense => false;

        /// <summary>ライセンス管理サーバから取得したライセンス情報一覧を取得または設定します。</summary>
        public List<SubscriptionLicense> Licenses { get; set; } = new List<SubscriptionLicense>();

        /// <summary>利用可能な同時利用ライセンス数の合計を取得または設定します。</summary>
        public int Cal { get; set; }

        /// <summary>ライセンス情報一覧を表す文字列を取得または設定します。</summary>
        public string LicenseText { get; set; }

        /// <summary>
        /// ライセンス情報一覧を、1 行に 1 ライセンスの文字列にします。
        /// </summary>
        public static string GetLicenseText(List<SubscriptionLicense> licenses)
        {
            // A null list gives an empty string. Each license becomes one CRLF-separated line:
            // ProductType, AppId joined directly to OptionId, then '@' and AppAlias, LicenseType,
            // EndDate cast to int, the CAL count and UsageStatus. UsageStatus is read through its
            // getter, so a past end date shows as OutOfDate.
            return string.Join("\r\n", (licenses ?? new List<SubscriptionLicense>()).Select(x =>
                $"{x.ProductType} {x.AppId}{x.OptionId}@{x.AppAlias} {x.LicenseType} {(int)x.EndDate} CAL:{x.CalNumber} {x.UsageStatus}"));
        }
    }
}
