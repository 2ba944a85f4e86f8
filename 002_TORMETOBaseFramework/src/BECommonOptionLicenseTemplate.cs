using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// オプションのライセンス テンプレートです。
    /// </summary>
    [Serializable]
    public class BECommonOptionLicenseTemplate
    {
        /// <summary>
        /// オプション ID（アプリケーション ID に続けて契約アプリケーション ID になる）。
        /// </summary>
        public string OptionId { get; set; }
    }
}
