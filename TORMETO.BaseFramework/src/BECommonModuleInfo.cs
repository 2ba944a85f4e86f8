using System;
using System.Xml.Serialization;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// エディションに含まれるモジュールのライセンス情報
    /// </summary>
    [Serializable]
    public class BECommonModuleInfo
    {
        /// <summary>アプリケーション識別ID</summary>
        public string AppId { get; set; }

        /// <summary>AppAlias</summary>
        public string AppAlias { get; set; }

        /// <summary>モジュール名</summary>
        public string ModuleName { get; set; }

        /// <summary>ライセンスキー</summary>
        public string License { get; set; }

        /// <summary>ライセンスの状態（<see cref="BECommonEditionInfo.ValidateLicense"/> が決めます）</summary>
        [XmlIgnore]
        public EditionStatus Status { get; set; }
    }
}
