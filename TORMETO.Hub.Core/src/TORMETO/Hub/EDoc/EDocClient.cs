/*
 * Calls the TORMETO Hub electronic-document REST API through a TORMETOHubClient. That client is
 * created with the fixed client ID and handles sending, sign-in and the "always cancel" behaviour.
 * Every public method goes through GetJsonAsync: a GET on a relative URL, an exception for a
 * non-success status, and the body parsed as JSON. Each method then maps the JSON, or a named
 * array inside it, to response models. Continuations use ConfigureAwait(false), so they may resume
 * on a thread-pool thread rather than the UI thread.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TORMETO.Hub.EDoc.Models;

namespace TORMETO.Hub.EDoc
{
    /// <summary>
    /// TORMETO Hub 電子文書の API クライアントです。
    /// </summary>
    public class EDocClient
    {
        /// <summary>
        /// 電子文書のクライアントIDです。
        /// </summary>
        public const string ClientId = "tormeto-edoc";

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="endpoint">テナントの URL。</param>
        /// <param name="ownerWindow">ログイン画面の親ウィンドウ。</param>
        /// <param name="appName">連携するアプリケーション名。</param>
        /// <param name="userAgent">HTTP 要求の User-Agent。</param>
        public EDocClient(string endpoint, Window ownerWindow, string appName, string userAgent)
        {
            // Owner window, app name and user agent go to the Hub client, which uses the owner
            // window as the parent of the login screen.
            HubClient = new TORMETOHubClient(ClientId, endpoint, appName, ownerWindow, userAgent: userAgent);
        }

        /// <summary>
        /// Hub クライアントを取得します。
        /// </summary>
        public TORMETOHubClient HubClient { get; }

        /// <summary>
        /// Hub の診断ログを取得します。
        /// </summary>
        public Logger Logger => Logger.GetInstance();

        /// <summary>
        /// API を呼び出し、成功した応答の JSON を返します。失敗した応答は例外にします。
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JToken> GetJsonAsync(string relativeUrl, CancellationToken cancellationToken, bool ignore_cancel_persistent)
        {
            // No request body is sent. ignore_cancel_persistent is passed on so the Hub client can
            // show the login screen even for a tenant set to "always cancel".
            var response = await HubClient.SendAsync(HttpMethod.Get, relativeUrl, null, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw await response.CreateExceptionAsync().ConfigureAwait(false);

            // Runs only for success status codes. Failures are turned into exceptions above, so
            // callers never see an error body as JSON.
            return await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// ノードを取得します。ファイルの場合は <see cref="ResponseFile"/> を返します。
        /// </summary>
        /// <param name="nodeId">ノードID。</param>
        /// <param name="cancellationToken">キャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">「常にキャンセル」を無視してログイン画面を出すかどうか。</param>
        /// <returns>ノード。</returns>
        public async Task<ResponseNode> GetNodeAsync(string nodeId, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (string.IsNullOrEmpty(nodeId))
                throw new ArgumentException("nodeId を NULL または空にすることはできません。", nameof(nodeId));

            var json = await GetJsonAsync($"/d/api/v1/nodes/{nodeId}", cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
            // node_type is compared with the enum member name "file". Only file nodes become
            // ResponseFile; any other type, or a missing node_type, is mapped to ResponseNode.
            return json.Value<string>("node_type") == nameof(NodeType.file) ? json.ToObject<ResponseFile>() : json.ToObject<ResponseNode>();
        }

        /// <summary>
        /// ログインしているユーザーの情報を取得します。
        /// </summary>
        /// <param name="cancellationToken">キャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">「常にキャンセル」を無視してログイン画面を出すかどうか。</param>
        /// <returns>ユーザー情報（tenant_root_folder を含む）。</returns>
        public async Task<ResponseUser> GetUserMeAsync(CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            // The whole response body is the user object, unlike the list endpoints, which wrap
            // their items in a named array.
            return (await GetJsonAsync("/g/api/v1/users/me", cancellationToken, ignore_cancel_persistent).ConfigureAwait(false)).ToObject<ResponseUser>();
        }

        /// <summary>
        /// ノードの子ノードを取得します。
        /// </summary>
        /// <param name="nodeId">親ノードID。</param>
        /// <param name="nodeType">取得するノードの種類。</param>
        /// <param name="depth">たどる階層の深さ。</param>
        /// <param name="cancellationToken">キャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">「常にキャンセル」を無視してログイン画面を出すかどうか。</param>
        /// <returns>子ノード。</returns>
        public async Task<ResponseNode[]> GetChildrenAsync(string nodeId, NodeType nodeType, int depth, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (string.IsNullOrEmpty(nodeId))
                throw new ArgumentException("nodeId を NULL または空にすることはできません。", nameof(nodeId));

            // The enum is written by name into node_type and depth as an integer. nodeId is
            // inserted into the path without escaping.
            var json = await GetJsonAsync($"/d/api/v1/nodes/{nodeId}/children?node_type={nodeType}&depth={depth}", cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
            // The children are read from the "nodes" array of the response, not from its root.
            return json["nodes"].ToObject<ResponseNode[]>();
        }

        /// <summary>
        /// テナントのユーザーの一覧を取得します。
        /// </summary>
        /// <param name="cancellationToken">キャンセル トークン。</param>
        /// <param name="ignore_cancel_persistent">「常にキャンセル」を無視してログイン画面を出すかどうか。</param>
        /// <returns>ユーザーの一覧。</returns>
        public async Task<ResponseUser[]> GetUsersAsync(CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            // The users are read from the "users" array of the response.
            return (await GetJsonAsync("/g/api/v1/users", cancellationToken, ignore_cancel_persistent).ConfigureAwait(false))["users"].ToObject<ResponseUser[]>();
        }
    }
}
