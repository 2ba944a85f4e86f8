using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// エディションのモジュール情報です。
    /// </summary>
    [Serializable]
    public class BECommonModuleInfo
    {
        /// <summary>
        /// モジュール名。
        /// </summary>
        public string ModuleName { get; set; }
    }
}
