namespace TORMETO.Services
{
    /// <summary>
    /// サービスの利用再開が可能かどうかの状態です。
    /// </summary>
    public enum ServiceResumeState
    {
        /// <summary>サーバーに接続できない</summary>
        NotAvailable,
        /// <summary>利用可能</summary>
        Available,
        /// <summary>接続できるが、利用可能な期限を過ぎている</summary>
        AvailableBeyondDate,
    }
}
