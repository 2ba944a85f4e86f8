using System;
using TORMETO.BaseFramework;

namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプションライセンスの認証エラーを表す例外です。
    /// </summary>
    public class SubscriptionException : Exception
    {
        /// <summary>指定したメッセージで例外を初期化します。</summary>
        public SubscriptionException(string message) : base(message) { }

        /// <summary>指定したメッセージと内部例外で例外を初期化します。</summary>
        public SubscriptionException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>ライセンス管理サーバの処理結果のエラーメッセージで例外を初期化します。</summary>
        public SubscriptionException(BusinessResult result) : this(result?.ErrorMessage, result) { }

        /// <summary>指定したメッセージとライセンス管理サーバの処理結果で例外を初期化します。</summary>
        public SubscriptionException(string message, BusinessResult result)
            : base(string.IsNullOrEmpty(result?.ErrorCode) ? message : message + Environment.NewLine + "エラーコード:" + result.ErrorCode) { }
    }
}
