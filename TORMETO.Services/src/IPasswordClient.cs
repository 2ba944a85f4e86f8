namespace TORMETO.Services
{
    using TORMETO.BaseFramework;
    #region IPasswordClient
    /// <summary>
    /// IPasswordClient
    /// </summary>
    /// <remarks>
    /// Class        Name : IPasswordClient<br />
    /// Description      : パスワード管理クライアントインタフェース
    /// </remarks>
    public interface IPasswordClient
    {
        /// <summary>
        /// パスワード種類取得（変更要求）
        /// </summary>
        BusinessResult<ServicePasswordType> GetPasswordType(string serviceUserId, string partnerName);

        /// <summary>
        /// パスワード変更
        /// </summary>
        BusinessResult ChangePassword(string serviceUserId, string partnerName, string currentPassword, string newPassword);
    }
    #endregion
}
