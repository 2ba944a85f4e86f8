using System;
using System.Xml.Serialization;

namespace TORMETO.Services
{
    /// <summary>
    /// サーバサイド証明の情報を表すインターフェイスです
    /// </summary>
    public  interface ICertResult : IDisposable
    {
#pragma warning restore 1591

        /// <summary>
        /// 認証クッキー
        /// </summary>
        string CertCookie { get; set; }



        /// <summary>
        /// アプリケーションサービスのURL
        /// </summary>
        string ApplicationServiceUrl { get; set; }


        /// <summary>
        /// サービスユーザーID
        /// </summary>
        string ServiceUserId { get; set; }



        /// <summary>
        /// 旧サーバサイド認証呼出方式の名残(Obsoleteにできないので)
        /// </summary>
        int CertDate { get; set; }

        /// <summary>
        /// このサーバサイド認証トークンの残り有効時間
        /// </summary>
        [Obsolete("RemainderTimeは廃止になりました。サービス利用の残り時間はmaintenancesAPIから取得した情報を使用して計算してください。", false)]
        short RemainderTime { get; set; }

        /// <summary>
        /// 認証トークンID
        /// </summary>
        string CertTokenId { get; set; }

        /// <summary>
        /// 認証内部アドレス
        /// </summary>
        string CertInnerAddress { get; set; }

        /// <summary>
        /// 利用可能時間台帳の開始時刻
        /// </summary>
        int ServiceStartTime { get; set; }

        /// <summary>
        /// 利用可能時間台帳の終了時刻
        /// </summary>
        int ServiceEndTime { get; set; }

        /// <summary>
        /// 契約名称
        /// </summary>
        string ContractTypeName { get; set; }

        /// <summary>
        /// 基本データベースサイズ（AR専用）
        /// </summary>
        int MaxDBSize { get; set; }

    }
}
