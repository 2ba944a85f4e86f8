namespace TORMETO.Services
{
    /// <summary>
    /// PCAサービスのエラー種別です。
    /// </summary>
    public enum ServiceErrorType
    {
        /// <summary>不正な操作</summary>
        InvalidOperation,
        /// <summary>サービスが見つからない</summary>
        ServiceNotFound,
        /// <summary>サービス非稼働</summary>
        OutOfService,
        /// <summary>認証失敗</summary>
        CertFailed,
        /// <summary>サービスユーザー不明</summary>
        UserNotFound,
        /// <summary>アプリケーションの契約が無い</summary>
        AppNotAvailable,
        /// <summary>サービス利用時間外</summary>
        UseOverTime,
        /// <summary>アプリケーションサーバー利用不可</summary>
        AppOutOfService,
        /// <summary>URL 形式不正</summary>
        InvalidUrl,
        /// <summary>サービスユーザー ID 形式不正</summary>
        InvalidId,
        /// <summary>認証クッキー失効</summary>
        CookieExpired,
        /// <summary>サービスが利用可能な時間帯ではない</summary>
        MaintenanceTime,
        /// <summary>RSA SecurID 認証サービスの想定外の応答</summary>
        InvalidSecurIdResponse,
        /// <summary>RSA SecurID 認証サービスの通信エラー</summary>
        SecurIdWebException,
        /// <summary>アプリケーションの導入処理が未完了</summary>
        AppNotInitialized,
        /// <summary>契約ユーザーの切り替え設定不正</summary>
        InvalidSaaSwitch,
        /// <summary>パスワードサービスの想定外の応答</summary>
        InvalidPasswordResponse,
        /// <summary>パスワードサービスの通信エラー</summary>
        PasswordWebException,
        /// <summary>メンテナンス情報の想定外の応答</summary>
        InvalidServiceMaintenanceSchdule,
        /// <summary>メンテナンス情報の URL 形式不正</summary>
        ServiceMaintenanceSchduleInvalidUrl,
        /// <summary>メンテナンス情報の接続先が見つからない</summary>
        ServiceMaintenanceSchduleNotFound,
    }
}
