namespace TORMETO.Subscription
{
    /// <summary>
    /// アクティベート済み製品情報を持つサブスクリプション製品情報を表すインターフェイスです。
    /// </summary>
    public interface ISubscriptionActivatedProductInfo : ISubscriptionProductInfo
    {
        /// <summary>インストール時の OriginalAppAlias を返します。</summary>
        string OriginalAppAlias { get; }

        /// <summary>現在使用している製品の AppAlias を返します。</summary>
        string CurrentAppAlias { get; }

        /// <summary>アクティベート済み製品情報を取得または設定します。</summary>
        ActivationProduct CurrentProduct { get; set; }

        /// <summary>ライセンス設定管理インターフェイスを取得または設定します。</summary>
        ITormetoLicenseConfig LicenseConfig { get; set; }
    }
}
