namespace TORMETO.BaseFramework
{
    /// <summary>
    /// プラグイン定義
    /// </summary>
    public class BEBCPlugin : BusinessEntityBase
    {
        /// <summary>
        /// Maximum lengths for PluginType, AssemblyName and TypeName. This class holds no checks
        /// that enforce them.
        /// </summary>
        public const int PluginTypeLength = 20;
        public const int AssemblyNameLength = 128;
        public const int TypeNameLength = 128;

        /// <summary>
        /// プラグインの種類
        /// </summary>
        public string PluginType { get; set; }

        /// <summary>
        /// アセンブリ名
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// 型名
        /// </summary>
        public string TypeName { get; set; }
    }
}
