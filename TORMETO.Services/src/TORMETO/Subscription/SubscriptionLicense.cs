/*
 * Carries one license entry from the license server. Its UsageStatus getter reports a stored
 * Available license as OutOfDate once the end date has passed, and CanUse depends on that derived
 * value.
 */
using System;
using TORMETO.BaseFramework;

namespace TORMETO.Subscription
{
    /// <summary>
    /// ライセンス管理サーバが発行したサブスクリプションライセンス情報
    /// </summary>
    public class SubscriptionLicense
    {
        /// <summary>
        /// Holds the raw status as set; reads go through UsageStatus so the end-date check always
        /// applies.
        /// </summary>
        private LMLicenseUsageStatus m_UsageStatus;

        /// <summary>製品種別（Edition、Module、EditionOption、ModuleOption）を取得または設定します。</summary>
        public string ProductType { get; set; }

        /// <summary>AppId を取得または設定します。</summary>
        public string AppId { get; set; }

        /// <summary>オプションID を取得または設定します。</summary>
        public string OptionId { get; set; }

        /// <summary>AppAlias を取得または設定します。</summary>
        public string AppAlias { get; set; }

        /// <summary>ライセンスの種類を取得または設定します。</summary>
        public LMLicenseType LicenseType { get; set; }

        /// <summary>利用期間の終了日を取得または設定します。<see cref="IntDate.Empty"/> は無期限を表します。</summary>
        public IntDate EndDate { get; set; }

        /// <summary>同時利用ライセンス数を取得または設定します。</summary>
        public int CalNumber { get; set; }

        /// <summary>ライセンス管理サーバによる最後の確認からの経過時間を取得または設定します。</summary>
        public TimeSpan ExpiredCacheElapsed { get; set; }

        /// <summary>
        /// 利用状況を取得または設定します。利用可能とされていても終了日を過ぎている場合は <see cref="LMLicenseUsageStatus.OutOfDate"/> を返します。
        /// </summary>
        public LMLicenseUsageStatus UsageStatus
        {
            get
            {
                // Only Available is overridden, and an empty EndDate means no limit. The
                // comparison is strict against today, so a license ending today is still Available
                // and reads as OutOfDate from the next day.
                if (m_UsageStatus == LMLicenseUsageStatus.Available && this.EndDate != IntDate.Empty && this.EndDate < (IntDate)DateTime.Today)
                {
                    // The stored value is left unchanged; the answer depends on the day it is
                    // read.
                    return LMLicenseUsageStatus.OutOfDate;
                }
                return m_UsageStatus;
            }
            // Stores the raw value, so setting Available on a license past its end date still
            // reads back as OutOfDate.
            set { m_UsageStatus = value; }
        }

        /// <summary>ライセンスが利用可能かどうかを返します。</summary>
        public bool CanUse => this.UsageStatus == LMLicenseUsageStatus.Available;
    }
}
