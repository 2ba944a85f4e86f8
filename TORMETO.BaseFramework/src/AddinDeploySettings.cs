/*
 * Keeps one deploy-status record for each installed add-in of an application, and stores each
 * record as its own small XML file whose path comes from the add-in config location. The
 * constructor reads every existing file into Addins. Callers then look records up or change them
 * in that list, and Save writes one add-in's record back. A record must already be in Addins
 * before Save is called for that add-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アドインパッケージの配布状況の一覧です。アドインごとに
    /// <see cref="CustomAddinTool.GetAddinConfigPath"/>（<see cref="CustomConfigType.AddinDeploySettings"/>）へ保存します。
    /// </summary>
    public class AddinDeploySettings
    {
        /// <summary>
        /// Application id that is combined with each add-in id to build the per-add-in file path.
        /// </summary>
        private readonly string m_AppId;

        /// <summary>
        /// インストールされているアドインの配布状況を読み込みます。
        /// </summary>
        public AddinDeploySettings(string appId)
        {
            m_AppId = appId;
            Addins = new List<AddinDeployItem>();
            foreach (var addin in CustomAddinTool.FindAddins(appId))
            {
                var path = GetPath(addin.Id);
                // Add-ins without a saved file get no record, so GetItem returns null for them
                // until a record is added to Addins.
                if (File.Exists(path))
                {
                    var element = XDocument.Load(path).Root;
                    // DeployStatus must hold a valid enum name, or Enum.Parse throws. A missing
                    // PackageSize reads as 0, while missing string attributes stay null.
                    Addins.Add(new AddinDeployItem
                    {
                        AddinId = addin.Id,
                        DataVersion = (string)element.Attribute("DataVersion"),
                        DeployStatus = (AddinDeployStatus)Enum.Parse(typeof(AddinDeployStatus), (string)element.Attribute("DeployStatus")),
                        PackageSize = (long?)element.Attribute("PackageSize") ?? 0,
                        PackageHash = (string)element.Attribute("PackageHash"),
                    });
                }
            }
        }

        /// <summary>
        /// アドインごとの配布状況
        /// </summary>
        public List<AddinDeployItem> Addins { get; }

        /// <summary>
        /// アドインの配布状況を返します。無い場合は null を返します。
        /// </summary>
        public AddinDeployItem GetItem(string addinId)
        {
            // Returns the first record with this id, whatever its status.
            return Addins.Find(x => x.AddinId == addinId);
        }

        /// <summary>
        /// 指定した状況のアドインの配布状況を返します。無い場合は null を返します。
        /// </summary>
        public AddinDeployItem GetItem(string addinId, AddinDeployStatus status)
        {
            return Addins.Find(x => x.AddinId == addinId && x.DeployStatus == status);
        }

        /// <summary>
        /// アドインの配布状況をファイルに保存します。
        /// </summary>
        public void Save(string addinId)
        {
            // Saving needs an existing record, so no file can be written for an add-in that is not
            // in Addins.
            var item = GetItem(addinId) ?? throw new InvalidOperationException($"アドイン [{addinId}] の配布状況がありません。");
            // Null DataVersion and PackageHash are written as empty strings, so after a reload
            // they come back empty rather than null.
            var element = new XElement("AddinDeploySettings",
                new XAttribute("DataVersion", item.DataVersion ?? string.Empty),
                new XAttribute("DeployStatus", item.DeployStatus),
                new XAttribute("PackageSize", item.PackageSize),
                new XAttribute("PackageHash", item.PackageHash ?? string.Empty));
            Tool.ActionWithAggregatedException(() => element.Save(GetPath(addinId)));
        }

        private string GetPath(string addinId)
        {
            return CustomAddinTool.GetAddinConfigPath(m_AppId, addinId, CustomConfigType.AddinDeploySettings);
        }
    }

    /// <summary>
    /// アドインパッケージの配布状況です。
    /// </summary>
    [Serializable]
    public class AddinDeployItem
    {
        /// <summary>アドインの識別ID</summary>
        public string AddinId { get; set; }

        /// <summary>配布したデータのバージョン</summary>
        public string DataVersion { get; set; }

        /// <summary>配布状況</summary>
        public AddinDeployStatus DeployStatus { get; set; }

        /// <summary>配布したパッケージのファイルサイズ</summary>
        public long PackageSize { get; set; }

        /// <summary>配布したパッケージの SHA1 ハッシュ値</summary>
        public string PackageHash { get; set; }
    }
}
