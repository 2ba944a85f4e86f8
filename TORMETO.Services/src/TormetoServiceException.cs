/*
 * Exception for service failures whose message is built from its ServiceErrorType. GetMessage maps
 * each type to fixed Japanese user text and, for most types, appends the caller's detail under a
 * heading after a blank line. The constructors differ only in whether they also carry a detail
 * message, an error code or an inner exception; every constructor sets ErrorType.
 */
using System;
using System.Net;

namespace TORMETO.Services
{
    /// <summary>
    /// PCAサービスの例外クラスです。
    /// </summary>
    public class TormetoServiceException : Exception
    {
        /// <summary>
        /// エラー種別を取得します。
        /// </summary>
        public ServiceErrorType ErrorType { get; internal set; }

        /// <summary>
        /// Only the constructor that takes a code sets this; the other constructors leave it null.
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// 認証失敗・利用権エラー以外の場合
        /// </summary>
        /// <param name="type">エラー種別。</param>
        public TormetoServiceException(ServiceErrorType type)
            : base(GetMessage(type, null))
        {
            ErrorType = type;
        }

        /// <summary>
        /// The detail message is added by GetMessage to the fixed text for the type, not used on
        /// its own.
        /// </summary>
        public TormetoServiceException(ServiceErrorType type, string message)
            : base(GetMessage(type, message))
        {
            ErrorType = type;
        }

        public TormetoServiceException(ServiceErrorType type, string code, string message)
            : base(GetMessage(type, message))
        {
            ErrorType = type;
            ErrorCode = code;
        }

        /// <summary>
        /// WebException エラーの場合、またはサービスに接続できない場合
        /// </summary>
        /// <param name="type">エラー種別。</param>
        public TormetoServiceException(ServiceErrorType type, Exception innerException)
            : base(GetMessage(type, null), innerException)
        {
            ErrorType = type;
        }

        /// <summary>
        /// エラー種別よりメッシージを取得します。
        /// </summary>
        /// <param name="type">エラー種別。</param>
        /// <returns></returns>
        private static string GetMessage(ServiceErrorType type, string additional)
        {
            String message = null;

            switch (type)
            {
                // Several types share one text; for example, ServiceNotFound and OutOfService both
                // report that the service could not be found.
                case ServiceErrorType.ServiceNotFound:
                case ServiceErrorType.OutOfService:
                    message = StringFormatter.CreateLineText(
                        "利用サービスが見つかりませんでした。",
                        "利用サービスへの接続先アドレスが間違えているか、サービスが停止している可能性があります。");
                    break;

                case ServiceErrorType.CertFailed:
                    message = StringFormatter.CreateLineText(
                        "利用サービスの認証に失敗しました。",
                        "IDまたはパスワードが間違えている可能性があるので、もう一度入力してください。");
                    break;

                case ServiceErrorType.UserNotFound:
                case ServiceErrorType.AppNotAvailable:
                    message = StringFormatter.CreateLineText(
                        "サービス契約情報が登録されていません。",
                        "契約内容を確認の上、お手数ですが顧客サポートまでお問い合わせください。");
                    break;

                case ServiceErrorType.UseOverTime:
                    message = "サービス利用時間外のため、起動できません。";
                    break;

                case ServiceErrorType.AppOutOfService:
                    message = StringFormatter.CreateLineText(
                        "申し訳ありませんが、現在アプリケーションサーバーが利用できない状態になっています。",
                        "お手数ですが、しばらく待ってから、もう一度アプリケーションを実行してください。");
                    break;

                case ServiceErrorType.InvalidUrl:
                    message = "利用サービスへの接続先URL形式が不正です。";
                    break;

                case ServiceErrorType.InvalidId:
                    message = "サービスユーザーIDの形式が不正です。";
                    break;

                case ServiceErrorType.CookieExpired:
                    message = "認証クッキーの有効期限が切れていて認証に失敗しました。";
                    break;

                case ServiceErrorType.MaintenanceTime:
                    message = "アプリケーションのサービスが利用可能な時間帯ではありません。";
                    break;

                // These two types return at once with the detail as the second line, skipping the
                // heading block at the end. With a null detail, String.Join treats it as empty, so
                // the message ends in a line break.
                case ServiceErrorType.InvalidSecurIdResponse:
                    return StringFormatter.CreateLineText(
                        "RSA SecurID 認証サービスで想定外のエラーが発生しました。", additional);

                case ServiceErrorType.SecurIdWebException:
                    return StringFormatter.CreateLineText(
                        "RSA SecurID 認証サービスに対して通信エラーが発生しました。", additional);

                case ServiceErrorType.AppNotInitialized:
                    message = "アプリケーションの導入処理が完了していません。";
                    break;

                case ServiceErrorType.InvalidSaaSwitch:
                    message = "契約ユーザーの切り替え設定が正しくありません。";
                    break;

                case ServiceErrorType.InvalidPasswordResponse:
                    message = "サービス認証パスワードサービスで想定外のエラーが発生しました。";
                    break;

                case ServiceErrorType.PasswordWebException:
                    message = "サービス認証パスワードサービスに対して通信エラーが発生しました。";
                    break;

                case ServiceErrorType.InvalidServiceMaintenanceSchdule:
                    message = "サービスメンテナンス情報の取得で想定外のエラーが発生しました。";
                    break;

                case ServiceErrorType.ServiceMaintenanceSchduleInvalidUrl:
                    message = "サービスメンテナンス情報の接続先URL形式が不正です。";
                    break;

                case ServiceErrorType.ServiceMaintenanceSchduleNotFound:
                    // Joined by hand with Environment.NewLine, giving the same layout as
                    // CreateLineText.
                    message = "サービスメンテナンス情報の接続先が見つかりません。" + Environment.NewLine + "接続先URLが間違っているか、サービスが停止している可能性があります。";
                    break;
                // Any type without its own case gets the generic unexpected-error text, still
                // followed by the detail block when one is given.
                default:
                    message = "想定外のエラーが発生しました。";
                    break;
            }

            // Example: CertFailed with detail "E01" gives the two-line text, a blank line, the
            // heading [エラーの詳細], and E01 on the last line.
            if (!String.IsNullOrEmpty(additional))
            {
                message += Environment.NewLine + Environment.NewLine + "[エラーの詳細]" + Environment.NewLine + additional;
            }

            return message;
        }

        /// <summary>
        /// Being abstract, it cannot be instantiated. Its single static helper joins the given
        /// lines with Environment.NewLine.
        /// </summary>
        private abstract class StringFormatter
        {
            public static String CreateLineText(params String[] lines)
            {
                return String.Join(Environment.NewLine, lines);
            }
        }
    }
}
