namespace TORMETO.Services
{
    /// <summary>
    /// サービス認証パスワードの種類です。
    /// </summary>
    public enum ServicePasswordType
    {
        /// <summary>通常</summary>
        Normal = 0,
        /// <summary>TORMETO が発行した仮パスワード</summary>
        Initial,
        /// <summary>変更を強制されたパスワード</summary>
        ForceChange,
    }
}
