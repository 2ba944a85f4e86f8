using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// インストールされているアドインの定義（アドインのフォルダーの Addin.config）です。
    /// </summary>
    [Serializable]
    public class AddinProgramInfo
    {
        /// <summary>アドインの識別ID（アドインのフォルダー名）</summary>
        public string Id { get; set; }

        /// <summary>アドイン名称</summary>
        public string Name { get; set; }

        /// <summary>アドインのバージョン</summary>
        public string Version { get; set; }

        /// <summary>アドインのデータのバージョン</summary>
        public string DataVersion { get; set; }

        /// <summary>インストールされた日</summary>
        public IntDate InstallDate { get; set; }
    }
}
