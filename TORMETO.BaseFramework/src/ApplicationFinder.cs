/*
 * Lists installed products by reading the HOME value under each subkey of a fixed local-machine
 * registry key and turning it into an InstalledApplication. FindInstalledApplications rebuilds the
 * list on each call, optionally over both registry views. It filters the results by TargetAppIds
 * and drops duplicates by home path. Set CrossArchitecture and TargetAppIds before calling it,
 * then read InstalledApplications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// レジストリ（HKLM\SOFTWARE\PCAOFC\*\HOME）からインストール済みの TORMETO 製品を検索します。
    /// </summary>
    public class ApplicationFinder
    {
        /// <summary>
        /// 製品のインストール情報を持つレジストリキー
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\PCAOFC";

        /// <summary>
        /// 見つかった製品
        /// </summary>
        private readonly List<InstalledApplication> m_InstalledApplications = new List<InstalledApplication>();

        /// <summary>
        /// 32 ビットと 64 ビットの両方のレジストリを検索するかどうか
        /// </summary>
        public bool CrossArchitecture { get; set; }

        /// <summary>
        /// 検索するアプリケーション識別ID（空の場合はすべて）
        /// </summary>
        public ICollection<string> TargetAppIds { get; } = new List<string>();

        /// <summary>
        /// 見つかった製品の一覧
        /// </summary>
        public IEnumerable<InstalledApplication> InstalledApplications => m_InstalledApplications;

        /// <summary>
        /// インストール済みの製品を検索します。
        /// </summary>
        public void FindInstalledApplications()
        {
            m_InstalledApplications.Clear();

            // With CrossArchitecture the 64-bit view is read first. A product registered in both
            // views is therefore kept from that view, and its 32-bit copy is skipped as a
            // duplicate.
            var views = CrossArchitecture ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default };
            foreach (var view in views)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var rootKey = baseKey.OpenSubKey(RegistryPath))
                {
                    // If the root key is absent in a view, that view adds nothing.
                    foreach (var name in rootKey?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using (var key = rootKey.OpenSubKey(name))
                        {
                            var app = InstalledApplication.FromHomePath(key?.GetValue("HOME") as string);
                            // App ids and home paths are compared ignoring case. An empty
                            // TargetAppIds accepts every app id.
                            if (app == null || (TargetAppIds.Count > 0 && !TargetAppIds.Contains(app.AppId, StringComparer.OrdinalIgnoreCase))
                                || m_InstalledApplications.Any(a => string.Equals(a.HomePath, app.HomePath, StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }

                            m_InstalledApplications.Add(app);
                        }
                    }
                }
            }
        }
    }
}
