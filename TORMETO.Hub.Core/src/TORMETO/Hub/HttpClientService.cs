/*
 * Hands out one shared HttpClient per scheme, authority and pair of option flags. Each client's
 * handler chain is built on first use and cached in a static dictionary under a lock. With Hub API
 * retry enabled, the chain is HttpRetryHandler, then HubApiRetryHandler, then an HttpClientHandler
 * with cookies off, gzip/deflate decompression and proxy settings applied. Otherwise
 * HubApiRetryHandler is left out. The outer loop retries network failures and unexpected status
 * codes with a linearly growing delay; the inner loop retries only server errors reporting a
 * timeout, with exponential waits. The static send helpers choose the client from the request's
 * own URI.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TORMETO.Hub
{

    public static class HttpClientService
    {

        /// <summary>
        /// Keys compare case-insensitively, so differently cased hosts share one client; nothing in
        /// this class removes entries, so clients live for the whole process.
        /// </summary>
        private static readonly Dictionary<string, HttpClient> s_HttpClients =
            new Dictionary<string, HttpClient>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// HttpClient を作成する。
        /// HttpClient は内部で保持されるため、呼び出し側では Dispose() を呼び出す必要はない。
        /// </summary>
        /// <returns></returns>
        public static HttpClient Create(Uri uri, bool useDefaultCredentials = false, bool enableHubApiInternalErrorRetry = true)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // The path is not part of the key, so all requests to one scheme and host:port with
            // the same two flags reuse the same client.
            var key = $"{uri.Scheme}://{uri.Authority}/{useDefaultCredentials}/{enableHubApiInternalErrorRetry}";
            // Lookup and creation happen under one lock, so concurrent first calls for the same
            // key build only one client.
            lock (((System.Collections.ICollection)s_HttpClients).SyncRoot)
            {
                HttpClient client;
                if (s_HttpClients.TryGetValue(key, out client))
                    return client;

                // Cookies are not managed by the handler; a Cookie header has to be set on each
                // request, as WithCookie does.
                var handler = new HttpClientHandler
                {
                    UseCookies = false,
                    UseDefaultCredentials = useDefaultCredentials,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                };
                TORMETO.BaseFramework.WebProxyConfiguration.Load().SetProxySettings(handler, uri);

                HttpMessageHandler innerHandler;
                // The flag decides whether the Hub API timeout retry sits between the general
                // retry loop and the network handler.
                if (!enableHubApiInternalErrorRetry)
                    innerHandler = new HttpRetryHandler(handler);
                else
                    innerHandler = new HttpRetryHandler(new HubApiRetryHandler(handler));

                // With no client-level timeout, the limits come from the Timeout of each retry
                // handler and from the caller's token.
                client = new HttpClient(handler: innerHandler)
                {
                    // この HttpClient は API サーバーの URL 以下へリクエストをするだけなので、
                    // この HttpClient としては無制限。
                    // また、リクエスト メソッド毎にキャンセルトークンを用意して使って欲しい。
                    Timeout = Timeout.InfiniteTimeSpan,
                };
                s_HttpClients[key] = client;
                return client;
            }
        }

        public static HttpClient Create(string url)
        {
            return HttpClientService.Create(new Uri(url));
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            // A null request passes a null URI to Create, which throws ArgumentNullException
            // before anything is sent.
            return HttpClientService.Create(request?.RequestUri).SendAsync(request);
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return HttpClientService.Create(request?.RequestUri).SendAsync(request, completionOption, cancellationToken);
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return HttpClientService.Create(request?.RequestUri).SendAsync(request, cancellationToken);
        }

        public static Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken)
        {
            // Create parses the string with new Uri, so a string that is not an absolute URI
            // throws before any request is made.
            var client = HttpClientService.Create(requestUri);
            return client.GetAsync(requestUri, cancellationToken);
        }

        public static Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            var client = HttpClientService.Create(requestUri);
            return client.PostAsync(requestUri, content, cancellationToken);
        }

        public static Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            var client = HttpClientService.Create(requestUri);
            return client.PutAsync(requestUri, content, cancellationToken);
        }

    }

    /// <summary>
    /// General retry layer: resends on HttpRequestException and on status codes outside a fixed
    /// list, up to MaxRetryCount times after the first attempt.
    /// </summary>
    class HttpRetryHandler : DelegatingHandler
    {

        /// <summary>
        /// One budget for all attempts together, because a single timeout source is created before
        /// the loop.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>
        /// Counts retries after the first send, so a value of 3 allows four sends in all.
        /// </summary>
        public int MaxRetryCount { get; set; } = Settings.Default.MaxHttpRetryCount;

        /// <summary>
        /// Base delay in milliseconds, multiplied by the number of retries already made.
        /// </summary>
        public int RetryInterval { get; set; } = 200;

        private readonly Logger Logger = Logger.GetInstance();


        public HttpRetryHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }


        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            int retries = 0;

            // The caller's token is linked in by a callback that cancels the timeout source; the
            // ObjectDisposedException catch covers a callback that runs as the source is being
            // disposed.
            using (var cancellationSource = new CancellationTokenSource(Timeout))
            using (var registration = cancellationToken.Register(() => { try { cancellationSource?.Cancel(); } catch (ObjectDisposedException) { } }))
            {
                while (true)
                {
                    HttpResponseMessage response = null;
                    try
                    {
                        response = await base.SendAsync(request, cancellationSource.Token).ConfigureAwait(false);
                    }
                    catch (HttpRequestException ex)
                    {
                        // A failure caused by caller cancellation or the overall timeout is
                        // rethrown rather than retried.
                        if (cancellationToken.IsCancellationRequested || cancellationSource.IsCancellationRequested)
                            throw;
                        if (retries >= MaxRetryCount)
                            throw new TormetoHubException(TormetoHubErrorCode.AuthorityError, "HTTP アクセス中に予期せぬエラーが発生しました。", ex);
                        Logger.Info("Retry HTTP " + request.Method.ToString() + " " + request.RequestUri.ToString() + "\n" + ex);
                    }

                    if (response != null)
                    {
                        // Once cancellation is requested, any response, even a failed one, is
                        // handed back rather than retried.
                        if (response.IsSuccessStatusCode || cancellationToken.IsCancellationRequested || cancellationSource.IsCancellationRequested)
                            return response;

                        // These client-side codes are returned without a retry so the caller can
                        // interpret them.
                        switch (response.StatusCode)
                        {
                            // 状況を認識する StatusCode はそのまま返す。
                            case HttpStatusCode.Unauthorized:
                            case HttpStatusCode.Forbidden:
                            case HttpStatusCode.BadRequest:
                            case HttpStatusCode.Gone:
                            case HttpStatusCode.NotFound:
                            case HttpStatusCode.NotAcceptable:
                            case HttpStatusCode.Conflict:
                                return response;
                        }

                        // 予期せぬ StatusCode については TormetoHubException に wrap する。
                        if (retries >= MaxRetryCount)
                            throw new TormetoHubException(TormetoHubErrorCode.AuthorityError, "HTTP アクセス中に予期せぬエラーが発生しました。", unexpectedResponseCode: response.StatusCode);
                        Logger.Info("Retry HTTP " + request.Method.ToString() + " " + request.RequestUri.ToString() + "\n" + response.StatusCode);
                        response.Dispose();
                    }

                    // The delay grows linearly: with the default 200 ms it is 0 ms before the
                    // first retry, 200 ms before the second and 400 ms before the third.
                    await Task.Delay(RetryInterval * retries, cancellationToken).ConfigureAwait(false);
                    retries++;
                }
            }
        }

    }




    /// <summary>
    /// Retries only HTTP 500 responses whose body mentions a timeout, with exponential waits; any
    /// other response is returned as is.
    /// </summary>
    class HubApiRetryHandler : DelegatingHandler
    {

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        private readonly Logger Logger = Logger.GetInstance();


        public HubApiRetryHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }


        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // With a limit of 6 the request is sent up to seven times, with waits of 1, 2, 4, 8,
            // 16 and 32 seconds, 63 seconds in all.
            int limit = 6;
            int times = 0;

            using (var cancellationSource = new CancellationTokenSource(Timeout))
            using (var registration = cancellationToken.Register(() => { try { cancellationSource?.Cancel(); } catch (ObjectDisposedException) { } }))
            {
                while (true)
                {
                    HttpResponseMessage response;
                    response = await base.SendAsync(request, cancellationSource.Token).ConfigureAwait(false);

                    if (response.StatusCode != HttpStatusCode.InternalServerError)
                        return response;

                    // The body is read to tell a server-side timeout apart from other 500 errors.
                    // A 500 without the phrase is passed up, where HttpRetryHandler treats it as
                    // an unexpected code and may resend it.
                    string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (responseContent.IndexOf("Timeout expired.", StringComparison.OrdinalIgnoreCase) < 0)
                        return response;

                    // After seven timeout responses, the body text becomes the exception message.
                    if (times >= limit)
                        throw new TormetoHubException(TormetoHubErrorCode.HubApiInternalError, responseContent);

                    Logger.Info("Retry HTTP " + request.Method.ToString() + " " + request.RequestUri.ToString() + "\n" + responseContent);
                    response.Dispose();
                    times++;
                    // times is incremented before the wait, so the first wait is
                    // CalculatePollingTime(1).
                    await Task.Delay(CalculatePollingTime(times), cancellationToken).ConfigureAwait(false);
                    continue;
                }
            }
        }


        /// <summary>
        /// 指定されたサイクル数から次のリトライまでの経過時間を秒で計算する。（エクスポネンシャル）
        /// </summary>
        /// <param name="times">何回目のリトライなのかを意味するサイクル数</param>
        /// <returns></returns>
        private static TimeSpan CalculatePollingTime(int times)
        {
            // A times value of 1 gives 2^0 = 1 second and 4 gives 8 seconds; values below 1 are
            // rejected.
            if (times < 1)
                throw new ArgumentOutOfRangeException("times は 1 以上の値を指定してください。");
            return TimeSpan.FromSeconds((int)Math.Pow(2, times - 1));
        }

    }

}
