/*
 * Obtains and caches OAuth/OpenID tokens for a client ID and endpoint, and sends authenticated API
 * requests with them. Each constructor fixes one grant type: authorization_code with a WinForms
 * Control or WPF Window as login dialog owner, or password with stored credentials.
 * AuthorizeAsync, serialized per client@endpoint by a shared semaphore, tries the cached token
 * (introspecting it once), then its refresh token, then the login dialog or password grant, and
 * saves what it gets. SendAsync authorizes on every call and adds the bearer, app ID and
 * User-Agent headers. AuthorizationCodeAsync runs a PKCE browser flow through a local HTTP
 * listener.
 */
namespace TORMETO.Hub
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TORMETO.BaseFramework;
    using TORMETO.BaseFramework.Services;
    using TORMETO.Hub.Models;

    /// <summary>
    /// TORMETO Hub クライアントを表します。
    /// </summary>
    [DebuggerDisplay("ClientId = {ClientId}, Endpoint = {Endpoint}, GrantType = {GrantType}, AppId = {AppId}, AppName = {AppName}")]
    public class TORMETOHubClient
    {
        /// <summary>
        /// 認証同期用のセマフォのコレクションを取得および設定します。
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_AuthorizeSyncSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// TORMETOHubClient クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="clientId">クライアントIDを指定します。</param>
        /// <param name="endpoint">認証サーバーおよび連携利用APIのエンドポイントURLを指定します。。</param>
        /// <param name="appName">連携利用アプリケーション名を指定します。</param>
        /// <param name="owner">親画面を指定します。</param>
        /// <param name="callerAppId">呼び出し元のアプリケーションIDを指定します。指定しない場合は、モジュールを設計しているPCAシステム部品のアプリケーションIDが適用されます。</param>
        /// <param name="userAgent">HTTP要求に設定する User-Agent を指定します。指定しない場合は、モジュールを設計しているPCAシステム部品およびOSの情報が適用されます。</param>
        public TORMETOHubClient(string clientId, string endpoint, string appName, Control owner, string callerAppId = null, string userAgent = null)
        {
            // The three constructors share these checks and differ only in how the user is
            // identified. The endpoint is accepted only when TokenInfo.TryCreateEndpointUrl
            // succeeds, and the value it returns becomes Endpoint.
            if (string.IsNullOrEmpty(clientId))
                throw new ArgumentException("clientId を NULL または空にすることはできません。", nameof(clientId));

            if (!TokenInfo.TryCreateEndpointUrl(endpoint, out var fixedEndpoint))
                throw new UriFormatException("endpoint はサポート対象のアプリケーションのエンドポイントではありません。");

            if (string.IsNullOrEmpty(appName))
                throw new ArgumentException("appName を NULL または空にすることはできません。", nameof(appName));

            if (owner == null)
                throw new ArgumentNullException(nameof(owner));

            // A WinForms owner selects the authorization_code grant, and OwnerWindow stays null,
            // which makes AuthorizeAsync take the WinForms dialog branch.
            GrantType = GrantType.authorization_code;
            ClientId = clientId;
            Endpoint = fixedEndpoint;
            AppName = appName;
            Owner = owner;
            // Null arguments fall back to the process-wide defaults computed once by the static
            // constructor.
            CallerAppId = callerAppId ?? DefaultCallerAppId;
            UserAgent = userAgent ?? DefaultUserAgent;
        }

        /// <summary>
        /// TORMETOHubClient クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="clientId">クライアントIDを指定します。</param>
        /// <param name="endpoint">認証サーバーおよび連携利用APIのエンドポイントURLを指定します。。</param>
        /// <param name="appName">連携利用アプリケーション名を指定します。</param>
        /// <param name="ownerWindow">親ウィンドウを指定します。</param>
        /// <param name="callerAppId">呼び出し元のアプリケーションIDを指定します。指定しない場合は、モジュールを設計しているPCAシステム部品のアプリケーションIDが適用されます。</param>
        /// <param name="userAgent">HTTP要求に設定する User-Agent を指定します。指定しない場合は、モジュールを設計しているPCAシステム部品およびOSの情報が適用されます。</param>
        public TORMETOHubClient(string clientId, string endpoint, string appName, Window ownerWindow, string callerAppId = null, string userAgent = null)
        {
            if (string.IsNullOrEmpty(clientId))
                throw new ArgumentException("clientId を NULL または空にすることはできません。", nameof(clientId));

            if (!TokenInfo.TryCreateEndpointUrl(endpoint, out var fixedEndpoint))
                throw new UriFormatException("endpoint はサポート対象のアプリケーションのエンドポイントではありません。");

            if (string.IsNullOrEmpty(appName))
                throw new ArgumentException("appName を NULL または空にすることはできません。", nameof(appName));

            if (ownerWindow == null)
                throw new ArgumentNullException(nameof(ownerWindow));

            // Owner stays null here, so AuthorizeAsync takes the WPF branch and shows
            // AuthorizeDialogWpf on this window's dispatcher.
            GrantType = GrantType.authorization_code;
            ClientId = clientId;
            Endpoint = fixedEndpoint;
            AppName = appName;
            OwnerWindow = ownerWindow;
            CallerAppId = callerAppId ?? DefaultCallerAppId;
            UserAgent = userAgent ?? DefaultUserAgent;
        }

        /// <summary>
        /// TORMETOHubClient クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="clientId">クライアントIDを指定します。</param>
        /// <param name="endpoint">認証サーバーおよび連携利用APIのエンドポイントURLを指定します。。</param>
        /// <param name="userName">ログイン名を指定します。</param>
        /// <param name="password">パスワードを指定します。</param>
        /// <param name="callerAppId">呼び出し元のアプリケーションIDを指定します。指定しない場合は、モジュールを設計しているPCAシステム部品のアプリケーションIDが適用されます。</param>
        /// <param name="userAgent">HTTP要求に設定する User-Agent を指定します。指定しない場合は、モジュールを設計しているPCAシステム部品およびOSの情報が適用されます。</param>
        public TORMETOHubClient(string clientId, string endpoint, string userName, string password, string callerAppId = null, string userAgent = null)
        {
            if (string.IsNullOrEmpty(clientId))
                throw new ArgumentException("clientId を NULL または空にすることはできません。", nameof(clientId));

            if (!TokenInfo.TryCreateEndpointUrl(endpoint, out var fixedEndpoint))
                throw new UriFormatException("endpoint はサポート対象のアプリケーションのエンドポイントではありません。");

            // Only userName is checked; password is stored as given and is sent in the password
            // grant request.
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName を NULL または空にすることはできません。", nameof(userName));

            // No owner is set, so this client never shows a login dialog and AuthorizeAsync posts
            // the credentials directly.
            GrantType = GrantType.password;
            ClientId = clientId;
            Endpoint = fixedEndpoint;
            AppName = null;
            Owner = null;
            UserName = userName;
            Password = password;
            CallerAppId = callerAppId ?? DefaultCallerAppId;
            UserAgent = userAgent ?? DefaultUserAgent;
        }

        /// <summary>
        /// 既定の callerAppId および UserAgent を初期化します。
        /// </summary>
        static TORMETOHubClient()
        {
            // Any failure while reading the environment or the version file switches both defaults
            // to fixed placeholder values, so type initialization itself does not fail.
            try
            {
                var appId = UsageFeedbackEnvironment.AppId;
                var appAlias = UsageFeedbackEnvironment.AppAlias;
                var programVersion = UsageFeedbackEnvironment.ProgramVersion;
                var purchaseType = UsageFeedbackEnvironment.PurchaseType;
                var versionSettings = VersionSettings.FromFile();

                DefaultCallerAppId = appId;

                // Each value is URL-encoded so spaces or semicolons inside it cannot break the ";
                // "-separated list.
                var items = new List<string>()
                {
                    "AppId " + HttpUtility.UrlEncode(appId),
                    "AppAlias " + HttpUtility.UrlEncode(appAlias),
                    "Ver " + HttpUtility.UrlEncode(versionSettings.PublicVersion),
                    "Rev " + HttpUtility.UrlEncode(versionSettings.PublicRevision),
                    "Patch " + HttpUtility.UrlEncode(versionSettings.FormattedUpdatePatch),
                    "Purchase " + HttpUtility.UrlEncode(purchaseType),
                };
                // For example, appId "A" and programVersion "1.2" give "TORMETO-A/1.2 (AppId A;
                // AppAlias …; Ver …; Rev …; Patch …; Purchase …)".
                DefaultUserAgent = $"TORMETO-{appId}/{programVersion} ({string.Join("; ", items)})";
            }
            catch (Exception)
            {
                DefaultCallerAppId = "unknown";
                DefaultUserAgent = "TORMETO-unknown/0.0";
            }
        }

        /// <summary>
        /// 既定の callerAppId を取得します。
        /// </summary>
        public static string DefaultCallerAppId { get; }

        /// <summary>
        /// 既定の UserAgent を取得します。
        /// </summary>
        public static string DefaultUserAgent { get; }

        /// <summary>
        /// 認証の種類を取得します。
        /// </summary>
        private GrantType GrantType { get; }

        /// <summary>
        /// クライアントIDを取得します。
        /// </summary>
        public string ClientId { get; }

        /// <summary>
        /// 認証サーバーおよび連携利用APIのエンドポイントURLを取得します。
        /// </summary>
        public string Endpoint { get; }

        /// <summary>
        /// 呼出し元アプリケーションIDを取得します。
        /// </summary>
        public string CallerAppId { get; }

        /// <summary>
        /// アプリケーション識別名を取得します。 (password grantを使用しない場合はnull, GrantTypeがauthorization_codeの場合は必須)
        /// </summary>
        public string AppName { get; }

        /// <summary>
        /// HTTP要求に設定する User-Agent を取得します。
        /// </summary>
        public string UserAgent { get; }

        /// <summary>
        /// ユーザー資格情報入力時の親画面を取得します。
        /// </summary>
        public Control Owner { get; }

        /// <summary>
        /// ユーザー資格情報入力時の親ウィンドウを取得します。
        /// </summary>
        public Window OwnerWindow { get; }

        /// <summary>
        /// ユーザーの login_name を取得します。
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// ユーザーのパスワードを取得します。
        /// </summary>
        private string Password { get; }

        /// <summary>
        /// ルートAuthのベースURLを取得します。
        /// </summary>
        public string RootAuthUrl => Url.Combine(Endpoint, "/auth/v1");

        /// <summary>
        /// TokenIssuerを取得します。
        /// </summary>
        public string TokenIssuer => Url.Combine(Endpoint, "/auth");

        /// <summary>
        /// ルートPlus APIのベースURLを取得します。
        /// </summary>
        public string RootPlusApiUrl => Url.Combine(Endpoint, "/g/api/v1");

        /// <summary>
        /// Process-wide set of client@endpoint keys whose login dialog was cancelled, compared
        /// case-insensitively. Null means the skip feature is off, and every use goes through ?.,
        /// so nothing is recorded or checked in that state.
        /// </summary>
        private static HashSet<string> s_cancelledApp = null;

        /// <summary>
        /// 認証を試行します。
        /// ログイン画面を表示し、認可されたトークン情報を取得します。
        /// </summary>
        /// <param name="cancellationToken">キャンセルトークンを指定します。</param>
        /// <exceptions cref="TormetoHubException">適切な認証トークンが得られないような処理に失敗した場合に送出します。</exceptions>
        /// <returns>トークン情報を返します。</returns>
        public async Task<TokenInfo> AuthorizeAsync(CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false, bool ignore_token_cache = false)
        {
            // The cached token is loaded before the semaphore is taken. ignore_token_cache
            // replaces it with an empty one, so introspection and refresh are skipped and a fresh
            // login follows.
            var tokenInfo = TokenInfo.Get(ClientId, Endpoint) ?? new TokenInfo() { client_id = ClientId, endpoint = Endpoint };
            if (ignore_token_cache)
                tokenInfo = new TokenInfo() { client_id = ClientId, endpoint = Endpoint };
            // A token flagged cancel_persistent makes the call fail at once with
            // OperationCanceledException, before any network call or dialog, unless
            // ignore_cancel_persistent is true.
            if (tokenInfo.cancel_persistent && !ignore_cancel_persistent)
                throw new OperationCanceledException(cancellationToken);

            var clientEndpoint = $"{tokenInfo.client_id}@{tokenInfo.endpoint}";
            // There is one single-slot semaphore per client@endpoint, so concurrent callers for
            // the same pair wait while one of them refreshes or logs in. Entries are never removed
            // from the dictionary.
            var semaphore = s_AuthorizeSyncSemaphores.GetOrAdd(clientEndpoint, _ => new SemaphoreSlim(1, 1));

            // The wait happens before the try, so a cancellation during the wait throws without
            // reaching the finally, which would otherwise release a slot that was never taken.
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // 認証済みかつ未検証かつ持っているトークンが invalid ならトークンを破棄
                if (!string.IsNullOrEmpty(tokenInfo.access_token) && !tokenInfo.validated)
                {
                    try
                    {
                        // When introspection returns true, the token is marked validated and
                        // saved, so later calls skip this round trip. When it returns false, the
                        // token stays unvalidated and the flow continues to the refresh step.
                        if (await OpenIdUtility.IntrospectTokenAsync(RootAuthUrl, tokenInfo, TokenType.access_token, cancellationToken).ConfigureAwait(false))
                        {
                            tokenInfo.validated = true;
                            tokenInfo.Save();
                        }
                    }
                    catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                    {
                        // Only the caller's own cancellation passes through; any other exception,
                        // including a cancellation tied to another token, discards the stored
                        // token.
                        throw;
                    }
                    catch (Exception)
                    {
                        tokenInfo.Remove();
                    }
                }

                // 認証済みの場合、期限が 1 分以上残っていれば返却
                if (tokenInfo.validated)
                {
                    // Both sides use local time, so a token expiring in 30 seconds fails this
                    // check and is refreshed, while one expiring in 5 minutes is returned as is.
                    if ((tokenInfo.expires - DateTime.Now).TotalSeconds >= 60)
                    {
                        return tokenInfo;
                    }
                }

                // Refresh Token がある場合
                if (!string.IsNullOrEmpty(tokenInfo.refresh_token))
                {
                    try
                    {
                        // The refreshed token replaces the local one and is saved and returned at
                        // once. If the refresh fails, the stored token is removed and the code
                        // falls through to a new login.
                        tokenInfo = await OpenIdUtility.RefreshTokenAsync(RootAuthUrl, TokenIssuer, RootPlusApiUrl, tokenInfo, CallerAppId, UserAgent, cancellationToken).ConfigureAwait(false);
                        tokenInfo.Save();
                        return tokenInfo;
                    }
                    catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        tokenInfo.Remove();
                    }
                }

                // Token の永続化データなし

                // ログインダイアログ表示
                try
                {
                    if (GrantType == GrantType.authorization_code)
                    {
                        // This is the same client@endpoint key the semaphore uses, here applied to
                        // the cancelled-app set.
                        var appKey = $"{tokenInfo.client_id}@{tokenInfo.endpoint}";
                        // When the skip feature is on and this pair was cancelled earlier, no
                        // dialog is shown until ResetAuthorizeCanceled or
                        // SetSkipAuthorizeOnCanceledApp clears the entry.
                        if (s_cancelledApp?.Contains(appKey) ?? false)
                            throw new OperationCanceledException(cancellationToken);

                        // The authorization_code constructors set exactly one of Owner and
                        // OwnerWindow, and the WinForms branch is checked first.
                        if (Owner != null)
                        {
                            Owner.Run(() =>
                            {
                                using (var dlg = new AuthorizeDialog(this, !ignore_cancel_persistent))
                                {
                                    // The dialog is shown modally over the owner's form, after
                                    // which the owner is brought back to the front.
                                    var result = dlg.ShowDialog(Owner.FindForm());
                                    Owner.ActivateToFront();

                                    switch (result)
                                    {
                                        // OK takes the dialog's token as the result and saves it.
                                        // Cancel remembers the key if skipping is on and raises a
                                        // cancellation carrying the caller's token. Any other
                                        // result raises NotSupportedException.
                                        case DialogResult.OK:
                                            tokenInfo = dlg.TokenInfo;
                                            tokenInfo.Save();
                                            break;
                                        case DialogResult.Cancel:
                                            s_cancelledApp?.Add(appKey);
                                            throw new OperationCanceledException(cancellationToken);
                                        default:
                                            throw new NotSupportedException();
                                    }
                                }
                            });
                        }
                        else if (OwnerWindow != null)
                        {
                            // Dispatcher.Invoke runs the dialog synchronously on the window's UI
                            // thread and rethrows the delegate's exceptions on this thread.
                            OwnerWindow.Dispatcher.Invoke(() =>
                            {
                                var dlg = new AuthorizeDialogWpf(this, !ignore_cancel_persistent) { Owner = OwnerWindow };
                                var result = dlg.ShowDialog();
                                OwnerWindow.Activate();

                                // The nullable result maps true to success, false to a
                                // cancellation like the WinForms Cancel case, and null to
                                // NotSupportedException.
                                if (result != null)
                                {
                                    if (result.Value)
                                    {
                                        tokenInfo = dlg.TokenInfo;
                                        tokenInfo.Save();
                                    }
                                    else
                                    {
                                        s_cancelledApp?.Add(appKey);
                                        throw new OperationCanceledException(cancellationToken);
                                    }
                                }
                                else
                                {
                                    throw new NotSupportedException();
                                }
                            });
                        }
                    }
                    else if (GrantType == GrantType.password)
                    {
                        // The credentials are posted as a form to the token endpoint under
                        // RootAuthUrl.
                        var tokenResponse = await HttpClientService.PostAsync($"{RootAuthUrl.TrimEnd('/')}/connect/Token", new FormUrlEncodedContent(new Dictionary<string, string>()
                        {
                            {"grant_type", "password"}, // パスワードグラント認証
                            {"scope", "openid offline_access any.all"}, // openid offline_access を使用したリフレッシュトークン取得, スコープを指定した Atomic API が使用可能
                            {"username", UserName}, // ユーザー名
                            {"password", Password}, // パスワード
                            {"client_id", ClientId} // クライアントID
                        }), cancellationToken).ConfigureAwait(false);

                        // A non-success status throws here, which removes the stored token and is
                        // wrapped as an authorization error below.
                        tokenResponse.EnsureSuccessStatusCode();

                        var tokenResponseString = await tokenResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The JSON response fills the TokenInfo fields, and client_id and endpoint
                        // are then overwritten with this client's values.
                        var token = JsonConvert.DeserializeObject<TokenInfo>(tokenResponseString);
                        token.client_id = ClientId;
                        token.endpoint = Endpoint;
                        // This request sent no nonce, so none is stored.
                        token.nonce = null;
                        // The relative lifetime becomes an absolute local time; for example,
                        // expires_in 3600 gives an expiry one hour after this line runs.
                        token.expires = DateTime.Now.AddSeconds(token.expires_in);

                        // 検証
                        await OpenIdUtility.ValidateIdTokenAsync(RootAuthUrl, TokenIssuer, token, cancellationToken).ConfigureAwait(false);

                        // login_name 取得
                        var myInfo = await HttpClientService.SendAsync(new HttpRequestMessage(HttpMethod.Get, Url.Combine(RootPlusApiUrl, "/users/me"))
                            .WithHeader("X-TORMETO-AppId", CallerAppId)
                            .WithHeader("User-Agent", UserAgent, true)
                            .WithHeader("Authorization", "Bearer " + token.access_token)).ConfigureAwait(false);

                        myInfo.EnsureSuccessStatusCode();
                        var myInfoJson = await myInfo.Content.ReadAsJsonAsync().ConfigureAwait(false);

                        token.login_name = myInfoJson.Value<string>("login_name");
                        // The token counts as validated right away, so the next AuthorizeAsync
                        // call skips introspection while at least a minute of its lifetime is
                        // left.
                        token.validated = true;

                        // 取得した情報を抽出して取得
                        tokenInfo = token;
                        // 取得した情報を元に tokenInfo および tokenKey を設定および保存
                        token.Save();
                    }
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as an HTTP error or an unexpected dialog result,
                    // removes the stored token and is wrapped, so callers see one exception type.
                    tokenInfo.Remove();
                    throw new TormetoHubAuthorizationException("認証に失敗しました。", ex);
                }

                return tokenInfo;
            }
            finally
            {
                // The semaphore is released on every exit after a successful wait, including early
                // returns and exceptions. The slot stays held for the whole time a login dialog is
                // open.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Runs the authorization code flow with PKCE. It opens the authorize page, waits on a
        /// localhost listener for the redirect carrying a code or an error, exchanges the code for
        /// tokens and fetches login_name. The token is returned without being saved or marked
        /// validated.
        /// </summary>
        public async Task<TokenInfo> AuthorizationCodeAsync(CancellationToken cancellationToken)
        {
            HttpListener listener = null;
            try
            {
                var code_verifier = OpenIdUtility.CreateRandomUrlSafeBase64String(96);//ユーザごと変える (96 バイトは 128 文字: RFC 7636 の上限)
                // Only the challenge travels in the authorize URL, declared as S256. The verifier
                // itself is sent later in the token request, so the server can match the two.
                var code_challenge = OpenIdUtility.CreateCodeChallenge(code_verifier);
                // The nonce goes into the authorize request and is kept on the returned token.
                var nonce = OpenIdUtility.CreateRandomUrlSafeBase64String(32);
                var stateString = OpenIdUtility.CreateRandomUrlSafeBase64String(12);//ユーザごと変える

                string redirect_uri = string.Empty;
                string code = string.Empty;
                string error = string.Empty;
                var port = 0;
                // The listener reports the port it bound through port, and the redirect URI is
                // built from that port.
                listener = OpenIdUtility.StartHttpListener(20000, 1000, out port);
                // The same string must be sent again in the token request, because OAuth requires
                // the redirect URI there to match the one used when authorizing.
                redirect_uri = $"http://localhost:{port}/";

                // The authorize URL carries the client ID, the redirect URI, the challenge, the
                // nonce and the state, with every random value freshly generated for this call.
                Process.Start(Url.Combine(RootAuthUrl, "/connect/authorize?" +
                    "&response_type=code" +
                    "&prompt=consent" +
                    "&scope=" + HttpUtility.UrlEncode("openid offline_access any.all") +
                    "&client_id=" + HttpUtility.UrlEncode(ClientId) +
                    "&redirect_uri=" + HttpUtility.UrlEncode(redirect_uri) +
                    "&code_challenge=" + code_challenge + "&code_challenge_method=S256" +
                    "&nonce=" + nonce +
                    "&state=" + stateString));

                var loopcount = 0;
                while (true)
                {
                    // Waits for the next request to the listener, passing the caller's token to
                    // the wait.
                    var context = await listener.GetContextAsync(cancellationToken).ConfigureAwait(false);

                    var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
                    code = query["code"];
                    error = query["error"];
                    // Only a request carrying code or error ends the exchange. It is answered with
                    // a 303 redirect to the finished page, with AppName in the query, before the
                    // result is examined.
                    if (!string.IsNullOrEmpty(code) || !string.IsNullOrEmpty(error))
                    {
                        context.Response.StatusCode = 303;
                        context.Response.AddHeader("Location", Url.Combine(RootAuthUrl, "/home/finished-redirect?appName=" + HttpUtility.UrlEncode(AppName)));
                        context.Response.OutputStream.Close();

                        // If both parameters are present, the code wins and the loop ends.
                        if (!string.IsNullOrEmpty(query["code"]))
                        {
                            code = query["code"];
                            break;
                        }
                        else if (!string.IsNullOrEmpty(query["error"]))
                        {
                            // A denial is raised as a cancellation carrying the caller's token, so
                            // the filter below passes it through unwrapped rather than as an
                            // authorization error.
                            throw new OperationCanceledException("認可が拒否されました。 (" + query["error"] + ")", cancellationToken);
                        }
                    }
                    else
                    {
                        context.Response.Close(); // favicon などの他の要求にも応答を返す
                    }

                    loopcount++;
                }

                // Exchanges the code, sending the verifier and the same redirect_uri; a
                // non-success status throws and is wrapped below.
                var tokenResponse = await HttpClientService.PostAsync(
                    Url.Combine(RootAuthUrl, "/connect/Token"),
                    new FormUrlEncodedContent(new Dictionary<string, string>()
                    {
                        ["grant_type"] = "authorization_code",
                        ["code_verifier"] = code_verifier,
                        ["code"] = code,
                        ["redirect_uri"] = redirect_uri,
                        ["client_id"] = ClientId
                    }), cancellationToken).ConfigureAwait(false);

                tokenResponse.EnsureSuccessStatusCode();

                var tokenResponseString = await tokenResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var token = JsonConvert.DeserializeObject<TokenInfo>(tokenResponseString);
                token.client_id = ClientId;
                token.endpoint = Endpoint;
                token.nonce = nonce;
                // Uses the same local-time expiry calculation as the password grant.
                token.expires = DateTime.Now.AddSeconds(token.expires_in);

                // 取得した access_token で private API に呼び出しを行うので、id_token は使用せず最低限の検証だけしておく
                await OpenIdUtility.ValidateIdTokenAsync(RootAuthUrl, TokenIssuer, token, cancellationToken).ConfigureAwait(false);

                // login_name を取得
                var myInfo = await HttpClientService.SendAsync(new HttpRequestMessage(HttpMethod.Get, Url.Combine(RootPlusApiUrl, "/users/me"))
                    .WithHeader("X-TORMETO-AppId", CallerAppId)
                    .WithHeader("User-Agent", UserAgent, true)
                    .WithHeader("Authorization", "Bearer " + token.access_token)).ConfigureAwait(false);

                myInfo.EnsureSuccessStatusCode();

                // login_name is read from the /users/me JSON, and a missing property yields null
                // rather than an error.
                var myInfoJson = JObject.Parse(await myInfo.Content.ReadAsStringAsync().ConfigureAwait(false));
                token.login_name = myInfoJson.Value<string>("login_name");

                return token;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Everything other than the caller's own cancellation, such as listener, HTTP or
                // parsing errors, is wrapped in TormetoHubAuthorizationException.
                throw new TormetoHubAuthorizationException("認証中にエラーが発生しました。", ex);
            }
            finally
            {
                // The close is scheduled two seconds later on a continuation that is not awaited,
                // so this method returns first. A null listener, left when starting it failed, is
                // skipped.
                Task.Delay(2000).ContinueWith(t =>
                {
                    if (listener?.IsListening ?? false)
                    {
                        listener.Close();
                    }
                });// HttpListenerをcloseし終わるのを待つ（はやすぎるとpreviewが表示されない場面があった）
            }
        }

        /// <summary>
        /// API を呼び出し、結果の応答を表す HTTP 応答メッセージを返す Task を返します。 (例: `GET /api/*`, `POST /api/order/*` 等)
        /// </summary>
        /// <param name="method">使用する HTTP メソッドを表す HttpMethod。</param>
        /// <param name="relativeUrl">リソースのための URL ( `Endpoint` プロパティからの相対 URL 文字列で指定) を表す文字列。 例: `"/users/me"`</param>
        /// <param name="content">送信する HTTP リクエスト コンテンツ。</param>
        /// <param name="headers">追加する HTTP リクエスト ヘッダー。</param>
        /// <param name="completionOption">非同期操作が完了した後で HttpResponseMessage で返される操作のオプションを表す HttpCompletionOption。 既定値は `HttpCompletionOption.ResponseContentRead`。</param>
        /// <param name="cancellationToken">処理を要求する際に使用するキャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">[こ機能は非推奨です] キャンセルした場合に永続化されるキャンセルをバイパスして認証ダイアログの表示を試みるかどうかを示す値。 (true = バイパスし認証ダイアログの表示を試みる, false = バイパスしない (既定値))。</param>
        /// <returns>
        /// 応答を表す HTTP 応答メッセージを返す Task。
        /// </returns>
        public async Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string relativeUrl,
            HttpContent content,
            IEnumerable<KeyValuePair<string, string>> headers = null,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            CancellationToken cancellationToken = default(CancellationToken),
            bool ignore_cancel_persistent = false)
        {
            try
            {
                // Every call goes through AuthorizeAsync, so it may reuse the cached token,
                // refresh it or show the login dialog before the request is sent.
                var tokenInfo = await AuthorizeAsync(cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);

                // Url.Combine trims slashes at the joint, so an Endpoint of "base/" with
                // "/users/me" gives "base/users/me". The path is joined to Endpoint itself, not to
                // RootPlusApiUrl, and caller headers are applied before the app ID, User-Agent and
                // Authorization headers.
                var httpRequest = new HttpRequestMessage(method, Url.Combine(Endpoint, relativeUrl))
                    .WithHeaders(headers)
                    .WithHeader("X-TORMETO-AppId", CallerAppId)
                    .WithHeader("User-Agent", UserAgent, true)
                    .WithHeader("Authorization", "Bearer " + tokenInfo.access_token);
                httpRequest.Content = content;

                return await HttpClientService.SendAsync(httpRequest, completionOption, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// API を呼び出し、結果の応答を表す HTTP 応答メッセージを返す Task を返します。 (例: `GET /api/*`, `POST /api/order/*` 等)
        /// </summary>
        /// <param name="method">使用する HTTP メソッドを表す HttpMethod。</param>
        /// <param name="relativeUrl">リソースのための URL ( `Endpoint` プロパティからの相対 URL 文字列で指定) を表す文字列。 例: `"/users/me"`</param>
        /// <param name="content">送信する HTTP リクエスト コンテンツ。</param>
        /// <param name="completionOption">非同期操作が完了した後で HttpResponseMessage で返される操作のオプションを表す HttpCompletionOption。 既定値は `HttpCompletionOption.ResponseContentRead`。</param>
        /// <param name="cancellationToken">処理を要求する際に使用するキャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">[こ機能は非推奨です] キャンセルした場合に永続化されるキャンセルをバイパスして認証ダイアログの表示を試みるかどうかを示す値。 (true = バイパスし認証ダイアログの表示を試みる, false = バイパスしない (既定値))。</param>
        /// <returns>
        /// 応答を表す HTTP 応答メッセージを返す Task。
        /// </returns>
        public Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string relativeUrl,
            HttpContent content,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            CancellationToken cancellationToken = default(CancellationToken),
            bool ignore_cancel_persistent = false)
        {
            // Forwards to the main overload with no extra headers, and the cast selects that
            // overload explicitly.
            return SendAsync(method, relativeUrl, content, (IEnumerable<KeyValuePair<string, string>>)null, completionOption, cancellationToken, ignore_cancel_persistent);
        }

        /// <summary>
        /// API を呼び出し、結果の応答を表す HTTP 応答メッセージを返す Task を返します。 (例: `GET /api/*`, `POST /api/order/*` 等)
        /// </summary>
        /// <param name="method">使用する HTTP メソッドを表す HttpMethod。</param>
        /// <param name="relativeUrl">リソースのための URL ( `Endpoint` プロパティからの相対 URL 文字列で指定) を表す文字列。 例: `"/users/me"`</param>
        /// <param name="content">送信する HTTP リクエスト コンテンツ。</param>
        /// <param name="cancellationToken">処理を要求する際に使用するキャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">[こ機能は非推奨です] キャンセルした場合に永続化されるキャンセルをバイパスして認証ダイアログの表示を試みるかどうかを示す値。 (true = バイパスし認証ダイアログの表示を試みる, false = バイパスしない (既定値))。</param>
        /// <returns>
        /// 応答を表す HTTP 応答メッセージを返す Task。
        /// </returns>
        public Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string relativeUrl,
            HttpContent content,
            CancellationToken cancellationToken = default(CancellationToken),
            bool ignore_cancel_persistent = false)
        {
            // Forwards the same way, with the completion option fixed to ResponseContentRead.
            return SendAsync(method, relativeUrl, content, (IEnumerable<KeyValuePair<string, string>>)null, HttpCompletionOption.ResponseContentRead, cancellationToken, ignore_cancel_persistent);
        }

        /// <summary>
        /// すでにキャンセル済みのアプリケーションの場合にログインダイアログの表示をスキップする設定を適用します。
        /// </summary>
        /// <remakrs>
        /// 1時間は認証をキャンセルしたアプリケーションを覚えており、AuthorizeAsync() を実行してもログインダイアログを表示せずに OperationCanceledException 例外を送出するようにします。
        /// ステータスバーにログインメニューを表示しているシステム向けの機能です。
        /// </remakrs>
        /// <param name="enabled">true : ログインダイアログの表示をスキップする、false : ログインダイアログの表示をスキップしない (既定値)</param>
        internal static void SetSkipAuthorizeOnCanceledApp(bool enabled)
        {
            // Enabling always starts an empty set, forgetting earlier cancellations. Disabling
            // drops the set, so no cancellation is recorded or checked.
            if (enabled)
            {
                s_cancelledApp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                s_cancelledApp = null;
            }
        }

        /// <summary>
        /// アプリケーション認証を最後にキャンセルしたかどうかを返します。
        /// </summary>
        /// <returns>アプリケーション認証を最後にキャンセルした場合は true、そうでない場合は false を返します。</returns>
        public bool IsAuthorizeCanceled()
        {
            // Uses the same client@endpoint form that AuthorizeAsync records on a dialog cancel,
            // and returns false whenever skipping is off.
            var appKey = $"{ClientId}@{Endpoint}";
            return s_cancelledApp?.Contains(appKey) ?? false;
        }

        /// <summary>
        /// アプリケーション認証を最後にキャンセルしたかどうかの結果をリセットします。
        /// </summary>
        public void ResetAuthorizeCanceled()
        {
            var appKey = $"{ClientId}@{Endpoint}";
            // Does nothing when skipping is off or the key is absent. Afterwards AuthorizeAsync no
            // longer skips the dialog for this pair because of an earlier cancel.
            s_cancelledApp?.Remove(appKey);
        }
    }
}
