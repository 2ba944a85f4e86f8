namespace TORMETO.Services
{
    /// <summary>
    /// クラウドサービス認証ユーザーのセッション（認証結果の INI ファイル群）を表すインターフェイスです。
    /// </summary>
    public interface ICertClientSession
    {
        /// <summary>
        /// アプリケーション ID を取得します。
        /// </summary>
        string AppId { get; }

        /// <summary>
        /// 認証結果を格納する INI ファイルのディレクトリを取得します。
        /// </summary>
        string TargetDirectory { get; }

        /// <summary>
        /// 認証クッキーを取得します。
        /// </summary>
        string CertCookie { get; }

        /// <summary>
        /// 認証日を取得します。
        /// </summary>
        int CertDate { get; }

        /// <summary>
        /// 認証サーバ種別を取得します。
        /// </summary>
        string DcType { get; }

        /// <summary>
        /// SaaS 契約ユーザー一意の通番を取得します。
        /// </summary>
        int Sequence { get; }

        /// <summary>
        /// 認証サービス ID を取得します。
        /// </summary>
        string ServiceCertId { get; }

        /// <summary>
        /// アプリケーションサーバーの URL を取得します。
        /// </summary>
        string AppServiceUrl { get; }

        /// <summary>
        /// RSA SecurID 認証の有効／無効判定値を取得します。
        /// </summary>
        ServiceValid RSASecurIdValid { get; }

        /// <summary>
        /// RSA SecurID 認証の利用開始日を取得します。
        /// </summary>
        int RSASecurIdStartDate { get; }

        /// <summary>
        /// RSA SecurID 認証の利用終了日を取得します。
        /// </summary>
        int RSASecurIdEndDate { get; }

        /// <summary>
        /// 証明サーバの URL を取得します。
        /// </summary>
        /// <param name="dcType">証明サーバ種別。null の場合は <see cref="DcType"/>。</param>
        string GetCertServiceUrl(string dcType = null);

        /// <summary>
        /// Service セクションに設定値を書き込みます。
        /// </summary>
        /// <param name="key">キー。</param>
        /// <param name="value">値。</param>
        /// <param name="encryptionRequired">暗号化の有無。</param>
        void SetServiceValue(string key, string value, bool encryptionRequired = true);
    }
}
