/*
 * Holds the outcome of a login as plain settable properties. They are filled either by hand after
 * the parameterless constructor or by copying from one of two login result types. The LoginResult
 * overload copies four values: cookie, service URL, user ID and date. The LoginResult2 overload
 * copies those four plus token ID, inner address, service start and end, contract type and data
 * size.
 */
using System;

namespace TORMETO.Services {
    /// <summary>
    /// ログイン結果クラスです。
    /// </summary>
    public class CertResult :ICertResult, IDisposable {
        /// <summary>
        /// クッキー値を取得または設定します。
        /// </summary>
        public string CertCookie { get; set; }

        /// <summary>
        /// アプリケーションサービスのURLを取得または設定します。
        /// </summary>
        public string ApplicationServiceUrl { get; set; }

        /// <summary>
        /// サービスユーザIDを取得または設定します。
        /// </summary>
        public string ServiceUserId { get; set; }

        /// <summary>
        /// サーバの現在日時を取得または設定します。
        /// </summary>
        public int CertDate { get; set; }

        /// <summary>
        /// 残り利用可能日数を取得または設定します。
        /// </summary>
        [Obsolete("RemainderTimeは廃止になりました。サービス利用の残り時間はmaintenancesAPIから取得した情報を使用して計算してください。")]
        public short RemainderTime { get; set; }

        /// <summary>
        /// 証明書トークンIDを取得または設定します。
        /// </summary>
        public string CertTokenId { get; set; }

        /// <summary>
        /// 証明書内部IPアドレスを取得または設定します。
        /// </summary>
        public string CertInnerAddress { get; set; }

        /// <summary>
        /// サービス利用開始日を取得または設定します。
        /// </summary>
        public int ServiceStartTime { get; set; }

        /// <summary>
        /// サービス利用終了日を取得または設定します。
        /// </summary>
        public int ServiceEndTime { get; set; }

        /// <summary>
        /// 契約種別を取得または設定します。
        /// </summary>
        public string ContractTypeName { get; set; }

        /// <summary>
        /// データ容量を取得または設定します。
        /// </summary>
        public int MaxDBSize { get; set; }

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public CertResult() { }

        /// <summary>
        /// ログイン結果情報を渡します。
        /// </summary>
        /// <param name="result">認証結果</param>
        public CertResult(TORMETO.Services.Certify.LoginResult result) {
            // Only four values come from this result type, so the other properties keep their
            // defaults: null strings and zero numbers.
            SetInformation(this, result);
        }
        /// <summary>
        /// ログイン結果情報を渡します。
        /// </summary>
        /// <param name="result">認証結果</param>
        public CertResult(TORMETO.Services.Certify.LoginResult2 result) {
            SetInformation(this, result);
        }

        /// <summary>
        /// Writes into the instance passed as cResult rather than into this. Both constructors pass
        /// this, so the new object fills itself.
        /// </summary>
        private void SetInformation(CertResult cResult, TORMETO.Services.Certify.LoginResult lResult) {
            cResult.CertCookie = lResult.certCookie;
            cResult.ApplicationServiceUrl = lResult.applicationServiceUrl;
            cResult.ServiceUserId = lResult.serviceUserID;
            cResult.CertDate = lResult.certDate;

        }
        /// <summary>
        /// The first four assignments match the LoginResult overload. The six after them exist only
        /// on LoginResult2.
        /// </summary>
        private void SetInformation(CertResult cResult, TORMETO.Services.Certify.LoginResult2 lResult) {
            cResult.CertCookie = lResult.certCookie;
            cResult.ApplicationServiceUrl = lResult.applicationServiceUrl;
            cResult.ServiceUserId = lResult.serviceUserID;
            cResult.CertDate = lResult.certDate;
            cResult.CertTokenId = lResult.certTokenID;
            cResult.CertInnerAddress = lResult.certInnerAddress;
            cResult.ServiceStartTime = lResult.serviceStartTime;
            cResult.ServiceEndTime = lResult.serviceEndTime;
            cResult.ContractTypeName = lResult.contractTypeName;
            cResult.MaxDBSize = lResult.maxDBSize;
        }


        /// <summary>
        /// Nothing is released here, so disposing, or using the object in a using block, has no
        /// effect on its values.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
