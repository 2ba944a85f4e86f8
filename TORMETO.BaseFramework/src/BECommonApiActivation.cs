/*
 * Holds a vendor's permission to use an individual feature of an application: ids, names, a memo,
 * the usage period and the update time. Static validators check AppId, VendorId, VendorName and
 * Memo against their caption and length constants. Validate runs only the VendorId and VendorName
 * validators, with throwOnError true and a null tag, and joins their messages for
 * GetInvalidMessage. The dates are not validated here.
 */
using System;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 個別機能の利用認可情報
    /// </summary>
    [Serializable]
    public class BECommonApiActivation : BusinessEntityBase, IBusinessEntityBase
    {
        public const int VendorIdLength = 20;
        public const int VendorNameLength = 128;
        public const int MemoLength = 4000;

        public const string AppIdCaption = "アプリケーション識別ID";
        public const string VendorIdCaption = "ベンダーID";
        public const string VendorNameCaption = "ベンダー名";
        public const string MemoCaption = "メモ";
        public const string AvailableDateCaption = "発行日（利用開始日）";
        public const string ExpirationDateCaption = "失効日（利用終了日）";
        public const string UpdateTimeCaption = "更新日付時間";

        /// <summary>
        /// アプリケーション識別ID
        /// </summary>
        [ToStringParameter]
        public string AppId { get; set; }

        /// <summary>
        /// ベンダーID
        /// </summary>
        [ToStringParameter]
        public string VendorId { get; set; }

        /// <summary>
        /// ベンダー名
        /// </summary>
        [ToStringParameter]
        public string VendorName { get; set; }

        /// <summary>
        /// メモ
        /// </summary>
        [ToStringParameter]
        public string Memo { get; set; }

        /// <summary>
        /// 利用開始日
        /// </summary>
        public IntDate AvailableDate { get; set; }

        /// <summary>
        /// 利用終了日
        /// </summary>
        public IntDate ExpirationDate { get; set; }

        /// <summary>
        /// 更新日付時間
        /// </summary>
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// AppId must be non-null, non-empty and at most 10 characters.
        /// </summary>
        public static bool ValidateAppId(string value, bool throwOnError, object tag)
        {
            string caption = AppIdCaption;
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckEmpty(value, caption, tag);
                EntityValidator.CheckLength(value, 10/* 体系上固定 */, caption, tag);
            });
        }

        /// <summary>
        /// Non-null, non-empty and at most VendorIdLength (20) characters.
        /// </summary>
        public static bool ValidateVendorId(string value, bool throwOnError, object tag)
        {
            string caption = VendorIdCaption;
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckEmpty(value, caption, tag);
                EntityValidator.CheckLength(value, VendorIdLength, caption, tag);
            });
        }

        /// <summary>
        /// The same checks with the 128-character VendorNameLength.
        /// </summary>
        public static bool ValidateVendorName(string value, bool throwOnError, object tag)
        {
            string caption = VendorNameCaption;
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckEmpty(value, caption, tag);
                EntityValidator.CheckLength(value, VendorNameLength, caption, tag);
            });
        }

        /// <summary>
        /// Memo may be empty but not null, and is limited to MemoLength (4000) characters.
        /// </summary>
        public static bool ValidateMemo(string value, bool throwOnError, object tag)
        {
            string caption = MemoCaption;
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckLength(value, MemoLength, caption, tag);
            });
        }

        #region IBusinessEntityBase メンバ

        public bool Validate()
        {
            StringBuilder builder = new StringBuilder();

            // Reset first so that a passing run leaves no stale message.
            this.m_InvalidMessage = string.Empty;
            // Independent try blocks report both vendor fields when both fail.
            try
            {
                BECommonApiActivation.ValidateVendorId(this.VendorId, true, null);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BECommonApiActivation.ValidateVendorName(this.VendorName, true, null);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }

            // For example, a null VendorId and a 130-character VendorName give two message lines
            // and false.
            if (0 < builder.Length)
            {
                this.m_InvalidMessage = builder.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set only by Validate and read through GetInvalidMessage.
        /// </summary>
        private string m_InvalidMessage = string.Empty;

        public string GetInvalidMessage()
        {
            return this.m_InvalidMessage;
        }
        #endregion
    }
}
