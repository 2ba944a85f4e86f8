using System;
using System.Net;

namespace TORMETO.Hub
{
    /// <summary>
    /// TORMETO Hub との通信や認証で発生したエラーを表します。
    /// </summary>
    public class TormetoHubException : Exception
    {
        /// <summary>
        /// メッセージを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラー メッセージ。</param>
        public TormetoHubException(string message) : base(message)
        {
        }

        /// <summary>
        /// エラー コードとメッセージを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="errorCode">エラー コード。<see cref="Code"/> になります。</param>
        /// <param name="message">エラー メッセージ。</param>
        public TormetoHubException(TormetoHubErrorCode errorCode, string message) : this(errorCode, message, (Exception)null)
        {
        }

        /// <summary>
        /// エラー コード、メッセージと原因の例外を指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="errorCode">エラー コード。<see cref="Code"/> になります。</param>
        /// <param name="message">エラー メッセージ。</param>
        /// <param name="innerException">原因の例外。</param>
        public TormetoHubException(TormetoHubErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
        {
            // Code holds the enum member name, for example "AuthorityError". Constructors that
            // take only a message leave Code null. The access-denied and conflict subclasses use
            // such a constructor, so they carry no Code, while the authorization subclass always
            // has "AuthorityError".
            Code = errorCode.ToString();
        }

        /// <summary>
        /// エラー コード、メッセージと予期しない HTTP ステータス コードを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="errorCode">エラー コード。<see cref="Code"/> になります。</param>
        /// <param name="message">エラー メッセージ。</param>
        /// <param name="unexpectedResponseCode">予期しない応答の HTTP ステータス コード。</param>
        public TormetoHubException(TormetoHubErrorCode errorCode, string message, HttpStatusCode unexpectedResponseCode) : this(errorCode, message)
        {
            // StatusCode is set only through this constructor. Every other constructor leaves it
            // at the enum default of 0, which is not a real HTTP status, so callers should not
            // read a status from those instances without checking. Domain and Trace are never set
            // by these constructors, and stay null unless assigned through their internal setters.
            StatusCode = unexpectedResponseCode;
        }

        /// <summary>
        /// HTTP ステータス コードを取得します。
        /// </summary>
        public HttpStatusCode StatusCode { get; internal set; }

        /// <summary>
        /// エラー コード（Hub のエラー応答の code）を取得します。
        /// </summary>
        public string Code { get; internal set; }

        /// <summary>
        /// 発生元のドメイン名を取得します。
        /// </summary>
        public string Domain { get; internal set; }

        /// <summary>
        /// Hub のスタックトレースを取得します。
        /// </summary>
        public string Trace { get; internal set; }
    }

    /// <summary>
    /// TORMETO Hub クライアントのエラー コードです。
    /// </summary>
    public enum TormetoHubErrorCode
    {
        /// <summary>認証サーバーまたは API との通信エラー</summary>
        AuthorityError,
        /// <summary>Hub API の内部エラー</summary>
        HubApiInternalError,
    }

    /// <summary>
    /// 認証に失敗したこと (HTTP 401 を含む) を表します。
    /// </summary>
    public class TormetoHubAuthorizationException : TormetoHubException
    {
        /// <summary>
        /// メッセージと原因の例外を指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラー メッセージ。</param>
        /// <param name="innerException">原因の例外。</param>
        public TormetoHubAuthorizationException(string message, Exception innerException) : base(TormetoHubErrorCode.AuthorityError, message, innerException)
        {
        }
    }

    /// <summary>
    /// アクセス権限が無いこと (HTTP 403) を表します。
    /// </summary>
    public class TormetoHubAccessDeniedException : TormetoHubException
    {
        /// <summary>
        /// メッセージを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラー メッセージ。</param>
        public TormetoHubAccessDeniedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// リソースが競合したこと (HTTP 409) を表します。
    /// </summary>
    public class TormetoHubConflictException : TormetoHubException
    {
        /// <summary>
        /// メッセージを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラー メッセージ。</param>
        public TormetoHubConflictException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// URL がサポート対象の TORMETO Hub のエンドポイントではないことを表します。
    /// </summary>
    public class TormetoHubUriFormatException : TormetoHubException
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public TormetoHubUriFormatException() : base("endpoint はサポート対象のアプリケーションのエンドポイントではありません。")
        {
        }
    }
}
