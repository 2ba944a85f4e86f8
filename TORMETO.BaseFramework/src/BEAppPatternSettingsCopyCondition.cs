/*
 * Extends the data-area copy condition with the list of pattern types to copy and the copy
 * options. Its Validate first runs the base data-area checks and carries over their message. It
 * then checks TargetTypes and writes the combined text through the inherited InvalidMessage
 * property, which GetInvalidMessage returns. CopyOptions is not checked.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーションに関する設定をコピーする際の条件
    /// </summary>
    [Serializable]
    public class BEAppPatternSettingsCopyCondition : BEAppBaseCopyCondition
    {
        /// <summary>
        /// TargetTypes starts as an empty list rather than null, so the null check passes on a new
        /// instance and callers can add types directly.
        /// </summary>
        public BEAppPatternSettingsCopyCondition()
        {
            this.TargetTypes = new List<string>();
        }

        /// <summary>
        /// コピー対象となるデータリストキャプション
        /// </summary>
        public const string TargetTypesCaption = "コピー対象となるパターン設定一覧";

        /// <summary>
        /// コピー対象となるデータリスト
        /// </summary>
        [ToStringParameter]
        public List<string> TargetTypes { get; set; }

        /// <summary>
        /// Rejects a null list. CheckCollectionCount is passed 1 and null as its count arguments
        /// for the size check.
        /// </summary>
        public static bool ValidateTargetTypes(List<string> value, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                string caption = TargetTypesCaption;
                EntityValidator.CheckNull(value, caption, tag);
                EntityValidator.CheckCollectionCount<string>(value, 1, null, caption, tag);
            });
        }

        /// <summary>
        /// 設定のコピーオプション
        /// </summary>
        [ToStringParameter]
        public PatternSettingsCopyOptions CopyOptions { get; set; }

        #region IBusinessEntityBase メンバ
        public override bool Validate()
        {
            StringBuilder builder = new StringBuilder();
            // base.Validate resets and fills the shared message. Its text is copied here before
            // the message is overwritten below.
            if (!base.Validate())
            {
                // Uses Append rather than AppendLine because each base message line already ends
                // with a newline.
                builder.Append(this.GetInvalidMessage());
            }
            try
            {
                BEAppPatternSettingsCopyCondition.ValidateTargetTypes(this.TargetTypes, true, this);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }

            if (0 < builder.Length)
            {
                // Replaces the base message with the combined one. When only the base checks fail,
                // this is the same text.
                this.InvalidMessage = builder.ToString();
                return false;
            }
            return true;
        }
        #endregion
    }
}
