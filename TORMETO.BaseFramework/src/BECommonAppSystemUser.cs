/*
 * Holds one user's per-application settings and validates them. Validate runs every field check,
 * gathers each failure message, and stores the text that GetInvalidMessage returns.
 * GetInvalidMessage therefore reflects the last Validate call.
 */
using System;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 製品別システムユーザーのビジネスエンティティです。
    /// </summary>
    [Serializable]
    public class BECommonAppSystemUser : BusinessEntityBase, IBusinessEntityBase
    {
        /// <summary>
        /// Starts empty, so GetInvalidMessage returns an empty string before any Validate call.
        /// </summary>
        private string m_InvalidMessage = string.Empty;

        /// <summary>アプリケーション識別ID</summary>
        [ToStringParameter]
        public string AppId { get; set; }

        /// <summary>ユーザーID</summary>
        [ToStringParameter]
        public string UserId { get; set; }

        /// <summary>ユーザーレベル</summary>
        public SystemUserLevel AppUserLevel { get; set; }

        /// <summary>アカウント利用区分</summary>
        public AccountUse AccountUse { get; set; }

        /// <summary>ユーザーの役割</summary>
        public SystemUserRole UserRole { get; set; }

        /// <summary>RSA SecurID サービス 利用区分</summary>
        public OnetimePasswordUse OTPUse { get; set; }

        /// <summary>パスワードレス認証利用区分</summary>
        public PasswordlessUse PasswordlessUse { get; set; }

        /// <summary>認証アプリケーション 利用区分</summary>
        public OnetimePasswordUse AuthenticatorOTPUse { get; set; }

        /// <summary>
        /// [インターフェース] 検証を行います。
        /// </summary>
        public bool Validate()
        {
            var errorMessage = new StringBuilder();
            // Each check is wrapped so that one failure does not stop the rest. For example, a
            // user with a null UserId and an out-of-range role yields two message lines.
            var checks = new Action[]
            {
                () => BECommonSystemUser.ValidateAppId(AppId, true, AppId),
                () => EntityValidator.CheckNull(UserId, BECommonSystemUser.UserIdCaption, UserId),
                () => EntityValidator.CheckEnum(AppUserLevel, typeof(SystemUserLevel), "ユーザーレベル", AppUserLevel),
                () => EntityValidator.CheckEnum(AccountUse, typeof(AccountUse), "アカウント利用区分", AccountUse),
                () => EntityValidator.CheckEnum(UserRole, typeof(SystemUserRole), "ユーザーの役割", UserRole),
                () => EntityValidator.CheckEnum(OTPUse, typeof(OnetimePasswordUse), "RSA SecurID サービス 利用区分", OTPUse),
                () => EntityValidator.CheckEnum(PasswordlessUse, typeof(PasswordlessUse), "パスワードレス認証利用区分", PasswordlessUse),
                () => EntityValidator.CheckEnum(AuthenticatorOTPUse, typeof(OnetimePasswordUse), "認証アプリケーション 利用区分", AuthenticatorOTPUse),
            };
            foreach (var check in checks)
            {
                try
                {
                    check();
                }
                catch (TormetoBEException beEx)
                {
                    errorMessage.AppendLine(beEx.Message);
                }
            }
            m_InvalidMessage = errorMessage.ToString();
            // AppendLine adds a line break even for an empty message, so any caught exception
            // makes the result false.
            return errorMessage.Length == 0;
        }

        /// <summary>
        /// [インターフェイス] 検証エラーの説明を取得します。
        /// </summary>
        public string GetInvalidMessage()
        {
            return m_InvalidMessage;
        }
    }
}
