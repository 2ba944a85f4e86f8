/*
 * Lists the editions an application may run as in Editions, which starts as an empty list.
 * Validate always returns true, and GetInvalidMessage always returns an empty string.
 */
using System;
using System.Collections.Generic;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーション利用認可情報
    /// </summary>
    [Serializable]
    public class BECommonAppActivation : BusinessEntityBase, IBusinessEntityBase
    {
        public BECommonAppActivation()
        {
            this.Editions = new List<BECommonEditionInfo>();
        }

        /// <summary>
        /// 動作可能なエディション
        /// </summary>
        public List<BECommonEditionInfo> Editions { get; set; }

        #region IBusinessEntityBase メンバ

        public bool Validate()
        {
            return true;
        }

        public string GetInvalidMessage()
        {
            return string.Empty;
        }
        #endregion
    }
}
