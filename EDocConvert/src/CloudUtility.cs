/*
 * Handles cloud authentication. Login2 calls a SOAP login service with a cookie and returns the
 * result only when its status is Ok. TryGetCertClientSession obtains a client session by
 * temporarily installing a process-wide config reader that carries the given app id. That reader
 * sits in a static slot, so it is installed and cleared under one lock around each lookup.
 */
using System;

using TORMETO.Hub;
using TORMETO.Services;

namespace EDocConvert
{
    using CertifyServiceReference;

    internal class CloudUtility
    {
        [System.Diagnostics.DebuggerDisplayAttribute("AppId = {AppId}")]
        private class AppIdApplicationConfigReader : TORMETO.BaseFramework.ApplicationConfigReader
        {
            public AppIdApplicationConfigReader(string appId)
            {
                AppId = appId;
            }

            public override string AppId { get; }

            public void Inject()
            {
                TORMETO.BaseFramework.ApplicationConfigReader.s_ApplicationConfigReader = this;
            }

            public void Uninject()
            {
                TORMETO.BaseFramework.ApplicationConfigReader.s_ApplicationConfigReader = null;
            }
        }

        private static readonly object s_syncObj = new object();

        public static LoginResult2 Login2(string certifyUrl, string certCookie)
        {
            try
            {
                // The endpoint configuration name follows the URL: one beginning with "https" uses
                // the https SOAP 1.2 binding, anything else uses the http one.
                var client = new CertifyPortTypeClient(certifyUrl.StartsWith("https") ? "CertifySOAP12_https" : "CertifySOAP12_http", certifyUrl);
                var result = client.login2(null, "cookie=" + certCookie + ",appdetail=test,machinename=" + Environment.MachineName);

                // Only Ok returns; each known failure status throws, and so does any unrecognised
                // value, with the numeric status in its message.
                switch ((LoginStatus)result.status)
                {
                    case LoginStatus.Expired:
                        throw new Exception("[認証エラー] 認証情報の有効期限が切れています。PCAクラウド製品からサービス認証を行ってください。");
                    case LoginStatus.ServiceUnavailable:
                        throw new Exception("[認証エラー] アプリケーションサーバーが利用不可能です。");
                    case LoginStatus.OutOfService:
                        throw new Exception("[認証エラー] サービスの利用時間外です。");
                    case LoginStatus.UserNotFound:
                        throw new Exception("[認証エラー] サービスユーザーが見つかりませんでした。");
                    case LoginStatus.Ok:
                        return result;
                    default:
                        throw new Exception($"[認証エラー] 認証中にエラーが発生しました (status = {result.status})。PCAクラウド製品からサービス認証を行ってください。");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // サービスユーザー選択
        public static bool TryGetCertClientSession(string appId, out ICertClientSession certSession)
        {
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentException($"{nameof(appId)} を NULL または空にすることはできません。", nameof(appId));
            }

            // Lookups are serialised because the app id travels through a static field; two
            // concurrent callers would otherwise overwrite each other's reader.
            lock (s_syncObj)
            {
                var appCfg = new AppIdApplicationConfigReader(appId);

                try
                {
                    appCfg.Inject();

                    // The selector is built through its non-public constructor. Any failure here,
                    // including a null result of the cast, ends in false with a null session,
                    // while the finally block still clears the injected reader.
                    var selector = Activator.CreateInstance(typeof(ServiceUserSelector), nonPublic: true) as ServiceUserSelector;
                    certSession = selector.SelectedSession;
                    return true;
                }
                catch (Exception)
                {
                    certSession = null;
                    return false;
                }
                finally
                {
                    appCfg.Uninject();
                }
            }
        }
    }
}
