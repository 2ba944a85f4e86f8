namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプションライセンスの利用状況を表します。並び順は <see cref="SubscriptionFacade.GetLatestAppLicense"/> の優先順位です。
    /// </summary>
    public enum LMLicenseUsageStatus
    {
        /// <summary>利用可能</summary>
        Available,
        /// <summary>ライセンス管理サーバによる確認が一定期間行われていない</summary>
        CacheExpired,
        /// <summary>利用期間終了</summary>
        OutOfDate,
        /// <summary>無効</summary>
        Disabled
    }
}
