namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプション製品情報を表すインターフェイスです。
    /// </summary>
    public interface ISubscriptionProductInfo
    {
        /// <summary>製品の種類を表す名称を返します。</summary>
        string Caption { get; }

        /// <summary>AppId を返します。</summary>
        string AppId { get; }

        /// <summary>製品名を返します。</summary>
        string AppName { get; }

        /// <summary>ライセンス管理サーバに送信する AppAlias を返します。</summary>
        string TargetAppAlias { get; }

        /// <summary>
        /// 製品の使用するライセンス情報に対して一致するかどうかを判定します。
        /// </summary>
        bool IsMatch(SubscriptionLicense license);
    }
}
