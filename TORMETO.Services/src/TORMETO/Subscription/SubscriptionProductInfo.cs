/*
 * Describes the activated main product: its AppId, its install-time OriginalAppAlias and the
 * distinct CurrentAppAlias under which it was activated. Because it implements
 * ISubscriptionActivatedProductInfo, SubscriptionFacade attaches a LicenseConfig in its
 * constructor and fills CurrentProduct during Initialize. AppName reads through CurrentProduct, so
 * CurrentProduct must be set before AppName is read. TargetAppAlias sends the current alias to the
 * server, and IsMatch uses the same alias.
 */
using System;

namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプション製品情報
    /// </summary>
    public class SubscriptionProductInfo : ISubscriptionActivatedProductInfo
    {
        /// <summary>サブスクリプション製品を表す名称を返します。</summary>
        public string Caption => "サブスクリプション製品";

        /// <summary>
        /// 製品の英語名称を取得します。<see cref="CurrentProduct"/> の <see cref="ActivationProduct.AppName"/> プロパティを返します。
        /// </summary>
        public string AppName => this.CurrentProduct.AppName;

        /// <summary>アクティベートを行う製品のAppIdを取得します。</summary>
        public string AppId { get; }

        /// <summary>インストール時OriginalAppAliasを取得します。</summary>
        public string OriginalAppAlias { get; }

        /// <summary>現在使用している製品のAppAliasを取得します。</summary>
        public string CurrentAppAlias { get; }

        /// <summary>ライセンス管理サーバに送信するAppAliasを取得します。<see cref="CurrentAppAlias"/> の値を返します。</summary>
        public string TargetAppAlias => this.CurrentAppAlias;

        /// <summary>
        /// アクティベート済み製品情報を取得または設定します。
        /// </summary>
        public ActivationProduct CurrentProduct { get; set; }

        /// <summary>ライセンス設定管理インターフェースを取得または設定します。</summary>
        public ITormetoLicenseConfig LicenseConfig { get; set; }

        /// <summary>
        /// 指定したパラメータで <see cref="SubscriptionProductInfo"/> クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="originalAppAlias">OriginalAppAlias</param>
        /// <param name="currentAppAlias">現在使用中のAppAlias。アクティベーション完了済みのAppAlias</param>
        public SubscriptionProductInfo(string appId, string originalAppAlias, string currentAppAlias)
        {
            if (String.IsNullOrEmpty(appId)) throw new ArgumentNullException(nameof(appId));
            if (String.IsNullOrEmpty(originalAppAlias)) throw new ArgumentNullException(nameof(originalAppAlias));
            if (String.IsNullOrEmpty(currentAppAlias)) throw new ArgumentNullException(nameof(currentAppAlias));
            // The two aliases must differ; for example, passing "A" as both the original and the
            // current alias throws ArgumentException.
            if (originalAppAlias == currentAppAlias) throw new ArgumentException("アクティベート済みのAppAliasを指定してください。");

            this.AppId = appId;
            this.OriginalAppAlias = originalAppAlias;
            this.CurrentAppAlias = currentAppAlias;
        }

        /// <summary>
        /// アクティベートを行う製品の使用するライセンス情報に対して一致するかどうかを判定します。
        /// </summary>
        public virtual bool IsMatch(SubscriptionLicense license)
        {
            // Only Edition and Module licenses count, so option licenses for the same AppId are
            // left to SubscriptionOptionProductInfo. The alias compared is CurrentAppAlias,
            // through TargetAppAlias, never the original alias.
            if (license.ProductType == "Edition" || license.ProductType == "Module")
            {
                if (license.AppId == this.AppId)
                {
                    return license.AppAlias == this.TargetAppAlias;
                }
            }
            return false;
        }
    }
}
