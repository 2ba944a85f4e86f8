namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプションライセンスの種類を表します。
    /// </summary>
    public enum LMLicenseType
    {
        /// <summary>有償</summary>
        Paid,
        /// <summary>無償</summary>
        Free,
        /// <summary>体験版</summary>
        Visitor
    }
}
