using TORMETO.BaseFramework;

namespace EDocConvert.Models
{
    /// <summary>
    /// システム情報（Common_App_SystemInfo）
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("AppId = {AppId}, AppCertify = {AppCertify}, LogOnStyle = {LogOnStyle}")]
    public class TormetoSystemInfo
    {
        /// <summary>
        /// アプリケーション識別ID
        /// </summary>
        public string AppId { get; set; }

        /// <summary>
        /// 認証方式
        /// </summary>
        public ApplicationCertifyType AppCertify { get; set; }

        /// <summary>
        /// ログオン時のユーザー入力方法
        /// </summary>
        public LogOnUserInputType LogOnStyle { get; set; }
    }

    /// <summary>
    /// システムユーザー（Common_Global_SystemUser と Common_App_SystemUser）
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("UserId = {UserId}, Name = {Name}, AccountUse = {AccountUse}")]
    public class TormetoSysUser
    {
        /// <summary>
        /// ユーザーID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// ユーザー名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// アカウントの利用
        /// </summary>
        public AccountUse AccountUse { get; set; }

        /// <summary>
        /// パスワードのソルト
        /// </summary>
        public byte[] Salt { get; set; }

        /// <summary>
        /// パスワードのハッシュ値
        /// </summary>
        public string Password { get; set; }
    }
}
