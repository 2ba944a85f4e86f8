/*
 * Holds the state of one Web service authentication, with the license list maintained by
 * SetLicense. IsServiceCertified is true only while a token is present and a last refresh time is
 * recorded. ClearServiceState resets what authentication produced but keeps AppId, AppName, the
 * input ID, DC type, cookie, client type, client IP address and DbWriteRequired for the next
 * authentication.
 */
using System;
using System.Collections.Generic;

namespace TORMETO.Web.Contract
{
    /// <summary>
    /// Web 版のサービス認証の状態を保持するセッション
    /// </summary>
    public class WebServiceSession
    {
        /// <summary>
        /// Minutes; this is both the initial value and the value ClearServiceState restores.
        /// </summary>
        private const int DefaultRefreshInterval = 60;

        /// <summary>アプリケーション識別ID を取得または設定します。</summary>
        public string AppId { get; set; }
        /// <summary>アプリケーション名称を取得または設定します。</summary>
        public string AppName { get; set; }
        /// <summary>利用者が入力した認証 ID を取得または設定します。</summary>
        public string ServiceCertInputId { get; set; }
        /// <summary>認証サーバーの DC 種別を取得または設定します。</summary>
        public string ServiceDCType { get; set; }
        /// <summary>認証クッキーを取得または設定します。</summary>
        public string ServiceCertCookie { get; set; }
        /// <summary>認証トークンを取得または設定します。</summary>
        public string ServiceCertToken { get; set; }
        /// <summary>認証内部アドレスを取得または設定します。</summary>
        public string ServiceCertInnerAddress { get; set; }
        /// <summary>契約ユーザー ID を取得または設定します。</summary>
        public string ServiceUserId { get; set; }
        /// <summary>契約ユーザーの連番を取得または設定します。</summary>
        public int ServiceUserSequence { get; set; }
        /// <summary>サービスの終了時刻を取得または設定します。</summary>
        public DateTime ServiceCloseTime { get; set; }
        /// <summary>アプリケーションサービスの URL を取得または設定します。</summary>
        public string AppServerUrl { get; set; }
        /// <summary>契約ユーザーのプログラムバージョンを取得または設定します。</summary>
        public string AppProgramVersion { get; set; }
        /// <summary>契約ユーザーのデータバージョンを取得または設定します。</summary>
        public string AppDataVersion { get; set; }
        /// <summary>認証を最後に更新した時刻を取得または設定します。</summary>
        public DateTime ServiceCertLastRefreshTime { get; set; }
        /// <summary>認証を更新する間隔（分）を取得または設定します。</summary>
        public int ServiceCertRefreshInterval { get; set; } = DefaultRefreshInterval;
        /// <summary>契約開始日（yyyyMMdd）を取得または設定します。</summary>
        public int ServiceStartDate { get; set; }
        /// <summary>契約終了日（yyyyMMdd）を取得または設定します。</summary>
        public int ServiceEndDate { get; set; }
        /// <summary>契約種別を取得または設定します。</summary>
        public string ContractType { get; set; }
        /// <summary>データ容量を取得または設定します。</summary>
        public int MaxStorageSize { get; set; }
        /// <summary>クライアントの種類（WebApi など）を取得または設定します。</summary>
        public string ServiceClientType { get; set; }
        /// <summary>クライアントの IP アドレスを取得または設定します。</summary>
        public string ClientIPAddress { get; set; }
        /// <summary>セッションを DB へ保存する必要があるかどうかを取得または設定します。</summary>
        public bool DbWriteRequired { get; set; }
        /// <summary>認証で得たライセンスの一覧を取得します。</summary>
        public List<WebServiceLicense> Licenses { get; } = new List<WebServiceLicense>();

        /// <summary>サービス認証された状態（認証トークンを保持し、認証を最後まで終えた）かどうかを返します。</summary>
        public bool IsServiceCertified => !string.IsNullOrEmpty(this.ServiceCertToken) && this.ServiceCertLastRefreshTime != default(DateTime);

        /// <summary>
        /// 指定した種類のライセンスを設定します。既にある場合は値を置き換えます。
        /// </summary>
        public void SetLicense(string type, int? value)
        {
            // Every entry of this type is removed first, so each type appears at most once.
            // Calling SetLicense("", 5) and then SetLicense("", 3) leaves a single entry with 3,
            // moved to the end.
            this.Licenses.RemoveAll(x => x.Type == type);
            // A null value is kept as is and means there is no contract for that type.
            this.Licenses.Add(new WebServiceLicense { Type = type, Value = value });
        }

        /// <summary>
        /// 認証で得た状態を消去します。入力 ID、DC 種別、クッキーなど次の認証に使う情報は残します。
        /// </summary>
        public void ClearServiceState()
        {
            // Clearing the token makes IsServiceCertified false at once.
            this.ServiceCertToken = null;
            this.ServiceCertInnerAddress = null;
            this.ServiceUserId = null;
            this.ServiceUserSequence = 0;
            this.ServiceCloseTime = default(DateTime);
            this.AppServerUrl = null;
            this.AppProgramVersion = null;
            this.AppDataVersion = null;
            // Resetting the refresh time would make IsServiceCertified false on its own, even if a
            // token remained.
            this.ServiceCertLastRefreshTime = default(DateTime);
            // The interval goes back to the 60-minute default, not to 0.
            this.ServiceCertRefreshInterval = DefaultRefreshInterval;
            // Both contract dates go back to 0, the int default, rather than to a real yyyyMMdd
            // value.
            this.ServiceStartDate = 0;
            this.ServiceEndDate = 0;
            this.ContractType = null;
            this.MaxStorageSize = 0;
            // The list is emptied in place because the property has no setter; references to it
            // held elsewhere see it empty.
            this.Licenses.Clear();
        }
    }
}
