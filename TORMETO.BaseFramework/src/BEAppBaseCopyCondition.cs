/*
 * Holds the source and target data areas for copying application settings and checks them. Each
 * area has a static validator that runs null, empty and 20-character length checks through
 * ValidateDataArea, and labels any failure with the matching caption. Validate runs both
 * validators with throwOnError true and turns each TormetoBEException into a line of text. It
 * keeps the joined text in m_InvalidMessage for GetInvalidMessage. Subclasses extend Validate and
 * write their combined message back through the protected InvalidMessage property.
 */
using System;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーションに関する設定をコピーする際の条件
    /// </summary>
    [Serializable]
    public class BEAppBaseCopyCondition : BusinessEntityBase, IBusinessEntityBase
    {
        /// <summary>
        /// コピー元となるデータ領域
        /// </summary>
        public const string SourceDataAreaCaption = "コピー元となるデータ領域";

        /// <summary>
        /// コピー先のデータ領域
        /// </summary>
        public const string TargetDataAreaCaption = "コピー先のデータ領域";

        /// <summary>
        /// コピー元となるデータ領域
        /// </summary>
        [ToStringParameter]
        public string SourceDataArea { get; set; }

        /// <summary>
        /// Works on a bare value without an instance. It shares ValidateDataArea with the target
        /// check, so both areas follow the same limits.
        /// </summary>
        public static bool ValidateSourceDataArea(string value, bool throwOnError, object tag)
        {
            return BEAppBaseCopyCondition.ValidateDataArea(SourceDataAreaCaption, value, throwOnError, tag);
        }

        /// <summary>
        /// コピー先のデータ領域
        /// </summary>
        [ToStringParameter]
        public string TargetDataArea { get; set; }

        public static bool ValidateTargetDataArea(string value, bool throwOnError, object tag)
        {
            return BEAppBaseCopyCondition.ValidateDataArea(TargetDataAreaCaption, value, throwOnError, tag);
        }

        /// <summary>
        /// Shared by both area validators: a value must be non-null, non-empty and at most 20
        /// characters. Whether a failure throws or returns false is left to ValidateItemHelper
        /// through throwOnError.
        /// </summary>
        private static bool ValidateDataArea(string caption, string value, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckEmpty(value, caption, tag);
                EntityValidator.CheckLength(value, 20, caption, tag);
            });
        }

        /// <summary>
        /// Holds the newline-joined messages from the last failed Validate, and is reset to empty
        /// at the start of each Validate.
        /// </summary>
        private string m_InvalidMessage = string.Empty;

        /// <summary>
        /// The protected setter lets an overriding Validate replace the message with one that also
        /// covers its own checks.
        /// </summary>
        protected string InvalidMessage
        {
            get { return m_InvalidMessage; }
            set { m_InvalidMessage = value; }
        }

        #region IBusinessEntityBase メンバ
        public virtual bool Validate()
        {
            StringBuilder builder = new StringBuilder();

            // Cleared first so that a message from an earlier failed run does not survive a
            // successful one.
            this.m_InvalidMessage = string.Empty;
            // Each field has its own try block, so a failing source area still lets the target
            // area be checked, and both messages are reported together.
            try
            {
                BEAppBaseCopyCondition.ValidateSourceDataArea(this.SourceDataArea, true, this);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BEAppBaseCopyCondition.ValidateTargetDataArea(this.TargetDataArea, true, this);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }

            // Any collected text means at least one check failed. For example, a null source and a
            // 25-character target give two lines and a false result.
            if (0 < builder.Length)
            {
                this.m_InvalidMessage = builder.ToString();
                return false;
            }
            return true;
        }

        public virtual string GetInvalidMessage()
        {
            return this.m_InvalidMessage;
        }
        #endregion
    }
}
