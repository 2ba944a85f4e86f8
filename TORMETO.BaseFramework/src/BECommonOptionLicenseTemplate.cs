using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// オプションサービスのライセンスキーの雛形
    /// </summary>
    [Serializable]
    public class BECommonOptionLicenseTemplate
    {
        /// <summary>オプションID（契約は AppId + オプションID で探します）</summary>
        public string OptionId { get; set; }

        /// <summary>ライセンスキーの雛形（<see cref="LicenseKeyEvaluator"/> の書式）</summary>
        public string LicenseTemplate { get; set; }
    }
}
