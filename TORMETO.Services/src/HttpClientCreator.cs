/*
 * Hands out one shared HttpClient per URI host. On first request for a host it sets up the
 * security protocol, disables Nagle, applies proxy settings loaded for that URI, and turns off
 * Expect: 100-continue.
 */
using TORMETO.BaseFramework;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace TORMETO.Services
{
    /// <summary>
    /// HttpClient インスタンスを生成するクラスです。
    /// </summary>
    public static class HttpClientCreator
    {
        /// <summary>
        /// Cache keyed by host only and guarded by locking on itself. Clients are added but never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, HttpClient> s_HttpClients = new Dictionary<string, HttpClient>();

        /// <summary>
        /// HttpClient インスタンスを生成します。
        /// </summary>
        /// <param name="uri">接続先 HTTP サーバーの URL。</param>
        /// <returns></returns>
        public static HttpClient CreateHttpClient(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            lock (s_HttpClients)
            {
                // Only the host forms the key, so two URIs that differ in scheme, port or path
                // share one client, configured with the proxy settings of the first URI seen.
                var key = $"{uri.Host ?? ""}";
                if (s_HttpClients.ContainsKey(key))
                    return s_HttpClients[key];

                // こちらでやらないと ServicePointManager に設定が入りませんでした。
                ServicePointManagerHelper.InitializeSecurityProtocol();
                ServicePointManager.UseNagleAlgorithm = false;

                var settings = WebProxyConfiguration.Load();
                var handler = new HttpClientHandler() { UseDefaultCredentials = false };
                settings.SetProxySettings(handler, uri);
                var client = new HttpClient(handler);
                client.DefaultRequestHeaders.ExpectContinue = false; // 100-Continue を無効化

                s_HttpClients[key] = client;
                return client;
            }
        }
    }
}
