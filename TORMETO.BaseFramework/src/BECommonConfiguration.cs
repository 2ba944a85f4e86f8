/*
 * Holds one environment setting of a module: module name, scope, name and value, with NameLength
 * and ValueLength limits. MakeOptinModeConfigName builds a setting name from an application alias
 * that always fits within NameLength.
 */
using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// モジュールの環境設定情報業務クラスの定義
    /// </summary>
    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "商品から支給されたクラスリストの定義に従います", MessageId = "TORMETO.BaseFramework.BECommonConfiguration")]
    public class BECommonConfiguration : BusinessEntityBase
    {
        public const int NameLength = 20;
        public const int ValueLength = 128;

        /// <summary>
        /// モジュール名
        /// </summary>
        [ToStringParameter]
        public string ModuleName { get; set; }

        /// <summary>
        /// 設定有効範囲
        /// </summary>
        public ConfigurationScope Scope { get; set; }

        /// <summary>
        /// 環境設定名
        /// </summary>
        [ToStringParameter]
        public string Name { get; set; }

        /// <summary>
        /// 環境設定値
        /// </summary>
        [ToStringParameter]
        public string Value { get; set; }

        /// <summary>
        /// Throws ArgumentNullException for an empty alias as well as a null one. The 12-character
        /// prefix leaves 8 characters for the alias: "Accounting" gives 22 characters, cut to
        /// "OptinMode11:Accounti". Aliases that share their first 8 characters therefore get the
        /// same name.
        /// </summary>
        public static string MakeOptinModeConfigName(string appAlias)
        {
            if (string.IsNullOrEmpty(appAlias))
            {
                throw new ArgumentNullException(nameof(appAlias));
            }
            string name = "OptinMode11:" + appAlias;
            if (name.Length > BECommonConfiguration.NameLength)
            {
                return name.Substring(0, BECommonConfiguration.NameLength);
            }
            return name;
        }
    }
}
