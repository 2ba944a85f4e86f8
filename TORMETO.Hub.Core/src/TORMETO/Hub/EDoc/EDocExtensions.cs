/*
 * Turns TORMETO Hub API results into values the client can use. A failed HttpResponseMessage
 * becomes a typed TormetoHubException, a DateTime becomes an ISO 8601 string with its offset, and
 * a job's JSON message becomes a JobNodeMessage. The three extension methods share no state and
 * can be called in any order.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TORMETO.Hub.Core;
using TORMETO.Hub.EDoc.Models;
using TORMETO.Hub.Models;

namespace TORMETO.Hub.EDoc
{
    /// <summary>
    /// 電子文書 API の応答を扱う拡張メソッドです。
    /// </summary>
    public static class EDocExtensions
    {
        /// <summary>
        /// 失敗した応答のエラー本文 (<see cref="TormetoErrorResponse"/>) から、ステータスに合う例外を作成します。
        /// 401 は <see cref="TormetoHubAuthorizationException"/>、403 は <see cref="TormetoHubAccessDeniedException"/>、
        /// 409 は <see cref="TormetoHubConflictException"/>、その他は <see cref="TormetoHubException"/> です。
        /// </summary>
        /// <param name="response">失敗した応答。</param>
        /// <returns>作成した例外。</returns>
        public static async Task<Exception> CreateExceptionAsync(this HttpResponseMessage response)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));

            // Stays null when the body is empty, isn't JSON or fails to deserialize. Every later
            // read uses ?. so such bodies still produce an exception.
            TormetoErrorResponse error = null;
            try
            {
                error = JsonConvert.DeserializeObject<TormetoErrorResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception)
            {
                // JSON ではない本文（プロキシのエラー ページなど）
            }

            // Falls back to a status-based text when the body gave no message. For example, a 502
            // with reason phrase "Bad Gateway" ends in "(HTTP 502 Bad Gateway)".
            var message = string.IsNullOrEmpty(error?.message)
                ? $"TORMETO Hub の API がエラーを返しました。(HTTP {(int)response.StatusCode} {response.ReasonPhrase})"
                : error.message;
            TormetoHubException exception = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new TormetoHubAuthorizationException(message, null),
                HttpStatusCode.Forbidden => new TormetoHubAccessDeniedException(message),
                HttpStatusCode.Conflict => new TormetoHubConflictException(message),
                _ => new TormetoHubException(message),
            };
            // These assignments run after construction. Code is therefore replaced by the body's
            // code, or by null, even for 401, whose constructor had already filled it.
            exception.StatusCode = response.StatusCode;
            exception.Code = error?.code;
            exception.Domain = error?.domain;
            exception.Trace = error?.trace;
            return exception;
        }

        /// <summary>
        /// 日時を時差付きの ISO 8601 形式 (yyyy-MM-ddTHH:mm:ss.fffzzz) の文字列にします。種類が未指定の日時はローカル時刻とみなします。
        /// </summary>
        /// <param name="value">日時。</param>
        /// <returns>ISO 8601 形式の文字列。</returns>
        public static string ToISO8601(this DateTime value)
        {
            // DateTimeOffset takes the local offset for Local and Unspecified values and +00:00
            // for Utc ones, so a UTC time ends in "+00:00". The invariant culture keeps the ':'
            // separator and the calendar independent of the current culture.
            return new DateTimeOffset(value).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 完了したジョブの message から、作成されたノードの情報を取り出します。
        /// </summary>
        /// <param name="job">ジョブ。</param>
        /// <param name="message">ノードの情報。</param>
        /// <returns>message がノードIDを持つ JSON の場合は true。</returns>
        public static bool TryGetNodeMessage(this ResponseJob job, out JobNodeMessage message)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            try
            {
                // Any deserialization failure leaves message null. True is returned only when
                // node_id is non-empty, so message can be non-null while the result is false.
                message = JsonConvert.DeserializeObject<JobNodeMessage>(job.message);
            }
            catch (Exception)
            {
                message = null;
            }
            return !string.IsNullOrEmpty(message?.node_id);
        }
    }
}
