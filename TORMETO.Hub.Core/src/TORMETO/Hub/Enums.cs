namespace TORMETO.Hub
{
    /// <summary>
    /// ログの詳細度です。値が大きいほど詳しく記録します。
    /// </summary>
    public enum LogLevel
    {
        /// <summary>エラーのみ</summary>
        Error,
        /// <summary>エラーと情報</summary>
        Info,
        /// <summary>デバッグ情報まで</summary>
        Debug,
    }

    /// <summary>
    /// トークンの種類です。
    /// </summary>
    public enum TokenType
    {
        /// <summary>アクセストークン</summary>
        access_token,
        /// <summary>リフレッシュトークン</summary>
        refresh_token,
    }

    /// <summary>
    /// OAuth2 の認可グラントの種類です。
    /// </summary>
    public enum GrantType
    {
        /// <summary>認可コード (PKCE) グラント</summary>
        authorization_code,
        /// <summary>パスワード グラント</summary>
        password,
    }
}
