namespace TORMETO.Services
{
    /// <summary>
    /// SecurIdServletに送信するクッキー名
    /// </summary>
    internal static class SecurIdCookieNames
    {
        /// <summary>
        /// ユーザID
        /// </summary>
        public const string UserId = "UserId";

        /// <summary>
        /// トークンコード
        /// </summary>
        public const string TokenCode = "TokenCode";

        /// <summary>
        /// サーバから返送される通信結果。0で成功を表す
        /// </summary>
        public const string Result = "Result";
    }
}
