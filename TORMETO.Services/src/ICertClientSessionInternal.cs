using System.Collections.Generic;

namespace TORMETO.Services
{
    /// <summary>
    /// 認証結果をセッションへ保存するための内部インターフェイスです。
    /// </summary>
    internal interface ICertClientSessionInternal
    {
        /// <summary>
        /// 認証サービス ID を設定します。
        /// </summary>
        string ServiceCertId { set; }

        /// <summary>
        /// 認証 URL 種別の既定値を設定します。
        /// </summary>
        string DefaultCertUrlType { set; }

        /// <summary>
        /// 認証結果を保存します。
        /// </summary>
        /// <param name="certResult">認証結果。</param>
        /// <param name="ignoreCertCookie">認証クッキーを保存しない場合は true。</param>
        void SetCertResult(ICertResult certResult, bool ignoreCertCookie);

        /// <summary>
        /// アプリケーションの契約情報を保存します。
        /// </summary>
        void SetAppInfo(IServiceUserInformation appInfo);

        /// <summary>
        /// アプリケーションとモジュールごとの契約情報を保存します。
        /// </summary>
        void SetAppInfo(IServiceUserInformation appInfo, IDictionary<string, IServiceUserInformation> moduleInfos);

        /// <summary>
        /// オプションの契約情報を保存します。
        /// </summary>
        void SetOptionInfo(string optionId, IServiceUserInformation optionInfo);

        /// <summary>
        /// RSA SecurID サービスの契約情報を保存します。
        /// </summary>
        void SetRSASecurIdInfo(IServiceUserInformation rsaSecurIdInfo);
    }
}
