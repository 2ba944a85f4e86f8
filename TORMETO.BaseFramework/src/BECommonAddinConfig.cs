/*
 * Holds one XML configuration document of an addin, tagged with the addin id and the config type.
 * Validate accepts it only when ConfigValue is non-null and non-empty. GetInvalidMessage always
 * returns an empty string, so a failure carries no text.
 */
using System;

namespace TORMETO.BaseFramework
{
    [Serializable]
    public class BECommonAddinConfig : BusinessEntityBase, IBusinessEntityBase
    {
        /// <summary>
        /// アドインの識別ID
        /// </summary>
        [ToStringParameter]
        public string AddinId { get; set; }

        /// <summary>
        /// 設定の種類
        /// </summary>
        [ToStringParameter]
        public CustomConfigType ConfigType { get; set; }

        /// <summary>
        /// 設定データ
        /// </summary>
        public string ConfigValue { get; set; }

        #region IBusinessEntityBase メンバ

        public bool Validate()
        {
            if (string.IsNullOrEmpty(this.ConfigValue))
            {
                return false;
            }
            return true;
        }

        public string GetInvalidMessage()
        {
            return string.Empty;
        }
        #endregion
    }
}
