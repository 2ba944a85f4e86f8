using System.Web.Services.Description;
using System.Web.Services.Discovery;
using System.Xml.Serialization;
using TORMETO.Services.Certify;

namespace TORMETO.Services
{
    /// <summary>
    /// サーバサイド認証プロキシのインタフェースです。プロキシクラスはこれを継承してください。
    /// </summary>
    public interface ICertServiceProxy
    {
        /// <summary>
        /// URLを提供します
        /// </summary>
        string  Url { get; }

        /// <summary>
        /// Timeoutを提供します
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// セッション作成のメソッドです
        /// </summary>
        /// <returns></returns>
        startSessionResponse startSession();

        /// <summary>
        /// 契約ユーザーの利用可否を問い合わせます
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="serviceUserID"></param>
        /// <returns></returns>
        CheckAppAvailableResult checkAppAvailable(string identity, string serviceUserID);


        /// <summary>
        /// ユーザー情報を返します
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="serviceUserID"></param>
        /// <returns></returns>
        GetServiceUserResult getServiceUser(string identity, string serviceUserID);


        /// <summary>
        /// 契約アプリ情報を返します
        /// </summary>
        GetServiceApp2Result getServiceApp2(string identity, string serviceUserID, string appID);

        /// <summary>
        /// ログイン処理を行います
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        LoginResult2 login2(string identity, string parameter);

        /// <summary>
        /// ログイン処理を行います。
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        LoginResult2 login3(string identity, string parameter);

        /// <summary>
        /// ログオフ処理を行います
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="certTokenID"></param>
        /// <param name="return"></param>
        /// <param name="returnSpecified"></param>
        void logout(string identity, string certTokenID, out int @return, out bool returnSpecified);


    }
}
