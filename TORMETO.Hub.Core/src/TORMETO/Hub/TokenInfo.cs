/*
 * Holds one token response plus local fields, and persists it per client in roaming AppData as
 * TORMETO\TORMETOHub\Token\<client_id>.json. In that file an object named "TokenInfo" maps each
 * endpoint URL to one serialized token. client_id, endpoint, validated and the hash are
 * JSON-ignored; Load rebuilds the first two from its argument and the property name. Because
 * validated is never written to the file, a process-wide map from access-token hash to flag
 * carries it: Save records it, Load restores it and Remove drops it. Endpoints are normalized to
 * scheme plus authority, and only for sites that match the configured patterns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORMETO.Hub
{
    /// <summary>
    /// トークン情報です。
    /// </summary>
    [DebuggerDisplay("client_id = {client_id}, endpoint = {endpoint}, login_name = {login_name}, expires = {expires}, cancel_persistent = {cancel_persistent}, validated = {validated}")]
    public class TokenInfo
    {
        /// <summary>
        /// アクセストークンのハッシュ => 検証済みフラグ
        /// </summary>
        static ConcurrentDictionary<string, bool> s_validatedAccessTokenHashs = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// エンドポイントの URL です。PCA会計iX Web API のエンドポイントの URL です。
        /// </summary>
        private string m_endpoint;

        /// <summary>
        /// クライアント ID です。
        /// </summary>
        [JsonIgnore]
        public string client_id { get; set; }

        /// <summary>
        /// エンドポイントの URL です。PCA会計iX Web API のエンドポイントの URL です。
        /// </summary>
        [JsonIgnore]
        public string endpoint
        {
            get { return m_endpoint; }
            // Trailing slashes are trimmed, so a value ending in "/" and the same value without it
            // give the same key. This keeps Get's comparison consistent with saved entries.
            set { m_endpoint = value?.TrimEnd('/'); }
        }

        /// <summary>
        /// アクセストークンの値を取得または設定します。
        /// </summary>
        public string access_token { get; set; }

        /// <summary>
        /// リフレッシュトークンの値を取得または設定します。
        /// </summary>
        public string refresh_token { get; set; }

        /// <summary>
        /// 認可ヘッダーに使用するトークンタイプです。
        /// </summary>
        public string token_type { get; set; }

        /// <summary>
        /// アクセストークンの有効期間を秒で取得または設定します。
        /// </summary>
        public long expires_in { get; set; }

        /// <summary>
        /// アクセストークンの有効期限を取得または設定します。
        /// </summary>
        public DateTime expires { get; set; }

        /// <summary>
        /// スコープを取得または設定します。
        /// </summary>
        public string scope { get; set; }

        /// <summary>
        /// ID トークンの値を取得または設定します。
        /// </summary>
        public string id_token { get; set; }

        /// <summary>
        /// ID トークンの nonce の値を取得または設定します。
        /// </summary>
        public string nonce { get; set; }

        /// <summary>
        /// ログインしているユーザーのログイン名を取得または設定します。
        /// </summary>
        public string login_name { get; set; }

        /// <summary>
        /// 再ログインを抑止するかを示す値を取得または設定します。
        /// </summary>
        public bool cancel_persistent { get; set; }

        /// <summary>
        /// アクセストークンが発行元に対して有効であることが確認済みであるかを取得または設定します。
        /// </summary>
        [JsonIgnore]
        public bool validated { get; set; }

        /// <summary>
        /// アクセストークンをキーを特定する目的でハッシュ化した値
        /// Base64文字列
        /// </summary>
        [JsonIgnore]
        public string access_token_hash
        {
            get
            {
                // Recomputed on every read. For a non-empty token, the result is the standard
                // Base64 of the 20-byte SHA-1 digest, a 28-character string used only as a map
                // key.
                if (String.IsNullOrEmpty(access_token)) return null;

                using (var sha = SHA1.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(access_token)));
                }
            }
        }

        /// <summary>
        /// [アプリケーションデータ]\PCA\TORMETOHub\Token\%client_id%.json 
        /// ファイルからトークン情報を取得します。
        /// </summary>
        /// <param name="client_id">クライアント ID を指定します。</param>
        /// <returns>トークン情報の一覧を返します。</returns>
        public static IEnumerable<TokenInfo> Load(string client_id)
        {
            if (String.IsNullOrEmpty(client_id))
                throw new ArgumentNullException(nameof(client_id));

            try
            {
                // The read passes a one-minute timeout to AtomicFile. A missing or malformed file
                // lands in the outer catch and yields an empty list.
                var parsedJson = JObject.Parse(
                    AtomicFile.ReadText(GetCacheFileName(client_id), TimeSpan.FromMinutes(1)));
                var json = (parsedJson.GetType() != typeof(JObject)) ? new JObject() : parsedJson;
                var tokens = new List<TokenInfo>();
                // A file without a "TokenInfo" object gives an empty JObject, so the loop below
                // adds nothing.
                var tokens_json = json["TokenInfo"] ?? new JObject();

                foreach (var prop in tokens_json.Where(obj =>obj is JProperty).Select(obj => obj as JProperty))
                {
                    try
                    {
                        // An entry that fails to deserialize, or whose value is JSON null, throws
                        // here or on the next line and is skipped silently; the other entries
                        // still load.
                        var tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(prop.Value.ToString());
                        tokenInfo.client_id = client_id;
                        // The endpoint comes from the property name and passes through the setter,
                        // so trailing slashes are trimmed.
                        tokenInfo.endpoint = prop.Name;
                        // A token whose hash is not in the map, or that has no access token, loads
                        // with validated false.
                        tokenInfo.validated = s_validatedAccessTokenHashs.TryGetValue(tokenInfo.access_token_hash ?? String.Empty, out bool isValidated) ? isValidated : false;
                        tokens.Add(tokenInfo);
                    }
                    catch (Exception) { }
                }

                return tokens;
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}", ex.Message);
                return Array.Empty<TokenInfo>();
            }
        }

        /// <summary>
        /// [アプリケーションデータ]\PCA\TORMETOHub\Token\%client_id%.json 
        /// ファイルからトークン情報を取得します。
        /// </summary>
        /// <param name="client_id">クライアント ID を指定します。</param>
        /// <param name="endpoint">エンドポイントを指定します。</param>
        /// <returns>トークン情報を返します。</returns>
        public static TokenInfo Get(string client_id, string endpoint)
        {
            if (String.IsNullOrEmpty(client_id))
                throw new ArgumentNullException(nameof(client_id));

            if (String.IsNullOrEmpty(endpoint))
                throw new ArgumentNullException(nameof(endpoint));

            // Reduces the given URL to scheme and authority before comparing, so a page URL with a
            // path still finds its site's entry. A URL whose site matches no configured pattern
            // throws.
            if (!TryCreateEndpointUrl(endpoint, out endpoint))
                throw new ArgumentException($"{nameof(endpoint)} は無効な URL です。");

            // The match ignores case. The result is null when the file has no entry for this
            // endpoint.
            return Load(client_id).FirstOrDefault(t =>
                string.Equals(t.endpoint, endpoint, StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// トークン情報をキャッシュファイルに保存します。
        /// </summary>
        public void Save()
        {
            JToken json = null;
            var file = GetCacheFileName(client_id);
            // Creates the folder so the write below can succeed on first use. A file that is
            // missing or unreadable starts a new empty document instead of failing.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            try
            {
                json = JObject.Parse(AtomicFile.ReadText(GetCacheFileName(client_id),
                    TimeSpan.FromMinutes(1)));
                json = (json.GetType() != typeof(JObject)) ? new JObject() : json;
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}", ex.Message);
                json = new JObject();
            }

            try
            {
                var tokens_json = json.Property<JObject>("TokenInfo", null);
                // Locates the entry for this endpoint inside "TokenInfo" and replaces it with this
                // instance's serialization, so entries for other endpoints stay in the file.
                var prop = tokens_json.Property<JObject>(endpoint, null);
                var nv = JObject.Parse(JsonConvert.SerializeObject(this));

                prop.Replace(nv);

                if (access_token_hash != null)
                {
                    // The map is updated before the file is written. If the write throws, the
                    // in-memory flag is already set.
                    s_validatedAccessTokenHashs[access_token_hash] = validated;
                }

                // Unlike Load, a write failure is logged and rethrown to the caller.
                AtomicFile.WriteText(file, json.ToString(), TimeSpan.FromMinutes(1));
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// トークン情報をキャッシュファイルから削除します。
        /// </summary>
        public void Remove()
        {
            JToken json = null;
            var file = GetCacheFileName(client_id);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            try
            {
                json = JObject.Parse(AtomicFile.ReadText(GetCacheFileName(client_id),
                    TimeSpan.FromMinutes(1)));

                // A missing or unreadable file means there is nothing to remove, so the method
                // returns without error.
                if (json.GetType() != typeof(JObject))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}", ex.Message);
                return;
            }

            try
            {
                // The endpoint is quoted as a bracket key in the JSON path. The token found is the
                // entry's value, and removing its parent JProperty deletes the whole entry.
                var t = json.SelectToken($"$.TokenInfo.['{endpoint}']");
                // When there is no entry for this endpoint, the file is left unwritten and the map
                // is left unchanged.
                if (t == null) return;
                t.Parent.Remove();

                s_validatedAccessTokenHashs.TryRemove(access_token_hash ?? string.Empty, out _);

                AtomicFile.WriteText(file, json.ToString(), TimeSpan.FromMinutes(1));
            }
            catch (Exception ex)
            {
                Trace.TraceError("{0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// アクセストークン情報のキャッシュファイルを取得します。
        /// </summary>
        /// <param name="client_id">クライアント ID を指定します。</param>
        /// <returns>ファイル名を返します。</returns>
        private static string GetCacheFileName(string client_id)
        {
            // The client_id is placed into the file name as given, under the roaming
            // application-data folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"TORMETO\TORMETOHub\Token\" + client_id + ".json");
        }

        /// <summary>
        /// エンドポイント URL を生成します。
        /// </summary>
        /// <param name="url">URL を指定します。</param>
        /// <param name="endpointUrl">スキームとオーソリティからなるエンドポイント URL を返します。</param>
        /// <returns>許可されたサイトの URL なら true、それ以外は false を返します。</returns>
        public static bool TryCreateEndpointUrl(string url, out string endpointUrl)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                endpointUrl = null;
                return false;
            }

            // The patterns are tested against the scheme and host only, without the port. A site
            // is accepted if any pattern matches.
            bool matched = Settings.Default.SitePatterns
                .Where(pattern => pattern.IsMatch(uri.Scheme + "://" + uri.Host))
                .Any();
            if (!matched)
            {
                endpointUrl = null;
                return false;
            }
            
            endpointUrl = uri.Scheme + "://" + uri.Authority;
            return true;
        }

        /// <summary>
        /// ページ URL で再ログインを抑止するための情報を作成します。
        /// </summary>
        /// <param name="client_id">クライアント ID を指定します。</param>
        /// <param name="endpoint">ページ URL を指定します。</param>
        /// <returns>エンドポイント URL の TokenInfo を返します。</returns>
        public static TokenInfo CreatePersistentCancelTokenInfo(string client_id, string endpoint)
        {
            if (String.IsNullOrEmpty(client_id))
                throw new ArgumentNullException(nameof(client_id));

            // A missing, relative or unlisted URL throws TormetoHubUriFormatException.
            if (!TryCreateEndpointUrl(endpoint, out endpoint))
                throw new TormetoHubUriFormatException();

            // Returns an unsaved instance with no tokens and cancel_persistent set. It reaches the
            // cache only if the caller calls Save.
            return new TokenInfo
            {
                client_id = client_id,
                endpoint = endpoint,
                cancel_persistent = true,
            };
        }
    }
}
