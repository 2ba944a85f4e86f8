using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 操作ログ詳細
    /// </summary>
    [Serializable]
    public class BECommonCopyOpLogDetail : BusinessEntityBase
    {
        /// <summary>
        /// コピーされた項目の名前
        /// </summary>
        [ToStringParameter]
        public string ItemName { get; set; }

        /// <summary>
        /// コピー前の値
        /// </summary>
        [ToStringParameter]
        public string SourceValue { get; set; }

        /// <summary>
        /// コピー後の値
        /// </summary>
        [ToStringParameter]
        public string TargetValue { get; set; }

        /// <summary>
        /// タグ
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public BECommonCopyOpLogDetail()
        {
        }

        /// <summary>
        /// 初期化と同時に属性を格納するコンストラクタ
        /// </summary>
        /// <param name="itemName"></param>
        /// <param name="sourceValue"></param>
        /// <param name="targetValue"></param>
        public BECommonCopyOpLogDetail(string itemName, string sourceValue, string targetValue)
        {
            // Tag is not set here and stays null until assigned.
            this.ItemName = itemName;
            this.SourceValue = sourceValue;
            this.TargetValue = targetValue;
        }
    }
}
