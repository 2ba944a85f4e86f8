/*
 * Wraps a hub web API for users, groups, folders, access lists, permissions, invitations,
 * time-stamp uploads and multipart file imports. Most methods send one request through the
 * inherited HubClient, turn a non-success status into an exception from CreateExceptionAsync, and
 * deserialize the JSON body. The group methods rewrite each group's name into its slash-joined
 * ancestor path, index groups by that path, and create missing path segments from the root down.
 * ImportFileAsync hashes the stream and checks its SHA-512 against the caller's value. It then
 * opens an import session, uploads 100 MB parts to per-part URLs with retries, completes the
 * session with an MD5 header, polls the job until it ends, and aborts the session if any step
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORMETO.Hub;
using TORMETO.Hub.EDoc;
using TORMETO.Hub.EDoc.Models;
using EDocConvert.Models;

namespace EDocConvert
{
    /// <summary>
    /// Adds hub operations on top of EDocClient. Apart from the part uploads in ImportFileAsync,
    /// every request goes through the inherited HubClient.
    /// </summary>
    public class EDocConvertClient : EDocClient
    {
        /// <summary>
        /// Passes the fixed client name "EDocConvert" and a user agent built from the assembly
        /// version to the base constructor.
        /// </summary>
        public EDocConvertClient(string endpoint, Window ownerWindow)
            : base(endpoint, ownerWindow, "EDocConvert", CreateUserAgent())
        {
        }

        /// <summary>
        /// Lets callers probe construction without a try block: any exception from the constructor
        /// yields false and a null client, and the exception itself is dropped.
        /// </summary>
        public static bool TryCreate(string endpoint, Window ownerWindow, out EDocConvertClient client)
        {
            try
            {
                client = new EDocConvertClient(endpoint, ownerWindow);
                return true;
            }
            catch (Exception)
            {
                client = null;
                return false;
            }
        }

        private static string CreateUserAgent()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("EDocConvert/{0}.{1}", version.Major, version.Minor);
        }

        /// <summary>
        /// Returns the whole JSON body deserialized as ResponseUser. user_id is not checked, so
        /// null or empty produces a request to the bare "/g/api/v1/users/" path.
        /// </summary>
        public async Task<ResponseUser> GetUserAsync(string user_id, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Get, $"/g/api/v1/users/{user_id}", null, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                return json.ToObject<ResponseUser>();
            }
            catch (Exception ex)
            {
                // The catch blocks in this class use a bare throw, which rethrows the original
                // exception with its stack trace intact; callers see the same exception type as if
                // there were no catch.
                var text = ex.Message;
                throw;
            }
        }


        /// <summary>
        /// The POST response only yields "user_id", so the full user record comes from a second
        /// GET. That follow-up call does not forward ignore_cancel_persistent and therefore uses
        /// the default false.
        /// </summary>
        public async Task<ResponseUser> CreateUserAsync(RequestHubCreateUpdateUser request, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Post, $"/g/api/v1/users", new JsonContent(request), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                var user_id = json.Value<string>("user_id");
                return await GetUserAsync(user_id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Sends the request body as JSON with PUT. The response body is not read, so success means
        /// only a 2xx status.
        /// </summary>
        public async Task UpdateHubUserAsync(string user_id, RequestHubCreateUpdateUser request, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (string.IsNullOrEmpty(user_id))
                throw new ArgumentException("user_id を NULL または空にすることはできません。", "user_id");
            if (request == null)
                throw new ArgumentNullException("request");
            
            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Put, $"/g/api/v1/users/{user_id}", new JsonContent(request), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Returns the server's groups with each name replaced by its full path from the root, so
        /// the returned names are no longer the bare names the server sent.
        /// </summary>
        public async Task<ResponseHubGroup[]> GetHubGroupsAsync(CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Get, $"/g/api/v1/groups", null, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                var groups = json["groups"].ToObject<ResponseHubGroup[]>();

                // 器 ID → 器
                var groups_by_id = groups.ToDictionary(g => g.id, g => g);

                // 親器 ID から親器のパスを計算する（親が後に並んでいても、祖先の元の名前をたどる）
                var names_by_id = groups.ToDictionary(g => g.id, g => g.name);
                foreach (var g in groups)
                {
                    // Walks up the parent chain and prefixes the ancestor's name each step. For A
                    // (root), B under A and C under B, C becomes "B/C" and then "A/B/C". The walk
                    // stops at an empty parent_id or at a parent id not present in the list.
                    for (var parent_id = g.parent_id; !string.IsNullOrEmpty(parent_id) && groups_by_id.TryGetValue(parent_id, out var p); parent_id = p.parent_id)
                        g.name = names_by_id[p.id] + "/" + g.name;
                }

                // The same array is returned, with names mutated in place.
                return groups;
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// groupId is not validated; the whole JSON body is deserialized as ResponseGroup.
        /// </summary>
        public async Task<ResponseHubGroup> GetHubGroupAsync(string groupId, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Get, $"/g/api/v1/groups/{groupId}", null, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                return json.ToObject<ResponseHubGroup>();
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Creation only returns "group_id", so the group is re-read. That follow-up GET always
        /// passes ignore_cancel_persistent as true, whatever the caller asked for.
        /// </summary>
        public async Task<ResponseHubGroup> CreateHubGroupAsync(RequestHubCreateGroup request, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Post, $"/g/api/v1/groups", new JsonContent(request), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                var groupId = json.Value<string>("group_id");
                return await GetHubGroupAsync(groupId, cancellationToken, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Keys the groups by the full path names produced by GetHubGroupsAsync. ToDictionary
        /// throws ArgumentException if two groups end up with the same path, for example siblings
        /// that share a name.
        /// </summary>
        public async Task<Dictionary<string, ResponseHubGroup>> GetHubGroupsPathAsync(CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            try
            {
                return (await GetHubGroupsAsync(cancellationToken, ignore_cancel_persistent).ConfigureAwait(false)).ToDictionary(g => g.name);
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Ensures every prefix of groupPath exists as a group, creating missing ones in order from
        /// the root so each new group can point at its parent's id.
        /// </summary>
        public async Task<ResponseHubGroup> CreateHubGroupPathAsync(string groupPath, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (string.IsNullOrEmpty(groupPath))
                throw new ArgumentException("groupPath を NULL または空にすることはできません。", "groupPath");

            // 器のパスを構成する名前の配列
            var names = groupPath.Split('/');
            try
            {
                var groups = await GetHubGroupsPathAsync(cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                // An empty parent_id makes the first segment a root group.
                var parent_id = string.Empty;
                // Trace for "a/b/c" when only "a" exists: i=0 finds "a" and sets parent_id to a's
                // id. i=1 does not find "a/b", so it creates "b" under a and stores it. i=2
                // creates "c" under b.
                for (var i = 0; i < names.Length; i++)
                {
                    var path = string.Join("/", names.Take(i + 1));
                    // Newly created groups are stored under their full path key even though their
                    // name field holds only the segment, so later lookups in this loop still find
                    // them.
                    if (!groups.TryGetValue(path, out var group))
                    {
                        var request = new RequestHubCreateGroup
                        {
                            name = names[i],
                            parent_id = parent_id,
                        };

                        group = await CreateHubGroupAsync(request, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                        groups[path] = group;
                    }

                    parent_id = groups[path].id;
                }

                // 最後の器を返す
                return groups[string.Join("/", names)];
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Imports one file into node nodeId and returns the resulting file node. Any failure after
        /// the session has started triggers an abort of that session before the exception is
        /// rethrown.
        /// </summary>
        public async Task<ResponseFile> ImportFileAsync(string nodeId, string fileName, int version, DateTime firstVersionCreatedAt, string firstVersionCreator, DateTime uploadedAt, string uploadedBy, string paperSize, byte[] hash_source, Stream stream, IProgress<long> progress = null, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            string jobId = null;
            // The closure reads jobId when it runs, not when it is created, so it sends the id
            // assigned after the session starts. It uses CancellationToken.None so the abort is
            // still sent after the caller has cancelled.
            var abortJobAsync = new Func<Task>(async delegate
            {
                var patch = new { job_id = jobId };
                var response = await HubClient.SendAsync(HttpMethod.Put, $"/d/api/v1/converts/{nodeId}/import-sessions/abort", new JsonContent(patch), CancellationToken.None, ignore_cancel_persistent).ConfigureAwait(false);
            });

            try
            {
                // Argument checks sit inside the try, but jobId is still null here, so the catch
                // does not attempt an abort for them.
                if (string.IsNullOrEmpty(nodeId))
                    throw new ArgumentException("'nodeId' を NULL または空にすることはできません。", "nodeId");

                if (string.IsNullOrEmpty(fileName))
                    throw new ArgumentException("'fileName' を NULL または空にすることはできません。", "fileName");

                if (hash_source == null)
                    throw new ArgumentNullException("hash_source");

                // 64 bytes is the length of a SHA-512 digest (512 bits), the only length that
                // could match the computed hash.
                if (hash_source.Length != 64)
                    throw new ArgumentException("'hash_source' は SHA-512 ハッシュ値ではありません。", "hash_source");

                if (stream == null)
                    throw new ArgumentNullException("stream");

                // Seeking is required because the stream is read once for hashing and then re-read
                // from chosen offsets for each part and each retry.
                if (!stream.CanSeek)
                    throw new ArgumentException($"stream はシークをサポートしている必要があります。");

                // ComputeHashes restores the stream position, so the following reads start where
                // the caller left the stream.
                var fileSize = stream.Length;
                ComputeHashes(stream, out var hash_md5, out var hash_sha512);
                if (!hash_source.SequenceEqual(hash_sha512))
                    throw new TormetoHubException("インポート元ファイルが破損している可能性があるためスキップします。ファイルのハッシュ値が eDOCX へのアップロード時と異なります。");

                var importRequest = new
                {
                    file_name = fileName,
                    version = version,
                    first_version_created_at = firstVersionCreatedAt.ToISO8601(),
                    first_version_creator = firstVersionCreator,
                    uploaded_at = uploadedAt.ToISO8601(),
                    uploaded_by = uploadedBy,
                    paper_size = paperSize,
                    length_source = fileSize,
                    hash_source = string.Empty,
                };
                var response = await HubClient.SendAsync(HttpMethod.Post, $"/d/api/v1/converts/{nodeId}/import-sessions", new JsonContent(importRequest), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var start = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                // From here on jobId is set, so any exception leads the catch block to abort this
                // session.
                jobId = start.Value<string>("job_id");

                const long c_part_size = 100L * 1024 * 1024; // 100MB

                // Ceiling division with a minimum of one part. A 250 MB file gives 3 parts (100,
                // 100, 50 MB), and an empty file still uploads a single empty part 1.
                var partCount = Math.Max((fileSize + c_part_size - 1) / c_part_size, 1);
                var readOffset = 0L;
                // A negative setting means unlimited retries, because the retry test at the switch
                // is "retry < 0 || attempt < retry".
                var retry = TORMETO.Hub.Settings.Default.MaxHubApiInternalErrorRetryCount;
                // The delay is taken only when attempt > 0, so index 0 is unused. Attempts 1, 2
                // and 3 wait 1, 2 and 4 seconds, and attempt 4 and later wait 8 seconds.
                var delays = new[] { 0, 1, 2, 4, 8 };

                for (int partNumber = 0; partNumber < partCount; partNumber++)
                {
                    CancellationTokenSource cancellationSource = null;
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each attempt requests a new signed upload URL, so a retry after an
                    // expired-URL 403 uploads to a fresh address.
                    for (int attempt = 0; ; attempt++)
                    {
                        if (attempt > 0)
                            await Task.Delay(TimeSpan.FromSeconds(delays[Math.Min(attempt, delays.Length - 1)])).ConfigureAwait(false);

                        // The server's part numbers start at 1, while partNumber starts at 0.
                        response = await HubClient.SendAsync(HttpMethod.Post, $"/d/api/v1/converts/{nodeId}/import-sessions/part-import-url", new JsonContent(new { job_id = jobId, part_number = partNumber + 1 }), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                            throw await response.CreateExceptionAsync().ConfigureAwait(false);

                        var upload = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                        var uploadUrl = upload.Value<string>("upload_url");
                        // Rewinds to the start of the current part on every attempt, so a retry
                        // re-sends exactly the same bytes.
                        stream.Seek(readOffset, SeekOrigin.Begin);

                        // The part is read from the shared stream at readOffset, with c_part_size
                        // passed as the range length.
                        ReadOnlyRangeStream rangedReadStream = new ReadOnlyRangeStream(stream, c_part_size);
                        using (var content = new ProgressableStreamContent(rangedReadStream, new Progress<long>(delegate (long bytesSent)
                        {
                            // Reports total bytes sent so far, not bytes within the part. For
                            // example, 10 MB into the third part (partNumber 2) reports 210 MB.
                            progress?.Report(bytesSent + c_part_size * partNumber);
                        }), cancellationToken))
                        {
                            // キャンセルにより、HttpClient.SendAsync は、例外 TaskCanceledException または HttpRequestException を送出する。
                            // キャンセルによる例外の場合、内部例外として OperationCanceledException が設定され、CancellationToken プロパティから検知できる。
                            cancellationSource = new CancellationTokenSource();
                            // Links the caller's token to a per-attempt source. The
                            // ObjectDisposedException catch covers a cancellation that arrives
                            // just as the source is being disposed.
                            var ctRegistration = cancellationToken.Register(() =>
                            {
                                try
                                {
                                    cancellationSource?.Cancel();
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                            });
                            try
                            {
                                try
                                {
                                    // The upload goes straight to the returned URL through a
                                    // client from HttpClientService, not through HubClient.
                                    var client = HttpClientService.Create(new Uri(uploadUrl), false, false);
                                    var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
                                    {
                                        Content = content,
                                    };
                                    // ResponseHeadersRead returns as soon as headers arrive; the
                                    // body is only read in the retry branch for logging and
                                    // matching.
                                    response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationSource.Token).ConfigureAwait(false);
                                    switch (response.StatusCode)
                                    {
                                        case HttpStatusCode.Forbidden: // 署名付きURLの有効期限切れの可能性が在る場合はリトライする
                                        case HttpStatusCode.InternalServerError: // 500 リトライ可能なエラーである可能性があるためリトライする
                                        case HttpStatusCode.BadGateway: // 502 リトライ可能なエラーである可能性があるためリトライする
                                        case HttpStatusCode.GatewayTimeout: // 504 リトライ可能なエラーである可能性があるためリトライする
                                            {
                                                // 403, 500, 502, 504 のコンテンツタイプは非スタンダードであり、text/xml または text/html である
                                                var content_string = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                                var content_type = response.Content.Headers.ContentType?.MediaType;

                                                // リトライはサイレントが望ましいが、原因を内部的に記録しておく
                                                if (retry < 0 || attempt < retry)
                                                {
                                                    if (response.StatusCode == HttpStatusCode.Forbidden && content_type == "text/xml" && content_string?.ToLower().Contains("accessdenied") == true)
                                                    {
                                                        // 署名付き URL の有効期限切れ
                                                        this.Logger.Error($"{nameof(EDocConvertClient)}.{nameof(ImportFileAsync)} 署名付きURL期限切れ ({attempt + 1} 回目)\nUrl = PUT {uploadUrl}\nStatusCode = {(int)response.StatusCode}\nContent-Type = {content_type}\n\n{content_string}\n");
                                                        // continue moves to the next attempt; the finally
                                                        // blocks still dispose the registration and the
                                                        // source, and readOffset stays on this part.
                                                        continue;
                                                    }
                                                    else if (content_type == "text/html")
                                                    {
                                                        // ネットワークの一時的なエラー
                                                        this.Logger.Error($"{nameof(EDocConvertClient)}.{nameof(ImportFileAsync)} リトライ対象エラー ({attempt + 1} 回目)\nUrl = PUT {uploadUrl}\nStatusCode = {(int)response.StatusCode}\nContent-Type = {content_type}\n\n{content_string}\n");
                                                        continue;
                                                    }
                                                }
                                            }
                                            // Ends the switch. The code then advances past the
                                            // part and leaves the attempt loop; a non-success
                                            // status is turned into an exception after the loop.
                                            break;
                                        default:
                                            break;
                                    }
                                    // Advances by the full part size; on the last part this
                                    // overshoots the file length, but nothing reads after it.
                                    readOffset += c_part_size;
                                    break;
                                }
                                finally
                                {
                                    // Unregisters the callback before the source is disposed in
                                    // the outer finally, so a late cancellation cannot reach a
                                    // disposed source.
                                    ctRegistration.Dispose();
                                }
                            }
                            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationSource.Token)
                            {
                                // ユーザーキャンセル
                                throw new OperationCanceledException("操作はキャンセルされました。");
                            }
                            catch (HttpRequestException ex) when ((ex.InnerException as ObjectDisposedException)?.ObjectName == "cancelled")
                            {
                                // ユーザーキャンセル
                                throw new OperationCanceledException("操作はキャンセルされました。");
                            }
                            finally
                            {
                                // Cleared so the null-conditional Cancel in the callback finds
                                // nothing if it still runs.
                                cancellationSource?.Dispose();
                                cancellationSource = null;
                            }
                        }
                    }
                    // After the attempt loop, response holds the last upload response, so a final
                    // 403/5xx or any other failure status ends the import here.
                    if (!response.IsSuccessStatusCode)
                        throw await response.CreateExceptionAsync().ConfigureAwait(false);
                }

                // Content-MD5 carries the base64 MD5 of the whole file from ComputeHashes, not of
                // any single part.
                response = await HubClient.SendAsync(HttpMethod.Put, $"/d/api/v1/converts/{nodeId}/import-sessions/complete-part-import", new JsonContent(new { job_id = jobId }).WithHeader("Content-MD5", Convert.ToBase64String(hash_md5)), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                // The stopwatch starts after completion is requested, so only the job wait counts
                // toward MaxImportJobWaitTime.
                var sw = Stopwatch.StartNew();
                var progressiveTimeout = Properties.Settings.Default.MaxImportJobWaitTime;
                var retryCount = 0;

                while (true)
                {
                    // 1 回目は 3 秒後、以降 2^(n-1) 秒後 (最大 32 秒)
                    cancellationToken.ThrowIfCancellationRequested();
                    // With the cap at 6, successive waits are 3, 1, 2, 4, 8, 16 and 32 seconds,
                    // and then 32 seconds each time after that.
                    var watingTime = CalculatePollingTime(TimeSpan.FromSeconds(3), Math.Min(retryCount, 6));
                    // Shortens the last wait so it ends at the deadline. For example, with 590 s
                    // elapsed, a 600 s limit and a planned 32 s wait, it waits 10 s.
                    if (sw.Elapsed + watingTime > progressiveTimeout)
                        watingTime = progressiveTimeout - sw.Elapsed;

                    // Checked after the clamp, so a negative wait caused by an already passed
                    // deadline throws here before reaching Task.Delay.
                    if (sw.Elapsed > progressiveTimeout)
                        throw new TimeoutException($"インポートジョブ {jobId} の完了待ちはタイムアウトしました。ジョブを abort します。({sw.Elapsed.ToShortString()})");

                    await Task.Delay(watingTime).ConfigureAwait(false);
                    response = await HubClient.SendAsync(HttpMethod.Get, $"/d/api/v1/jobs/{jobId}", null, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw await response.CreateExceptionAsync().ConfigureAwait(false);

                    var json = await response.Content.ReadAsJsonAsync();
                    var job = json.ToObject<ResponseJob>();
                    switch (job.state)
                    {
                        case JobState.completed:
                            if (!job.TryGetNodeMessage(out var node_message))
                                throw new TormetoHubException("インポートジョブの message の形式が不正です。");
                            // The node id from the completed job replaces the target folder id and
                            // is used to fetch the imported file.
                            nodeId = node_message.node_id;
                            break;
                        case JobState.failed:
                            if (!job.TryGetErrorMessage(out var error_message))
                                throw new TormetoHubException("インポートジョブの message の形式が不正です。");
                            throw new TormetoHubException($"インポートジョブはエラーを返しました。{job.detail} (status: {error_message.status}, code: {error_message.code}, message: {error_message.message}, trace: {error_message.trace})");
                        default:
                            // Any other state counts as still running; the counter lengthens the
                            // next wait.
                            retryCount++;
                            continue;
                    }

                    // A break inside the switch only leaves the switch; this one leaves the
                    // polling loop, and it is reached only for a completed job.
                    break;
                }

                // The cast assumes GetNodeAsync returns a ResponseFile for the imported node; any
                // other node type throws InvalidCastException.
                var imported = (ResponseFile)await GetNodeAsync(nodeId, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                var uri = Url.Combine(HubClient.Endpoint, $"/d/{nodeId}");

                return imported;
            }
            catch (Exception ex)
            {
                string text = ex.Message;
                // An abort is sent only when both ids are known, that is once the session has
                // started. Exceptions from the abort go through SyntaxUtils.IgnoreExceptionsAsync
                // before the original exception is rethrown.
                if (!string.IsNullOrEmpty(nodeId) && !string.IsNullOrEmpty(jobId))
                    await SyntaxUtils.IgnoreExceptionsAsync(abortJobAsync).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Returns initialValue for times 0; otherwise it returns 2^(times-1) seconds and ignores
        /// initialValue. For example, times 6 gives 32 seconds.
        /// </summary>
        private static TimeSpan CalculatePollingTime(TimeSpan initialValue, int times)
        {
            if (times < 0)
                throw new ArgumentOutOfRangeException("times は 0 以上の値を指定してください。");

            // 1 回目は初期値
            if (times == 0)
                return initialValue;

            return TimeSpan.FromSeconds((int)Math.Pow(2, times - 1));
        }

        /// <summary>
        /// Uploads a multipart form with a "json" part holding the blobs and a "file" part named
        /// timestamp.zip containing inputStream.
        /// </summary>
        public async Task ImportTimeStampAsync(IEnumerable<BlobData> blobs, Stream inputStream, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (blobs is null)
                throw new ArgumentNullException("blobs");
            if (inputStream is null)
                throw new ArgumentNullException("inputStream");
            if (!inputStream.CanSeek)
                throw new ArgumentException("inputStream はシークをサポートしている必要があります。");

            try
            {
                var content = new MultipartFormDataContent();
                var json = JsonConvert.SerializeObject(new { blobs = blobs });
                content.Add(new StringContent(json, Encoding.UTF8, "application/json"), "json");
                // StreamContent reads inputStream from its current position to its end; the
                // position is not reset first.
                content.Add(new StreamContent(inputStream), "file", "timestamp.zip");

                var response = await HubClient.SendAsync(HttpMethod.Post, $"/d/api/v1/converts/import-timestamp-signature", content, cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Rethrows unchanged; the catch adds no handling.
                throw;
            }
        }

        /// <summary>
        /// Posts the node ids with whose set to "select" and the given depth, and deserializes the
        /// reply as ResponsePermissions. An empty sequence is sent as an empty array.
        /// </summary>
        public async Task<ResponsePermissions> GetPermissionsAsync(IEnumerable<string> node_ids, int depth, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (node_ids == null)
                throw new ArgumentNullException("node_ids");

            try
            {
                var value = new
                {
                    whose = "select",
                    node_ids = node_ids,
                    depth = depth,
                };
                var response = await HubClient.SendAsync(HttpMethod.Post, $"/d/api/v1/nodes/permissions", new JsonContent(value), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                return json.ToObject<ResponsePermissions>();
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Creates a child of type folder under parentNodeId and returns only the new node's id
        /// from the "node_id" field.
        /// </summary>
        public async Task<string> CreateFolderAsync(string parentNodeId, string name, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (string.IsNullOrEmpty(parentNodeId))
                throw new ArgumentException("parentNodeId を NULL または空にすることはできません。", "parentNodeId");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name を NULL または空にすることはできません。", "name");

            try
            {
                var value = new
                {
                    node_type = NodeType.folder.ToString(),
                    name = name,
                };
                var response = await HubClient.SendAsync(HttpMethod.Post, $"/d/api/v1/nodes/{parentNodeId}/children", new JsonContent(value), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);

                var json = await response.Content.ReadAsJsonAsync().ConfigureAwait(false);
                return json.Value<string>("node_id");
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Replaces the node's access list with acl and the inherit flag in one PUT. acl items are
        /// serialized as they are, so their shape must match what the server expects.
        /// </summary>
        public async Task UpdateAclAsync(string nodeId, bool inherit, IEnumerable<object> acl, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (string.IsNullOrEmpty(nodeId))
                throw new ArgumentException("nodeId を NULL または空にすることはできません。", "nodeId");
            if (acl == null)
                throw new ArgumentNullException("acl");

            try
            {
                var value = new
                {
                    inherit = inherit,
                    acl = acl,
                };
                var response = await HubClient.SendAsync(HttpMethod.Put, $"/d/api/v1/nodes/{nodeId}/acl", new JsonContent(value), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Only null is rejected; an empty userId still builds a request path. The body is an empty
        /// string content because the POST needs no payload.
        /// </summary>
        public async Task InviteUserAsync(string userId, CancellationToken cancellationToken = default(CancellationToken), bool ignore_cancel_persistent = false)
        {
            if (userId == null)
                throw new ArgumentNullException("userId");

            try
            {
                var response = await HubClient.SendAsync(HttpMethod.Post, $"/g/api/v1/users/{userId}/lifecycle/send-invitation-email", new StringContent(string.Empty), cancellationToken, ignore_cancel_persistent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw await response.CreateExceptionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var text = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Computes MD5 and SHA-512 in a single pass by feeding the same 1 MB blocks to both,
        /// reading from the current position to the end of the stream.
        /// </summary>
        private static void ComputeHashes(Stream stream, out byte[] hash_md5, out byte[] hash_sha512)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (!stream.CanSeek)
                throw new ArgumentException("stream はシークをサポートしている必要があります。");

            // The position is saved so the stream can be returned to where the caller left it
            // after hashing.
            var position = stream.Position;
            using (var md5 = MD5.Create())
            using (var sha512 = SHA512.Create())
            {
                var buffer = new byte[1024 * 1024];
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, length, null, 0);
                    sha512.TransformBlock(buffer, 0, length, null, 0);
                }

                // A zero-length final block finishes both hashes without adding data; Hash is only
                // available after this call.
                md5.TransformFinalBlock(buffer, 0, 0);
                sha512.TransformFinalBlock(buffer, 0, 0);

                hash_md5 = md5.Hash;
                hash_sha512 = sha512.Hash;

                // Restoring the position lets ImportFileAsync re-read the same bytes for upload.
                stream.Seek(position, SeekOrigin.Begin);
            }
        }
    }
}
