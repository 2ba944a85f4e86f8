/*
 * Describes an installed addin, its XML configs and its optional script package, and decides when
 * that package must be deployed. FromInstalledAddins builds one entity per addin found by
 * CustomAddinTool. It loads up to four config files, attaches a BECommonAddinScript when a package
 * file catalog exists, and keeps only entities that pass Validate. ShouldDeploy compares the addin
 * with its last successful record in AddinDeploySettings. PrepareDeploy marks the record Prepared,
 * and ApplyDeployItem stores the result, package size and hash, each saving the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace TORMETO.BaseFramework
{
    [Serializable]
    public class BECommonAddinInfo : BusinessEntityBase, IBusinessEntityBase
    {
        public const int IdLength = 32;
        public const int NameLength = 256;
        public const int VersionLength = 20;
        public const int ReserveLength = 128;

        /// <summary>
        /// アドインの識別ID
        /// </summary>
        [ToStringParameter]
        public string Id { get; set; }

        /// <summary>
        /// アドイン名称
        /// </summary>
        [ToStringParameter]
        public string Name { get; set; }

        /// <summary>
        /// アドインのバージョン
        /// </summary>
        [ToStringParameter]
        public string Version { get; set; }

        /// <summary>
        /// アドインのデータのバージョン
        /// </summary>
        [ToStringParameter]
        public string DataVersion { get; set; }

        /// <summary>
        /// インストールされた日
        /// </summary>
        public IntDate InstallDate { get; set; }

        /// <summary>
        /// アドインのステータス
        /// </summary>
        public AddinStatus Status { get; set; }

        /// <summary>
        /// 最終更新日時
        /// </summary>
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// アドインの設定一覧
        /// </summary>
        public List<BECommonAddinConfig> Configs { get; set; }

        /// <summary>
        /// 操作スクリプト定義
        /// </summary>
        public BECommonAddinScript Script { get; set; }

        /// <summary>
        /// データのバージョンが登録されているかどうか
        /// </summary>
        public bool HasData
        {
            get
            {
                // True for any non-empty DataVersion. ShouldDeploy applies the same test before it
                // compares versions.
                return (!string.IsNullOrEmpty(DataVersion));
            }
        }

        /// <summary>
        /// テーブル定義が登録されているかどうか
        /// </summary>
        public bool HasTableDefs
        {
            get
            {
                // Without a script there is no package, so there are no table definitions.
                if (this.Script == null)
                {
                    return false;
                }
                return this.Script.HasTableDefs;
            }
        }

        /// <summary>
        /// Configs starts empty so that FromInstalledAddins can add to it without a null check.
        /// </summary>
        public BECommonAddinInfo()
        {
            Configs = new List<BECommonAddinConfig>();
        }

        #region IBusinessEntityBase メンバ

        public bool Validate()
        {
            // ID
            if (string.IsNullOrEmpty(this.Id))
            {
                return false;
            }

            // Name
            if (string.IsNullOrEmpty(this.Name))
            {
                return false;
            }

            // Version
            if (string.IsNullOrEmpty(this.Version))
            {
                return false;
            }
            // Requires exactly two dot-separated digit groups: "1.2" and "10.03" pass, while "1",
            // "1.2.3" and "v1.2" fail. DataVersion below is optional but must match the same
            // pattern when present.
            string versionPattern = @"^[0-9]+\.[0-9]+$";
            if (!Regex.IsMatch(this.Version, versionPattern))
            {
                return false;
            }

            // DataVersion
            if (!string.IsNullOrEmpty(DataVersion) && !Regex.IsMatch(DataVersion, versionPattern))
            {
                return false;
            }

            // Configs
            if (this.Configs == null || 0 == this.Configs.Count)
            {
                return false;
            }
            // Each config must hold a non-empty value, and at least one must be DashboardSettings.
            // An addin whose dashboard XML was missing or malformed is therefore invalid.
            if (!this.Configs.TrueForAll(x => x.Validate()))
            {
                return false;
            }
            if (!this.Configs.Any(x => (x.ConfigType == CustomConfigType.DashboardSettings)))
            {
                return false;
            }

            // Script
            if (this.Script != null)
            {
                // Script is optional, but when present it must also validate.
                if (!this.Script.Validate())
                {
                    return false;
                }
            }

            return true;
        }

        public string GetInvalidMessage()
        {
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// アドイン定義ファイルからインスタンスを生成する
        /// </summary>
        /// <param name="addin"></param>
        /// <returns></returns>
        public static BECommonAddinInfo FromAddinProgramInfo(AddinProgramInfo addin)
        {
            // Copies the identity and version fields and marks the addin Available. Configs stays
            // empty and Script stays null until FromInstalledAddins fills them.
            return new BECommonAddinInfo()
            {
                Id = addin.Id,
                Name = addin.Name,
                Version = addin.Version,
                DataVersion = addin.DataVersion,
                InstallDate = addin.InstallDate,
                Status = AddinStatus.Available
            };
        }

        /// <summary>
        /// インストールされているアドインをインスタンスにして返す
        /// </summary>
        /// <returns></returns>
        public static List<BECommonAddinInfo> FromInstalledAddins(string appId)
        {
            List<BECommonAddinInfo> ret = new List<BECommonAddinInfo>();
            foreach (AddinProgramInfo addin in CustomAddinTool.FindAddins(appId))
            {
                BECommonAddinInfo addinInfo = BECommonAddinInfo.FromAddinProgramInfo(addin);

                // Tries each of the four config types in turn. A missing or non-well-formed file
                // makes LoadXml return null and is skipped, so an addin may carry fewer than four
                // configs.
                Array.ForEach(new CustomConfigType[]{
                    CustomConfigType.DashboardSettings,
                    CustomConfigType.LoginSettings,
                    CustomConfigType.MenuSettings,
                    CustomConfigType.AddinDeploySettings
                }, x =>
                {
                    string config = BECommonAddinInfo.LoadXml(CustomAddinTool.GetAddinConfigPath(appId, addin.Id, x));
                    if (config != null)
                    {
                        BECommonAddinConfig addinConfig = new BECommonAddinConfig()
                        {
                            AddinId = addinInfo.Id,
                            ConfigType = x,
                            ConfigValue = config,
                        };
                        addinInfo.Configs.Add(addinConfig);
                    }
                });

                // A script is attached only when the package file catalog exists. It records just
                // the addin home as ScriptPackagePath; the package bytes, size and hash stay unset
                // until MakePackage runs.
                if (File.Exists(CustomAddinTool.GetAddinScriptCatalogPath(appId, addin.Id, CustomScriptCatalogType.PackageFiles)))
                {
                    BECommonAddinScript addinScript = new BECommonAddinScript()
                    {
                        AddinId = addinInfo.Id,
                        ScriptPackagePath = CustomAddinTool.GetAddinHome(appId, addin.Id),
                    };
                    addinInfo.Script = addinScript;
                }

                // Invalid addins are dropped without an error, for example one that lacks a
                // dashboard config or has Version "1.0.0".
                if (addinInfo.Validate())
                {
                    ret.Add(addinInfo);
                }
            }
            return ret;
        }

        /// <summary>
        /// XMLファイルを読み込んで OuterXmlで内容を返す
        /// 正しくXML整形式でない場合は Nullを返す
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static string LoadXml(string filePath)
        {
            // A missing file is treated like malformed XML: both return null.
            if (!File.Exists(filePath))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                // Only XmlException is caught, so I/O errors from Load reach the caller.
                doc.Load(filePath);
            }
            catch (XmlException)
            {
                return null;
            }
            // OuterXml gives the whole document as one string, which becomes ConfigValue.
            return doc.OuterXml;
        }

        /// <summary>
        /// 自己の定義が配布済みアドインパッケージリストの条件に反しているか
        /// </summary>
        /// <param name="deploySettings"></param>
        /// <returns></returns>
        public bool ShouldDeploy(AddinDeploySettings deploySettings)
        {
            // There is nothing to deploy without a script or a data version, or when the addin is
            // not Available.
            if (this.Script == null || string.IsNullOrEmpty(DataVersion) || this.Status != AddinStatus.Available)
            {
                return false;
            }
            // Only a record with a Successful deploy status counts. With no such record, or one
            // that lacks a data version, the package is deployed.
            AddinDeployItem deployItem = deploySettings.GetItem(Id, AddinDeployStatus.Successful);
            if (deployItem == null || string.IsNullOrEmpty(deployItem.DataVersion))
            {
                return true;
            }
            // MatchPackage compares this script's PackageSize and PackageHash, which MakePackage
            // fills, with the recorded ones. Any difference forces a deploy even at the same data
            // version.
            if (!Script.MatchPackage(deployItem))
            {
                return true;
            }
            // Deploys when VersionSettings.Compare ranks the local DataVersion above the recorded
            // one. An equal or lower version with a matching package returns false.
            if (0 < VersionSettings.Compare(DataVersion, deployItem.DataVersion))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// アドインパッケージデプロイ結果確認用データを用意する
        /// </summary>
        /// <param name="deploySettings"></param>
        public void PrepareDeploy(AddinDeploySettings deploySettings)
        {
            // Looked up by id alone, unlike in ShouldDeploy. An existing record keeps its old
            // DataVersion here; ApplyDeployItem updates it later.
            AddinDeployItem deployItem = deploySettings.GetItem(Id);
            if (deployItem == null)
            {
                deployItem = new AddinDeployItem()
                {
                    AddinId = Id,
                    DataVersion = DataVersion
                };
                // A new record starts with the current data version and is added to the settings
                // list before it is marked.
                deploySettings.Addins.Add(deployItem);
            }
            deployItem.DeployStatus = AddinDeployStatus.Prepared;
            // Saves under this addin's id so that the Prepared mark is stored.
            deploySettings.Save(Id);
        }

        /// <summary>
        /// アドインパッケージデプロイ結果を反映する
        /// </summary>
        /// <param name="status"></param>
        public void ApplyDeployItem(AddinDeploySettings deploySettings, AddinDeployStatus status)
        {
            // Does nothing when no record exists, so PrepareDeploy must run first for the result
            // to be saved.
            AddinDeployItem deployItem = deploySettings.GetItem(Id);
            if (deployItem != null)
            {
                deployItem.DataVersion = DataVersion;
                // Stores the script's package size and hash, which a later ShouldDeploy compares
                // through MatchPackage.
                deployItem.PackageSize = Script.PackageSize;
                deployItem.PackageHash = Script.PackageHash;
                deployItem.DeployStatus = status;
                deploySettings.Save(Id);
            }
        }
    }
}
