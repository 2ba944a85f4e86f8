/*
 * Declares an empty base for search conditions, and a string-field condition that holds a caption
 * and a character length, both fixed at construction.
 */
using System;

namespace TORMETO.BaseFramework.Common
{
    /// <summary>
    /// 検索条件の基底クラスです。
    /// </summary>
    [Serializable]
    public abstract class BEConditionBase
    {
    }

    /// <summary>
    /// 文字列項目の検索条件です。
    /// </summary>
    [Serializable]
    public class BEConditionString
    {
        /// <summary>
        /// 項目名と文字数を指定して検索条件を作成します。
        /// </summary>
        public BEConditionString(string caption, int length)
        {
            Caption = caption;
            Length = length;
        }

        /// <summary>項目名</summary>
        public string Caption { get; }

        /// <summary>文字数</summary>
        public int Length { get; }
    }
}
