/*
 * Describes an installed application, built from its home folder by reading a profile file through
 * ProfileSettings and copying AppId, AppAlias and SetupMode from its ProgramEnvironment section.
 * FromHomePath is the only way to create one, since every setter is private. It returns null
 * instead of throwing when the folder argument is empty, when no profile file exists, or when the
 * id or alias is empty.
 */
using System;
using System.IO;
using System.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// インストール済みの TORMETO 製品を表します。
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("AppId = {AppId}, AppAlias = {AppAlias}, HomePath = {HomePath}")]
    public class InstalledApplication
    {
        /// <summary>
        /// 環境設定ファイル名
        /// </summary>
        private const string ProfileFileName = "TORMETO.Application.config";

        /// <summary>
        /// アプリケーション識別ID
        /// </summary>
        public string AppId { get; private set; }

        /// <summary>
        /// アプリケーションエイリアス
        /// </summary>
        public string AppAlias { get; private set; }

        /// <summary>
        /// インストール時に指定されたアプリケーションエイリアス（マルチエディションは Multi）
        /// </summary>
        public string OriginalAppAlias { get; private set; }

        /// <summary>
        /// インストール先フォルダ
        /// </summary>
        public string HomePath { get; private set; }

        /// <summary>
        /// セットアップモード
        /// </summary>
        public string Mode { get; private set; }

        /// <summary>
        /// インストール先フォルダの環境設定ファイル（Bin または Bin\Product）を読んで作成します。読めない場合は null を返します。
        /// </summary>
        /// <param name="homePath">インストール先フォルダ</param>
        internal static InstalledApplication FromHomePath(string homePath)
        {
            // An empty path returns null at once, so Path.Combine is never reached with nothing to
            // combine.
            if (string.IsNullOrEmpty(homePath))
            {
                return null;
            }

            // Bin is tried before Bin\Product, so when both folders hold the profile, the one
            // directly under Bin is used.
            var profilePath = new[] { Path.Combine(homePath, "Bin", ProfileFileName), Path.Combine(homePath, "Bin", "Product", ProfileFileName) }
                .FirstOrDefault(File.Exists);
            if (profilePath == null)
            {
                return null;
            }

            // ProfileSettings is disposed when the block exits, after every value has been copied
            // out as a string.
            using (var profile = new ProfileSettings(profilePath))
            {
                var env = profile.Sections["ProgramEnvironment"];
                var app = new InstalledApplication
                {
                    AppId = env.Entries["AppId"].GetString(),
                    OriginalAppAlias = env.Entries["AppAlias"].GetString(),
                    Mode = env.Entries["SetupMode"].GetString(),
                    HomePath = homePath,
                };
                // AppAlias starts as a copy of the alias read from the file, while
                // OriginalAppAlias keeps the file's value.
                app.AppAlias = app.OriginalAppAlias;
                // An empty id or alias makes the whole result null, so callers need only a null
                // check; Mode may still be empty.
                return string.IsNullOrEmpty(app.AppId) || string.IsNullOrEmpty(app.AppAlias) ? null : app;
            }
        }
    }
}
