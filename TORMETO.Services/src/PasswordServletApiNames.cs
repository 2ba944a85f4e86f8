namespace TORMETO.Services
{
    /// <summary>
    /// PasswordServletのAPI名の定数定義
    /// </summary>
    internal static class PasswordServletApiNames
    {
        /// <summary>
        /// パスワード種類取得
        /// </summary>
        public const string GetPasswordType = "GetPasswordType";

        /// <summary>
        /// セッション作成
        /// </summary>
        public const string Start = "Start";

        /// <summary>
        /// 認証
        /// </summary>
        public const string Certify = "Certify";

        /// <summary>
        /// 変更
        /// </summary>
        public const string Modify = "Modify";
    }
}
