/*
 * Provides the helpers for a loopback OpenID Connect sign-in. It builds random strings and SHA-256
 * challenges as unpadded URL-safe Base64 (the PKCE S256 form), opens a local HttpListener on the
 * first free port in a range, and calls the authority's discovery, token and introspection
 * endpoints. StartHttpListener draws ports lazily from EnumerateListenableTcpPorts, which first
 * gathers ports that are already listening or that the OS has excluded. RefreshTokenAsync runs
 * ValidateIdTokenAsync on the new token before it fetches the login name, so a refreshed token is
 * returned only after its ID token passes. Failures are traced; validation and refresh wrap them
 * in TormetoHubAuthorizationException, introspection returns false instead, and cancellation
 * requested by the caller is rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JwtSecurityTokenHandler = System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler;

namespace TORMETO.Hub
{
    /// <summary>
    /// TORMETO OpenID Connect ユーティリティです。
    /// </summary>
    internal static class OpenIdUtility
    {
        /// <summary>
        /// 指定されたバイト数のランダムな文字列を生成して URL エンコードされた Base64 文字列を返します。
        /// </summary>
        /// <param name="bytes">バイト数を指定します。</param>
        /// <returns>URL セーフな Base64 文字列を返します。</returns>
        public static string CreateRandomUrlSafeBase64String(int bytes)
        {
            // Uses the cryptographic generator, not System.Random, because the result becomes a
            // secret such as a code verifier or nonce. A zero size reaches
            // ToBase64UrlWithoutPadding and throws ArgumentException there.
            using (var rng = RandomNumberGenerator.Create())
            {
                var bin = new byte[bytes];
                rng.GetBytes(bin);
                // Worked length: 32 random bytes give 44 Base64 characters ending in one "=",
                // which is trimmed to 43 characters.
                return ToBase64UrlWithoutPadding(bin);
            }
        }

        /// <summary>
        /// 指定された暗号検証IDをもとに暗号チャレンジ値を生成して URL エンコードされた Base64 文字列を返します。
        /// </summary>
        /// <param name="codeVerifier">暗号検証IDを指定します。</param>
        /// <returns>URL セーフな Base64 文字列を返します。</returns>
        public static string CreateCodeChallenge(string codeVerifier)
        {
            using (var hash = SHA256.Create())
            {
                // The verifier is hashed as ASCII bytes. Any non-ASCII character becomes "?"
                // before hashing, so the challenge would not match a verifier that is hashed any
                // other way.
                return ToBase64UrlWithoutPadding(hash.ComputeHash(
                    Encoding.ASCII.GetBytes(codeVerifier)));
            }
        }

        /// <summary>
        /// バイト配列を URL 用の Base64 に変換してパディング文字を除去した文字列を返します。
        /// </summary>
        /// <param name="bytes">バイト配列を指定します。</param>
        /// <returns>変換した文字列を返します。</returns>
        public static string ToBase64UrlWithoutPadding(this byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            // Empty input is rejected rather than returning an empty string, so every caller gets
            // at least two characters back.
            if (bytes.Length == 0)
                throw new ArgumentException($"{nameof(bytes)} is empty.");

            // Example: bytes FB FF encode as "+/8="; trimming "=" and mapping "+" to "-" and "/"
            // to "_" gives "-_8".
            return Convert.ToBase64String(bytes)
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// URL 用の Base64 を元のバイト配列に戻します。
        /// </summary>
        /// <param name="value">URL 用の Base64 文字列を指定します。</param>
        /// <returns>元のバイト配列を返します。</returns>
        public static byte[] FromBase64UrlWithoutPadding(this string value)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException(nameof(value));

            // Restores the padding that ToBase64UrlWithoutPadding trimmed, using the length modulo
            // 4. For example, "-_8" has length 3, so one "=" is added and the string decodes back
            // to FB FF after the character mapping is reversed.
            var mod = value.Length % 4;
            value += mod == 1 ? "===" : mod == 2 ? "==" : mod == 3 ? "=" : string.Empty;
            return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/'));
        }

        /// <summary>
        /// 指定されたポート番号から順にリスニングする HTTP ハンドラを返します。
        /// </summary>
        /// <param name="startPort">リスニングを開始するポート番号を指定します。</param>
        /// <param name="portCount">ポート数を指定します。</param>
        /// <param name="listenPort">リスニングを開始できたポート番号を返します。</param>
        /// <returns>HTTP ハンドラを返します。</returns>
        public static HttpListener StartHttpListener(int startPort, int portCount, out int listenPort)
        {
            // Ports at or below 1024 are refused, so the listener is only attempted in the
            // unprivileged range.
            if (startPort < 1025)
                throw new ArgumentOutOfRangeException(nameof(startPort));

            if (portCount < 1)
                throw new ArgumentOutOfRangeException(nameof(portCount));

            // Every address that "localhost" resolves to must be a loopback address. Otherwise the
            // prefix below could expose the redirect listener beyond this machine, so the method
            // refuses to start.
            if (!Dns.GetHostAddresses("localhost").All(addr => IPAddress.IsLoopback(addr)))
                throw new SecurityException("localhost はループバックアドレスではありません。HTTP リスナーを開始しません。");

            listenPort = -1;
            // The port enumerator is lazy, so the scan of reserved ports runs only when this loop
            // begins. The loop then tries each candidate in ascending order.
            foreach (var port in EnumerateListenableTcpPorts(startPort, portCount))
            {
                try
                {
                    // The prefix uses the host name "localhost", which the check above has tied to
                    // loopback addresses only. The first port where Start succeeds is reported
                    // through listenPort, and the running listener belongs to the caller.
                    var listener = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
                    listener.Start();
                    listenPort = port;
                    return listener;
                }
                catch (HttpListenerException ex)
                {
                    // An HttpListenerException here usually means the port could not be bound, so
                    // it is only logged as a warning and the next port is tried.
                    System.Diagnostics.Trace.TraceWarning("{0}", ex.Message);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError("{0}", ex.Message);
                    // Any other failure is not specific to the port, so the loop stops and the
                    // exception goes to the caller.
                    throw;
                }
            }

            // Reached when every candidate was reserved or failed to bind. In that case listenPort
            // is left at -1.
            throw new HttpListenerException(5, "HTTP リスナーを開始できませんでした。");
        }

        /// <summary>
        /// 指定されたポート範囲のうちで、利用可能なポート番号を順次返します。
        /// </summary>
        /// <param name="startPort">ポート範囲の開始番号を指定します。</param>
        /// <param name="portCount">ポート範囲のポート数を指定します。</param>
        /// <returns>利用可能なポート番号を返します。</returns>
        private static IEnumerable<int> EnumerateListenableTcpPorts(int startPort, int portCount)
        {
            // Collects every port to skip: ports with active TCP listeners, plus the TCP ranges
            // that the system has excluded for IPv4.
            var reservedPorts = new HashSet<int>();

            try
            {
                var globalProp = IPGlobalProperties.GetIPGlobalProperties();

                foreach (var endpoint in globalProp.GetActiveTcpListeners())
                {
                    reservedPorts.Add(endpoint.Port);
                }

                // Runs netsh through the command interpreter named by ComSpec and captures its
                // standard output line by line. If this step fails, the exception is logged and
                // the ports gathered so far are still used.
                using (var p = new System.Diagnostics.Process())
                {
                    p.StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Environment.GetEnvironmentVariable("ComSpec"),
                        Arguments = $@"/c netsh int ipv4 show excludedportrange protocol=tcp",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                    };

                    // The output handler runs on another thread. The semaphore lets only one
                    // handler add to the non-thread-safe HashSet at a time.
                    var semaphore = new SemaphoreSlim(1, 1);
                    p.OutputDataReceived += (sender, e) =>
                    {
                        try
                        {
                            semaphore.Wait();
                            // A null Data value marks the end of the output stream, so there is
                            // nothing to parse.
                            if (e.Data == null) return;

                            // Accepts only lines made of two numbers, optionally followed by "*".
                            // Header and separator lines do not match and are ignored. For
                            // example, a line with 50000 and 50059 reserves all 60 ports, both
                            // ends included.
                            var m = System.Text.RegularExpressions.Regex.Match(
                                e.Data.TrimEnd(),
                                @"^\s*(?<start>\d+)\s+(?<end>\d+)(\s+\*)?$",
                                System.Text.RegularExpressions.RegexOptions.Compiled);

                            if (m.Success)
                            {
                                var rangeStart = int.Parse(m.Groups["start"].Value);
                                var rangeEnd = int.Parse(m.Groups["end"].Value);

                                for (var i = rangeStart; i <= rangeEnd; i++)
                                {
                                    reservedPorts.Add(i);
                                }
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.WaitForExit();

                    // This Wait and Release pair blocks until no output handler is holding the
                    // semaphore, so the set is complete before it is read below.
                    semaphore.Wait();
                    semaphore.Release();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("{0}", ex.Message);
            }

            // Yields startPort through startPort + portCount - 1, skipping reserved ports.
            // Example: with start 50000, count 3 and 50000–50001 reserved, only 50002 is yielded.
            for (var i = 0; i < portCount; i++)
            {
                var port = startPort + i;
                if (reservedPorts.Contains(port))
                {
                    continue;
                }

                yield return port;
            }
        }

        /// <summary>
        /// 指定されたトークン情報の ID トークンを検証します。
        /// </summary>
        /// <param name="root_auth">認証局のルートURLを指定します。</param>
        /// <param name="issuer">イシュア―を指定します。</param>
        /// <param name="token">トークン情報を指定します。</param>
        /// <param name="cancellationToken">非同期呼び出しキャンセル要求の通知を伝達するためのキャンセル トークンを指定します。</param>
        /// <returns>タスクを返します。</returns>
        public static async Task ValidateIdTokenAsync(
            string root_auth,
            string issuer, 
            TokenInfo token, 
            CancellationToken cancellationToken)
        {
            if (String.IsNullOrEmpty(root_auth))
                throw new ArgumentException($"{nameof(root_auth)} is null or empty.");

            if (String.IsNullOrEmpty(issuer))
                throw new ArgumentException($"{nameof(issuer)} is null or empty.");

            if (token == null)
                throw new ArgumentNullException(nameof(token));

            if (String.IsNullOrEmpty(token.id_token))
                throw new ArgumentException($"id_token is null or empty.");

            if (String.IsNullOrEmpty(token.client_id))
                throw new ArgumentException("client_id is null or empty.");

            try
            {
                // Decodes the second segment of the JWT, the payload, without verifying it, only
                // to read the nonce. A token with fewer than two dot-separated parts throws here
                // and is wrapped below.
                var payload = JObject.Parse(
                    Encoding.ASCII.GetString(
                        token.id_token.Split('.')[1].FromBase64UrlWithoutPadding()));

                // The nonce is compared only when the stored token has one. An empty stored nonce
                // skips this check.
                if (!String.IsNullOrEmpty(token.nonce) && payload.Value<string>("nonce") != token.nonce)
                    throw new Exception("ID トークンの nonce が不正です。");

                var httpClient = HttpClientService.Create(root_auth);
                // Loads the authority's discovery document over HTTPS to get its current signing
                // keys. The configuration manager is built new on each call.
                var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    Url.Combine(root_auth, ".well-known/openid-configuration"),
                    new OpenIdConnectConfigurationRetriever(),
                    new HttpDocumentRetriever(httpClient) { RequireHttps = true });
                var wellknown = await configurationManager.GetConfigurationAsync(cancellationToken);

                var tokenHandler = new JwtSecurityTokenHandler();
                // Checks the signature against the discovered keys, the issuer against the given
                // value, the audience against client_id, and the presence and validity of the
                // expiry. The two-minute skew means a token whose exp is 10:00 is still accepted
                // at 10:01:59.
                tokenHandler.ValidateToken(
                    token.id_token,
                    new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = issuer,
                        ValidateAudience = true,
                        ValidAudience = token.client_id,
                        RequireSignedTokens = true,
                        IssuerSigningKeys = wellknown.SigningKeys,
                        RequireExpirationTime = true,
                        ValidateLifetime = true,
                        ClockSkew = TimeSpan.FromMinutes(2),
                    },
                    out _);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("{0}", ex.Message);
                // Every validation, parsing or network failure is reported as the same
                // authorization exception, with the cause as the inner exception.
                throw new TormetoHubAuthorizationException("不正な ID トークンです。", ex);
            }
        }

        /// <summary>
        /// 指定されたトークン情報のリフレッシュトークンでアクセストークンをリフレッシュさせます。
        /// </summary>
        /// <param name="root_auth">認証局のルートURLを指定します。</param>
        /// <param name="issuer">イシュア―を指定します。</param>
        /// <param name="root_g_api">TORMETO 会計 iX Web API の <code>g-api</code> のルート URL を指定します。</param>
        /// <param name="token">トークン情報を指定します。</param>
        /// <param name="callerAppId">呼び出し元のアプリケーション ID を指定します。</param>
        /// <param name="userAgent"><code>User-Agent</code> ヘッダーに指定する文字列を指定します。</param>
        /// <param name="cancellationToken">非同期呼び出しキャンセル要求の通知を伝達するためのキャンセル トークンを指定します。</param>
        /// <returns>更新された TokenInfo のタスクを返します。</returns>
        public static async Task<TokenInfo> RefreshTokenAsync(
            string root_auth,
            string issuer,
            string root_g_api,
            TokenInfo token,
            string callerAppId, 
            string userAgent, 
            CancellationToken cancellationToken)
        {
            if (String.IsNullOrEmpty(root_auth))
                throw new ArgumentException($"{nameof(root_auth)} is null or empty.");

            if (String.IsNullOrEmpty(issuer))
                throw new ArgumentException($"{nameof(issuer)} is null or empty.");

            if (String.IsNullOrEmpty(root_g_api))
                throw new ArgumentException($"{nameof(root_g_api)} is null or empty.");

            if (token == null)
                throw new ArgumentNullException(nameof(token));

            if (String.IsNullOrEmpty(token.client_id))
                throw new ArgumentException("client_id is null or empty.");

            if (String.IsNullOrEmpty(token.endpoint))
                throw new ArgumentException("endpoint is null or empty.");

            if (String.IsNullOrEmpty(token.refresh_token))
                throw new ArgumentException($"refresh_token is null or empty.");

            try
            {
                // Sends a refresh_token grant with the client_id and no client secret. A
                // non-success status throws and is wrapped below.
                var res = await HttpClientService.PostAsync(
                    Url.Combine(root_auth, @"/connect/Token"),
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = token.refresh_token,
                        ["client_id"] = token.client_id,
                    }),
                    cancellationToken)
                        .ConfigureAwait(false);

                res.EnsureSuccessStatusCode();

                var commonPayload = JObject.Parse(
                    await res.Content.ReadAsStringAsync().ConfigureAwait(false));

                // The expiry is measured from local time after the response arrives. For example,
                // expires_in 3600 received at 12:00 gives expires 13:00.
                var now = DateTime.Now;
                var content = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Only the fields in the token response are filled here. client_id and endpoint
                // are JSON-ignored, so they and the nonce are copied from the old token.
                var token_new = JsonConvert.DeserializeObject<TokenInfo>(content);
                token_new.client_id = token.client_id;
                token_new.endpoint = token.endpoint;
                // The original nonce is carried over, so the refreshed ID token must repeat it
                // when the stored token has one.
                token_new.nonce = token.nonce;
                token_new.expires = now.AddSeconds(token_new.expires_in);
                token_new.validated = true;
                // The response must include an id_token. Without one, the argument check in
                // ValidateIdTokenAsync throws, and the refresh fails as a whole.
                await ValidateIdTokenAsync(root_auth, issuer, token_new, cancellationToken).ConfigureAwait(false);

                // Calls the user endpoint with the new access token to fill in login_name. This
                // request is not passed the cancellation token.
                res = await HttpClientService.SendAsync(
                    new HttpRequestMessage(HttpMethod.Get, Url.Combine(root_g_api, "/users/me"))
                    .WithHeader("X-TORMETO-AppId", callerAppId, false)
                    .WithHeader("User-Agent", userAgent, true)
                    .WithHeader("Authorization", "Bearer " + token_new.access_token, false)
                    ).ConfigureAwait(false);
                res.EnsureSuccessStatusCode();
                var user = JObject.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                // login_name is null if the response has no such field.
                token_new.login_name = user.Value<string>("login_name");

                return token_new;
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("{0}", ex.Message);
                throw new TormetoHubAuthorizationException("アクセストークンのリフレッシュ中にエラーが発生しました。", ex);
            }
        }

        /// <summary>
        /// 指定したトークンが発行元に対して有効であるかを確認します。
        /// </summary>
        /// <param name="root_auth">認証局のルートURLを指定します。</param>
        /// <param name="token">トークン情報を指定します。</param>
        /// <param name="tokenType">アクセストークンまたはリフレッシュトークンを表す <see cref="TokenType" /> 値を指定します。</param>
        /// <param name="cancellationToken">非同期呼び出しキャンセル要求の通知を伝達するためのキャンセル トークンを指定します。</param>
        /// <returns>有効なら true、無効なら false を返すタスクを返します。</returns>
        public static async Task<bool> IntrospectTokenAsync(
            string root_auth,
            TokenInfo token, 
            TokenType tokenType, 
            CancellationToken cancellationToken)
        {
            if (String.IsNullOrEmpty(root_auth))
                throw new ArgumentException($"{nameof(root_auth)} is null or empty.");

            if (token == null)
                throw new ArgumentNullException(nameof(token));

            if (String.IsNullOrEmpty(token.client_id))
                throw new ArgumentException($"client_id is null or empty.");

            if (tokenType == TokenType.access_token)
            {
                if (String.IsNullOrEmpty(token.access_token))
                    throw new ArgumentException($"access_token is null or empty.");
            }

            // A token type other than these two passes the checks here, then throws
            // NotSupportedException inside the try block and ends up returning false.
            if (tokenType == TokenType.refresh_token)
            {
                if (String.IsNullOrEmpty(token.refresh_token))
                    throw new ArgumentException($"refresh_token is null or empty.");
            }

            try
            {
                var uri = Url.Combine(root_auth, @"/connect/introspect");

                // Sends only the token and client_id, with no client secret.
                var form = new Dictionary<string, string> { ["client_id"] = token.client_id };
                form["token"] = tokenType switch
                {
                    TokenType.access_token => token.access_token,
                    TokenType.refresh_token => token.refresh_token,
                    _ => throw new NotSupportedException($"{tokenType}"),
                };

                var res = await HttpClientService.PostAsync(uri,
                    new FormUrlEncodedContent(form),
                    cancellationToken)
                        .ConfigureAwait(false);

                res.EnsureSuccessStatusCode();

                var payload = JObject.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));

                // The result is the introspection response's "active" flag. Any failure other than
                // caller cancellation is logged and reported as false, so an unreachable server
                // looks the same as an inactive token.
                return payload.Value<bool>("active");
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("{0}", ex.Message);
                return false;
            }
        }
    }
}
