namespace TORMETO.BaseFramework
{
    /// <summary>
    /// クライアントの通信設定です。
    /// </summary>
    public static class ClientConfigData
    {
        /// <summary>
        /// Web 要求のタイムアウト（秒）。
        /// </summary>
        public static int s_WebRequestTimeout = 100;
    }
}
