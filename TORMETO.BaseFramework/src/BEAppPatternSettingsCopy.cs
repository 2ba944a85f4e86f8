/*
 * Describes one pattern setting chosen for copying, by type code and display name, and validates
 * both. ValidatePatternType requires a non-null, non-empty type of at most PatternTypeLength (20)
 * characters. ValidatePatternTypeName requires the same of the name, with PatternTypeNameLength
 * (64). Validate runs both with throwOnError true, collects each TormetoBEException message as its
 * own line, and stores the result for GetInvalidMessage. Unlike the copy condition classes,
 * Validate here is not virtual.
 */
using System;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// コピー対象となるパターン設定
    /// </summary>
    [Serializable]
    public class BEAppPatternSettingsCopy : BusinessEntityBase, IBusinessEntityBase
    {
        /// <summary>
        /// パターン設定の種類のキャプション
        /// </summary>
        public const string PatternTypeCaption = "パターン設定の種類";

        /// <summary>
        /// パターン設定の種類の文字列長
        /// </summary>
        public const int PatternTypeLength = 20;

        /// <summary>
        /// パターン設定の種類
        /// </summary>
        [ToStringParameter]
        public string PatternType { get; set; }

        /// <summary>
        /// A static check on a raw value. The caption constant names the field in any failure
        /// message.
        /// </summary>
        public static bool ValidatePatternType(string value, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                string caption = PatternTypeCaption;
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckEmpty(value, caption, tag);
                EntityValidator.CheckLength(value, PatternTypeLength, caption, tag);
            });
        }

        /// <summary>
        /// パターン設定の種類名のキャプション
        /// </summary>
        public const string PatternTypeNameCaption = "パターン設定の種類名";

        /// <summary>
        /// パターン設定の種類名の文字列長
        /// </summary>
        public const int PatternTypeNameLength = 64;

        /// <summary>
        /// パターン設定の種類名
        /// </summary>
        [ToStringParameter]
        public string PatternTypeName { get; set; }

        /// <summary>
        /// The same three checks as ValidatePatternType, but against the 64-character name limit.
        /// </summary>
        public static bool ValidatePatternTypeName(string value, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                string caption = PatternTypeNameCaption;
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckEmpty(value, caption, tag);
                EntityValidator.CheckLength(value, PatternTypeNameLength, caption, tag);
            });
        }

        #region IBusinessEntityBase メンバ
        public bool Validate()
        {
            StringBuilder builder = new StringBuilder();
            // Reset before checking so that a successful run leaves GetInvalidMessage empty.
            this.m_InvalidMessage = string.Empty;
            // Separate try blocks keep the name check running after a type failure, so both
            // problems appear in one message.
            try
            {
                BEAppPatternSettingsCopy.ValidatePatternType(this.PatternType, true, this);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BEAppPatternSettingsCopy.ValidatePatternTypeName(this.PatternTypeName, true, this);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }

            // A non-empty builder means failure. The stored text has one line per failed field.
            if (0 < builder.Length)
            {
                this.m_InvalidMessage = builder.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Written only by Validate, and empty until a Validate call fails.
        /// </summary>
        private string m_InvalidMessage = string.Empty;

        public string GetInvalidMessage()
        {
            return this.m_InvalidMessage;
        }
        #endregion
    }
}
