using System;
using System.Collections.Generic;
using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    /// <summary>
    /// メンテナンススケジュール種別
    /// </summary>
    public enum MaintenanceType
    {
        /// <summary>
        /// 日常メンテナンス
        /// </summary>
        Daily,

        /// <summary>
        /// 臨時メンテナンス
        /// </summary>
        Temporary,
    }

    /// <summary>
    /// メンテナンススケジュールインターフェイス
    /// </summary>
    public interface IMaintenanceSchedule
    {
        /// <summary>
        /// ID
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// 詳細
        /// </summary>
        string DetailInfoUrl { get; set; }

        /// <summary>
        /// メンテナンスメッセージ
        /// </summary>
        string Message { get; set; }

        /// <summary>
        /// メンテナンス種類
        /// </summary>
        MaintenanceType Type { get; set; }

        /// <summary>
        /// メンテナンス開始日時
        /// </summary>
        DateTime StartDateTime { get; set; }

        /// <summary>
        /// メンテナンス終了日時
        /// </summary>
        DateTime EndDateTime { get; set; }

        /// <summary>
        /// メンテナンス解除日時
        /// </summary>
        DateTime ReleaseDateTime { get; set; }

        /// <summary>
        /// リマインダー
        /// </summary>
        List<DateTime> Reminders { get; set; }

        /// <summary>
        /// アプリケーション終了
        /// </summary>
        /// <remarks>
        /// true：終了する<br />
        /// false：終了しない
        /// </remarks>
        bool NeedAppClose { get; set; }
    }
}
