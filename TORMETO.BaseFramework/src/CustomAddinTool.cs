/*
 * Builds the add-in folder and settings file paths under an Addins\[appId] folder beside the
 * running program's base directory, and lists installed add-ins by reading each subfolder's
 * definition file. Every public method goes through GetAddinRoot, so a null or empty appId throws
 * before any path is built or any disk access happens. FindAddins returns an empty list when the
 * root folder is missing and skips subfolders that have no definition file. Settings files sit
 * next to the add-in folders in the app root, while script catalogs sit inside the add-in's own
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アドインのフォルダーとファイルの場所を扱います。
    /// </summary>
    /// <remarks>
    /// アドインは [プログラムのフォルダー]\Addins\[appId]\[addinId]\ にインストールされ、定義は Addin.config
    /// （&lt;Addin Name="" Version="" DataVersion="" InstallDate="yyyyMMdd" /&gt;）に書かれます。
    /// アドインの設定は [プログラムのフォルダー]\Addins\[appId]\[addinId].[設定の種類].config に置きます。
    /// </remarks>
    public static class CustomAddinTool
    {
        /// <summary>
        /// アドイン定義ファイル名
        /// </summary>
        public const string AddinDefinitionFile = "Addin.config";

        /// <summary>
        /// インストールされているアドインを識別ID順に返します。
        /// </summary>
        public static List<AddinProgramInfo> FindAddins(string appId)
        {
            var root = GetAddinRoot(appId);
            // A missing root means nothing is installed, so an empty list is returned instead of
            // letting GetDirectories throw.
            if (!Directory.Exists(root))
            {
                return new List<AddinProgramInfo>();
            }
            // Sorting is by full folder path with a case-insensitive ordinal comparer; since all
            // paths share the same root, this orders by folder name, which also becomes the Id.
            return Directory.GetDirectories(root)
                .Where(dir => File.Exists(Path.Combine(dir, AddinDefinitionFile)))
                .OrderBy(dir => dir, StringComparer.OrdinalIgnoreCase)
                .Select(dir =>
                {
                    // A malformed definition file makes XDocument.Load throw out of FindAddins; a
                    // missing Name, Version or DataVersion attribute becomes null through the
                    // explicit string cast.
                    var element = XDocument.Load(Path.Combine(dir, AddinDefinitionFile)).Root;
                    // A missing or non-numeric InstallDate leaves installDate at 0, which IntDate
                    // treats as no date; a number that is not a real yyyyMMdd date throws from the
                    // IntDate constructor.
                    int.TryParse((string)element.Attribute("InstallDate"), out var installDate);
                    return new AddinProgramInfo
                    {
                        Id = Path.GetFileName(dir),
                        Name = (string)element.Attribute("Name"),
                        Version = (string)element.Attribute("Version"),
                        DataVersion = (string)element.Attribute("DataVersion"),
                        InstallDate = new IntDate(installDate),
                    };
                })
                .ToList();
        }

        /// <summary>
        /// アドインのフォルダーを返します。
        /// </summary>
        public static string GetAddinHome(string appId, string addinId)
        {
            return Path.Combine(GetAddinRoot(appId), addinId);
        }

        /// <summary>
        /// アドインの設定ファイルのパスを返します。
        /// </summary>
        public static string GetAddinConfigPath(string appId, string addinId, CustomConfigType configType)
        {
            // The enum member name is used as written, so add-in A1 with MenuSettings gives
            // Addins\[appId]\A1.MenuSettings.config, which sits beside the add-in folder, not
            // inside it.
            return Path.Combine(GetAddinRoot(appId), addinId + "." + configType + ".config");
        }

        /// <summary>
        /// アドインのスクリプト定義カタログのパスを返します。
        /// </summary>
        public static string GetAddinScriptCatalogPath(string appId, string addinId, CustomScriptCatalogType catalogType)
        {
            // Unlike settings files, the catalog lives inside the add-in folder, for example
            // ...\A1\PackageFiles.config.
            return Path.Combine(GetAddinHome(appId, addinId), catalogType + ".config");
        }

        private static string GetAddinRoot(string appId)
        {
            // Null and empty are both rejected with ArgumentNullException, so the callers above
            // never combine a path with an empty app id.
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentNullException(nameof(appId));
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins", appId);
        }
    }
}
