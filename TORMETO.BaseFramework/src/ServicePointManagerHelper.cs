using System.Net;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// <see cref="ServicePointManager"/> の設定を補助します。
    /// </summary>
    public static class ServicePointManagerHelper
    {
        /// <summary>
        /// サーバーとの通信に TLS 1.2 を使えるようにします。
        /// </summary>
        public static void InitializeSecurityProtocol()
        {
            // The OR adds TLS 1.2 and keeps the protocols already enabled; assigning the value
            // instead would drop them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
