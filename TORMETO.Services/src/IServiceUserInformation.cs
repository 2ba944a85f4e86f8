using System;

namespace TORMETO.Services
{
    /// <summary>
    /// 契約ユーザー情報を表すインターフェイスです
    /// </summary>
    public interface IServiceUserInformation : ICloneable, IDisposable
    {
        /// <summary>
        /// 連番
        /// </summary>
        short Sequence { get; set; }

        /// <summary>
        /// ユーザー名
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// 登録日
        /// </summary>
        int RegistDate { get; set; }

        /// <summary>
        /// サービスの有効状態
        /// </summary>
        ServiceValid ServiceValid { get; set; }

        /// <summary>
        /// サービスアプリの有効状態
        /// </summary>
        ServiceValid ServiceAppValid { get; set; }

        /// <summary>
        /// 開始日
        /// </summary>
        int StartDate { get; set; }

        /// <summary>
        /// 終了日
        /// </summary>
        int EndDate { get; set; }

        /// <summary>
        /// システム領域名
        /// </summary>
        string SystemAreaName { get; set; }

        /// <summary>
        /// データベース種別
        /// </summary>
        string DatabaseType { get; set; }

        /// <summary>
        /// ライセンスキー
        /// </summary>
        string LicenseKey { get; set; }
    }
}
