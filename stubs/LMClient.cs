// 代替品: ライセンス管理サーバー（License Manager）のクライアント LMClient とその引数・戻り値の型。
// ライセンス管理サーバーは手に入らないため、この代替品は常に拒否します（チケットは無効、ライセンスは見つからない、
// 通知は取得できない）。成功を返すことはありません。SubscriptionLicense を返すため、TORMETO.Services に組み込んでコンパイルします。
using System.Collections.Generic;
using TORMETO.BaseFramework;

namespace TORMETO.Subscription
{
    /// <summary>ライセンス管理サーバーのクライアント（常に拒否する代替品）</summary>
    public static class LMClient
    {
        /// <summary>チケットを検証します。代替品のため常に「接続許可が不正」を返します。</summary>
        public static BusinessResult ValidateTicket(ValidateTicketMethodArgs args)
            => Refuse(new BusinessResult(), "SVCLM590308", "ライセンスサーバーへの接続許可が不正または有効期限が切れています。");

        /// <summary>ライセンスを検索します。代替品のため常に「見つからない」を返します。</summary>
        public static BusinessResult<List<SubscriptionLicense>> FindLicense(FindLicenseMethodArgs args)
            => Refuse(new BusinessResult<List<SubscriptionLicense>>(), null, $"ライセンス管理サーバーから '{args.AppId}' '{args.AppAlias}' のライセンス情報が見つかりません。");

        /// <summary>通知メッセージ数を取得します。代替品のため常に取得できません。</summary>
        public static BusinessResult<NotifyMessagesCount> GetNotifyMessagesCount(GetNotifyMessagesCountMethodArgs args)
            => Refuse(new BusinessResult<NotifyMessagesCount>(), null, "ライセンス管理サーバーに接続できません。");

        private static T Refuse<T>(T result, string errorCode, string errorMessage) where T : BusinessResult
        {
            result.Status = BusinessStatus.Exception;
            result.ErrorCode = errorCode;
            result.ErrorMessage = errorMessage;
            return result;
        }
    }

    /// <summary><see cref="LMClient.ValidateTicket"/> の引数</summary>
    public class ValidateTicketMethodArgs
    {
        /// <summary>AppId</summary>
        public string AppId { get; set; }
        /// <summary>AppAlias</summary>
        public string AppAlias { get; set; }
        /// <summary>Fingerprint</summary>
        public string Fingerprint { get; set; }
        /// <summary>アプリケーション環境</summary>
        public Dictionary<string, string> AppEnvironment { get; set; }
    }

    /// <summary><see cref="LMClient.FindLicense"/> の引数</summary>
    public class FindLicenseMethodArgs
    {
        /// <summary>AppId</summary>
        public string AppId { get; set; }
        /// <summary>AppAlias</summary>
        public string AppAlias { get; set; }
        /// <summary>ユーザー操作可能かどうか</summary>
        public bool IsUserInteractive { get; set; }
    }

    /// <summary><see cref="LMClient.GetNotifyMessagesCount"/> の引数</summary>
    public class GetNotifyMessagesCountMethodArgs
    {
        /// <summary>AppId</summary>
        public string AppId { get; set; }
        /// <summary>AppAlias</summary>
        public string AppAlias { get; set; }
    }

    /// <summary>通知メッセージ数</summary>
    public class NotifyMessagesCount
    {
        /// <summary>未読数</summary>
        public int UnReadCount { get; set; }
        /// <summary>通知メッセージページの URL</summary>
        public string NotifyPageUrl { get; set; }
    }
}
