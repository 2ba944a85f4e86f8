/*
 * Computes where an installed application's configuration files live: the program profile in its
 * Bin folder, the menu config under its script folder, and the common, per-alias user and Multi
 * license folders under the machine-wide common application data folder. Each public method throws
 * ArgumentException for null or empty arguments. The program-profile and menu lookups also probe
 * the file system and throw when nothing is found, while the other paths are built without
 * checking.
 */
using TORMETO.BaseFramework;
using System;
using System.IO;
using System.Linq;

namespace EDocConvert.ValriVia
{
    /// <summary>
    /// PCAプロダクトが利用するパスをインストールされた環境から計算して決定する
    /// </summary>
    static class TormetoPathFinder
    {
        /// <summary>
        /// アプリケーション下層フォルダから 'TORMETO.Application.config' のパスを決定する
        /// </summary>
        /// <param name="homePath"></param>
        /// <returns>プログラムフォルダ内にある 'TORMETO.Application.config' のフルパス</returns>
        public static string FindProfilePath(string homePath)
        {
            if (string.IsNullOrEmpty(homePath)) throw new ArgumentException("ルートパスを指定してください。");

            var binPath = FindBinaryDirectory(homePath);
            if (string.IsNullOrEmpty(binPath)) throw new FileNotFoundException($"アプリケーションプログラムと同じ場所に環境設定ファイル '{"TORMETO.Application.config"}' が見つかりませんでした。");

            // The returned file is known to exist, since the Bin folder was chosen by the presence
            // of this file.
            return Path.Combine(binPath, "TORMETO.Application.config");

        }

        /// <summary>
        /// 共通アプリケーションデータフォルダから 'CommonProfile.config' のパスを決定する
        /// </summary>
        /// <param name="appId">アプリケーション識別ID</param>
        /// <returns>共通アプリケーションデータフォルダ内にある 'CommonProfile.config' のフルパス</returns>
        public static string FindCommonProfilePath(string appId)
        {
            if (string.IsNullOrEmpty(appId)) throw new ArgumentException("アプリケーション識別IDを指定してください。");

            // Example: appId "X" gives <CommonApplicationData>\TORMETO\X\CommonProfile.config,
            // whether or not that file exists.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMETO", appId, "CommonProfile.config");
        }

        /// <summary>
        /// 共通アプリケーションデータフォルダからエディションごとの 'TORMETO.Application.config' のパスを決定する
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appAlias"></param>
        /// <returns>共通アプリケーションデータフォルダ内にある 'TORMETO.Application.config' のフルパス</returns>
        public static string FindUserProfilePath(string appId, string appAlias)
        {
            if (string.IsNullOrEmpty(appId)) throw new ArgumentException("アプリケーション識別IDを指定してください。");
            if (string.IsNullOrEmpty(appAlias)) throw new ArgumentException("エディションを指定してください。");

            // Alias folders carry an "@" prefix, so alias "SaaS" maps to
            // <CommonApplicationData>\TORMETO\<appId>\@SaaS\TORMETO.Application.config.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMETO", appId, "@" + appAlias, "TORMETO.Application.config");
        }

        /// <summary>
        /// PCAプログラム下層フォルダから 'TORMETO.Menu.config' のパスを決定する
        /// </summary>
        /// <param name="homePath">PCAアプリケーションの既定パス</param>
        /// <param name="appId">アプリケーション識別ID</param>
        /// <returns>プログラムフォルダ内にある 'TORMETO.Menu.config' のフルパス</returns>
        public static string FindMenuConfigPath(string homePath, string appId)
        {
            if (string.IsNullOrEmpty(homePath)) throw new ArgumentException("ルートパスを指定してください。");
            if (string.IsNullOrEmpty(appId)) throw new ArgumentException("アプリケーション識別IDを指定してください。");

            var menuPath = Path.Combine(FindScriptDirectory(homePath), appId, "TORMETO.Menu.config");
            // Unlike the profile paths, a missing menu config is an error, reported as
            // InvalidOperationException.
            if (!File.Exists(menuPath)) throw new InvalidOperationException("メニュー構成ファイル 'TORMETO.Menu.config' が見つかりません。");
            return menuPath;
        }

        /// <summary>
        /// アプリケーションで利用されている名称のうち、Binフォルダを検索する
        /// </summary>
        /// <param name="homePath">PCAアプリケーションの既定パス</param>
        /// <returns>Binフォルダのパス</returns>
        private static string FindBinaryDirectory(string homePath)
        {
            // Candidates are tried in order, so homePath\Bin wins over homePath\Bin\Product when
            // both hold the config file.
            var binDir = new[]
            {
                Path.Combine(homePath, "Bin"),
                Path.Combine(homePath, "Bin", "Product")
            }.FirstOrDefault(x => File.Exists(Path.Combine(x, "TORMETO.Application.config")));
            if (string.IsNullOrEmpty(binDir)) throw new InvalidOperationException("Binフォルダが特定できませんでした。");
            return binDir;

        }

        /// <summary>
        /// アプリケーションで利用されている名称のうち、Scriptフォルダを検索する
        /// </summary>
        /// <param name="homePath">PCAアプリケーションの既定パス</param>
        /// <returns>Scriptフォルダのパス</returns>
        private static string FindScriptDirectory(string homePath)
        {
            // A null or empty result from Tool.FindScriptDirectory becomes
            // InvalidOperationException.
            var scriptDir = Tool.FindScriptDirectory(homePath);
            if (string.IsNullOrEmpty(scriptDir)) throw new InvalidOperationException("Scriptフォルダが特定できませんでした。");
            return scriptDir;
        }

        /// <summary>
        /// Returns the extension-less names of *.config files in the Multi license folder, keeping
        /// only names found in AppAliases.Priority, in GetFiles order rather than Priority order.
        /// Example: SaaS.config and notes.config yield only "SaaS" if SaaS is listed and notes is
        /// not. A missing folder makes GetFiles throw DirectoryNotFoundException.
        /// </summary>
        public static string[] FindActivatedAppAliases(string appId)
        {
            if (string.IsNullOrEmpty(appId)) throw new ArgumentException("アプリケーション識別IDを指定してください。");

            // @Multi\License の下層の *.config の数だけ生成する
            var multiLicenseDir = new DirectoryInfo(FindMultiLicenseDirectory(appId));
            return multiLicenseDir.GetFiles("*.config")
                .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                .Where(appAlias => AppAliases.Priority.Contains(appAlias))
                .ToArray();
        }

        private static string FindMultiLicenseDirectory(string appId)
        {
            if (string.IsNullOrEmpty(appId)) throw new ArgumentException("アプリケーション識別IDを指定してください。");

            var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMETO", appId);
            // This is the per-alias folder layout for the alias Multi, plus a License subfolder.
            return Path.Combine(appDir, "@Multi", "License");
        }
    }
}
