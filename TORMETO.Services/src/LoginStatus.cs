#pragma warning disable 1591
//PCA中継APIの要望で未対応の列挙に変更されました。

namespace TORMETO.Services
{
    /// <summary>
    /// ログイン状態
    /// </summary>
    internal static class LoginStatus
    {
        /// <summary>
        /// 成功
        /// </summary>
        public const int Success = 1;

        /// <summary>
        /// クッキー失効
        /// </summary>
        public const int CookieExpired = 2;

        /// <summary>
        /// サービス非稼働
        /// </summary>
        public const int OutOfService = 3;

        /// <summary>
        /// サービス利用時間外
        /// </summary>
        public const int UseOverTime = 4;

        /// <summary>
        /// サービスユーザー不明
        /// </summary>
        public const int UserNotFound = 5;
    }
}
#pragma warning restore 1591
