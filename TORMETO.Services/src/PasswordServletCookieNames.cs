namespace TORMETO.Services
{
    /// <summary>
    /// PasswordServletに送信するクッキー名
    /// </summary>
    internal static class PasswordServletCookieNames
    {
        /// <summary>
        /// サーバから返送される通信結果。0で成功を表す
        /// </summary>
        public const string Result = "Result";


        /// <summary>
        /// サービスユーザID
        /// </summary>
        public const string UserId = "UserId";

        /// <summary>
        /// 販売店名
        /// </summary>
        public const string PartnerName = "PartnerName";

        /// <summary>
        /// L4スイッチのログイン永続性の設定（bigipRedirectからapp間で共有）
        /// </summary>
        public const string JSessionId = "JSESSIONID";

        /// <summary>
        /// ALBのセッション考慮の設定（clsからPWSRV間で共有）
        /// </summary>
        public const string AWSALB = "AWSALB";


        /// <summary>
        /// 要求通し番号
        /// </summary>
        public const string Number = "Number";

        /// <summary>
        /// 暗号依頼用文字列
        /// </summary>
        public const string PassPhrase = "Pass";

        /// <summary>
        /// 共通鍵
        /// </summary>
        public const string Key = "Key";

        /// <summary>
        /// バージョン
        /// </summary>
        public const string Version = "Version";

        /// <summary>
        /// 現在のパスワード
        /// </summary>
        public const string OldPassword = "OldPassword";

        /// <summary>
        /// 新しいパスワード
        /// </summary>
        public const string NewPassword = "NewPassword";

        /// <summary>
        /// サーバから返送されるパスワード種類
        /// </summary>
        public const string PasswordType = "PasswordType";
    }
}
