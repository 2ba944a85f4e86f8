namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプション製品のライセンス設定の読み書きを表すインターフェイスです。
    /// </summary>
    public interface ITormetoLicenseConfig
    {
        /// <summary>指定した AppAlias のライセンス設定が存在するかどうかを返します。</summary>
        bool Exists(string appAlias);

        /// <summary>指定した AppAlias のアクティベート済み製品情報を読み込みます。見つからない場合は null を返します。</summary>
        ActivationProduct Load(string appAlias);

        /// <summary>アクティベート済み製品情報を保存します。</summary>
        void Save(ActivationProduct product);
    }
}
