/*
 * Sends cookie-based commands to the password servlet under the cert server URL, to read a user's
 * password type and to change a password. Each public method creates its own BusinessResult and
 * runs its steps through Execute, which opens a new ServletConnection and turns a
 * TormetoServiceException into an Error status and message on that result. Send builds a command
 * from the non-null cookie pairs and maps the servlet's Result value to a PasswordServletStatus.
 * On any status but Success it writes the error onto the result and returns null, so callers stop
 * at the first null. ChangePassword runs Start, Certify and Modify in that order on one
 * connection, carrying Start's session cookies into the other two.
 */
using System;
using System.Reflection;
using TORMETO.BaseFramework;
using Names = TORMETO.Services.PasswordServletCookieNames;

namespace TORMETO.Services
{
    /// <summary>
    /// サービス認証パスワード サーブレットへクッキーで要求を送り、パスワードの種類の取得と変更を行います。
    /// </summary>
    public class PasswordClient : IPasswordClient
    {
        /// <summary>
        /// 証明サーバのホスト URL からのサーブレットのパス。
        /// </summary>
        internal const string ServletPath = "TormetoPasswordService/";

        /// <summary>
        /// Passed with ServletPath to every new ServletConnection; the constructor stores it
        /// without any check.
        /// </summary>
        private readonly string m_CertServiceUrl;

        /// <summary>
        /// 証明サーバの URL を指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="certServiceUrl">証明サーバの URL（<c>…/TormetoCertService/…</c>）。</param>
        public PasswordClient(string certServiceUrl)
        {
            m_CertServiceUrl = certServiceUrl;
        }

        /// <inheritdoc/>
        public BusinessResult<ServicePasswordType> GetPasswordType(string serviceUserId, string partnerName)
        {
            // The result is returned on servlet or response errors too. Only exception types other
            // than TormetoServiceException escape Execute.
            var result = new BusinessResult<ServicePasswordType>();
            Execute(result, connection =>
            {
                var response = Send(connection, PasswordServletApiNames.GetPasswordType, result,
                    (Names.UserId, serviceUserId), (Names.PartnerName, partnerName));
                // Null means the servlet reported a failure and Send has already put the error on
                // result.
                if (response == null) return;
                // A missing PasswordType value or non-integer text counts as a malformed response;
                // Execute catches this throw and copies its message to result.
                if (!response.ResponseValues.TryGetValue(Names.PasswordType, out var type) || !int.TryParse(type, out var value))
                    throw new TormetoServiceException(ServiceErrorType.InvalidPasswordResponse);
                // Any integer is accepted, for example 1 becomes Initial; a number with no named
                // member is kept as a bare value.
                result.BusinessValue = (ServicePasswordType)value;
            });
            return result;
        }

        /// <inheritdoc/>
        public BusinessResult ChangePassword(string serviceUserId, string partnerName, string currentPassword, string newPassword)
        {
            var result = new BusinessResult();
            Execute(result, connection =>
            {
                // セッションを作成し、以降の要求ではセッションのクッキーを返す
                var start = Send(connection, PasswordServletApiNames.Start, result, (Names.UserId, serviceUserId), (Names.PartnerName, partnerName));
                // Start failed and result already holds its error, so Certify and Modify are not
                // attempted.
                if (start == null) return;
                // TryGetValue leaves sessionId null when the value is absent, and Send then leaves
                // that cookie out of later commands.
                start.ResponseValues.TryGetValue(Names.JSessionId, out var sessionId);
                start.ResponseValues.TryGetValue(Names.AWSALB, out var alb);

                // Modify is skipped unless Certify with the current password succeeds.
                if (Send(connection, PasswordServletApiNames.Certify, result, (Names.JSessionId, sessionId), (Names.AWSALB, alb),
                    (Names.UserId, serviceUserId), (Names.PartnerName, partnerName), (Names.OldPassword, currentPassword)) == null) return;
                // Modify's response is not inspected: on success result keeps the state it was
                // created with, and on failure Send has set the error.
                Send(connection, PasswordServletApiNames.Modify, result, (Names.JSessionId, sessionId), (Names.AWSALB, alb),
                    (Names.NewPassword, newPassword));
            });
            return result;
        }

        /// <summary>
        /// Only TormetoServiceException is converted into an Error result; unlike Send, this path
        /// sets no ErrorCode.
        /// </summary>
        private void Execute(BusinessResult result, Action<IServletConnection> action)
        {
            try
            {
                action(new ServletConnection(m_CertServiceUrl, ServletPath));
            }
            catch (TormetoServiceException e)
            {
                result.Status = BusinessStatus.Error;
                result.ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// コマンドを送り、サーバーの終了状態が成功なら応答を、失敗なら結果にエラーを設定して null を返します。
        /// </summary>
        private static ServletResult Send(IServletConnection connection, string name, BusinessResult result, params (string Name, string Value)[] cookies)
        {
            var command = new ServletCommand(name);
            foreach (var cookie in cookies)
            {
                // Pairs with a null value are dropped rather than sent as empty cookies.
                if (cookie.Value != null) command.ServletCookies.Add(new ServletCookie(cookie.Name) { Value = cookie.Value });
            }

            var response = connection.ExecuteWebRequest(command);
            // No Result value gives No_ResponseValue, and an integer that is a defined member
            // gives that member. Anything else, such as text or an undefined number, gives
            // Exception.
            var status = !response.ResponseValues.TryGetValue(Names.Result, out var value) ? PasswordServletStatus.No_ResponseValue
                : int.TryParse(value, out var code) && Enum.IsDefined(typeof(PasswordServletStatus), code) ? (PasswordServletStatus)code
                : PasswordServletStatus.Exception;
            if (status == PasswordServletStatus.Success) return response;

            // The text is read from the EnumFieldTextAttribute on the field named by the status,
            // so each status that can reach this line needs that attribute.
            response.ErrorMessage = typeof(PasswordServletStatus).GetField(status.ToString()).GetCustomAttribute<EnumFieldTextAttribute>().Text;
            result.Status = BusinessStatus.Error;
            result.ErrorMessage = response.ErrorMessage;
            // The code is the status's numeric value written as text.
            result.ErrorCode = ((int)status).ToString();
            return null;
        }
    }
}
