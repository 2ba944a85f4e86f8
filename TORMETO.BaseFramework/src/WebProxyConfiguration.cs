using System;
using System.Net;
using System.Net.Http;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// プログラムの構成ファイル (system.net/defaultProxy) と OS のプロキシ設定を HTTP 要求に適用します。
    /// </summary>
    public class WebProxyConfiguration
    {
        /// <summary>
        /// 適用するプロキシです。
        /// </summary>
        private readonly IWebProxy m_Proxy;

        /// <summary>
        /// WebProxyConfiguration クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="proxy">適用するプロキシ。</param>
        private WebProxyConfiguration(IWebProxy proxy)
        {
            m_Proxy = proxy;
        }

        /// <summary>
        /// 現在のプロキシ設定を読み込みます。
        /// </summary>
        /// <returns>プロキシ設定。</returns>
        public static WebProxyConfiguration Load()
        {
            // The default proxy is captured once, so a later assignment to
            // WebRequest.DefaultWebProxy does not affect this instance.
            return new WebProxyConfiguration(WebRequest.DefaultWebProxy);
        }

        /// <summary>
        /// 指定した URI への要求にプロキシを使うかどうかを返します。ループバック アドレスには使いません。
        /// </summary>
        /// <param name="uri">要求先の URI。</param>
        /// <returns>プロキシを使う場合は true。</returns>
        private bool UsesProxy(Uri uri)
        {
            // A null proxy, a loopback target or a bypass-list match each mean a direct
            // connection.
            return m_Proxy != null && !uri.IsLoopback && !m_Proxy.IsBypassed(uri);
        }

        /// <summary>
        /// HttpClientHandler にプロキシ設定を適用します。
        /// </summary>
        /// <param name="handler">設定するハンドラー。</param>
        /// <param name="uri">要求先の URI。</param>
        public void SetProxySettings(HttpClientHandler handler, Uri uri)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // Proxy is assigned only when it is used. When UseProxy is false, the handler's
            // existing Proxy is left as it was.
            handler.UseProxy = UsesProxy(uri);
            if (handler.UseProxy)
                handler.Proxy = m_Proxy;
        }

        /// <summary>
        /// WebRequest にプロキシ設定を適用します。
        /// </summary>
        /// <param name="request">設定する要求。</param>
        public void SetProxySettings(WebRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Null rather than the default proxy forces a direct connection for loopback or
            // bypassed targets.
            request.Proxy = UsesProxy(request.RequestUri) ? m_Proxy : null;
        }
    }
}
