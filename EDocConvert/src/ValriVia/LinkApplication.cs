/*
 * Builds connection and display descriptions for installed applications that the link feature
 * supports. FindAsync lists installed applications, keeps those whose AppId appears in
 * EDocLinkInfo.Supported, and hands each one to FromInstalledApplication. That yields one
 * LinkApplication for an ordinary install, or one per activated alias for an install whose
 * original alias is "Multi". Create and CreateMulti each take the caption from the menu config,
 * then layer the program, common and per-alias user profiles through MergedProfileSettings to read
 * the server type, instance, authentication, login and decrypted password.
 */
using TORMETO.BaseFramework;
using TORMETO.BaseFramework.Menu;
using TORMETO.Subscription;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EDocConvert.ValriVia
{
    /// <summary>
    /// Apart from EDocLinkInfo, stored values have private setters that only the object
    /// initializers in Create and CreateMulti fill, so instances come from
    /// FromInstalledApplication.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("AppId = {AppId}, AppAlias = {AppAlias}, AppNameWithEdition = {AppNameWithEdition}")]
    public class LinkApplication
    {
        // システム管理アプリケーションのアプリケーション識別ID
        public string AppId { get; private set; }

        // PCAアプリケーションのシステム管理で指定されたアプリケーションエイリアス
        public string OriginalAppAlias { get; private set; }

        // システム管理アプリケーションの連携先PCAアプリケーションのアプリケーションエイリアス
        public string AppAlias { get; private set; }

        // システム管理アプリケーションの連携先PCAアプリケーションのアプリケーション識別ID-アプリケーションエイリアス
        public string AppIdWithAlias => AppId + "_" + AppAlias;

        // システム管理アプリケーションの連携先PCAアプリケーションのアプリケーション名
        public string AppName { get; private set; }

        // システム管理アプリケーションの連携先PCAアプリケーションの <アプリケーション名> + <エディション名>
        public string AppNameWithEdition { get; private set; }

        // サーバーの種類
        public DatabaseServerType DatabaseServerType { get; private set; }

        // インスタンス
        public string DatabaseInstance { get; private set; }

        // 認証方法
        public DatabaseCertifyType DatabaseCertification { get; private set; }

        // ユーザー名
        public string DatabaseLogin { get; private set; }

        // パスワード（暗号化されていない値）
        public string DatabasePassword { get; private set; }

        // IsMulti
        public bool IsMulti => OriginalAppAlias == "Multi";

        // IsSaaS
        public bool IsSaaS => DatabaseServerType == DatabaseServerType.SaaS;

        // IsSQLServer
        public bool IsSQLServer => DatabaseServerType == DatabaseServerType.SQLServer;

        // 連携情報
        public EDocLinkInfo EDocLinkInfo { get; set; }

        // サーバーの種類を表す文字列
        public string DisplayDatabaseServerType
        {
            get
            {
                // Server types other than SQLServer and SaaS show as an empty string.
                return DatabaseServerType switch
                {
                    DatabaseServerType.SQLServer => "SQL Server",
                    DatabaseServerType.SaaS => "クラウド",
                    _ => string.Empty
                };
            }
        }

        // サーバー名を表す文字列
        public string DisplayServerName
        {
            get
            {
                var linkApp = this;
                if (linkApp == null) return string.Empty;

                // Only SQL Server connections have a server name to show; SaaS and any other type
                // give an empty string.
                if (linkApp.DatabaseServerType != DatabaseServerType.SQLServer) return string.Empty;

                // Everything before the first backslash or slash is the server, and the rest is
                // the instance. Example: "DBHOST\SQLEXPRESS" gives server "DBHOST" and instance
                // "SQLEXPRESS"; "DBHOST" alone gives an empty instance.
                const string regexPattern_Server_Instance = @"^(?<server>[^\\/]+)([\\/](?<instance>.*))?";
                var match = Regex.Match(linkApp.DatabaseInstance ?? string.Empty, regexPattern_Server_Instance);
                // An empty value cannot match, since the pattern needs at least one server
                // character, and neither can a value that starts with a slash or backslash; in
                // those cases the raw DatabaseInstance becomes the server and the instance stays
                // empty.
                var server = match.Success ? match.Groups["server"].Value : linkApp.DatabaseInstance;
                var instance = match.Success ? match.Groups["instance"].Value : string.Empty;
                // 表示内容を整える
                var serverName = (server == "." || server.EqualsOrdinalIgnoreCase("(local)") || server.EqualsOrdinalIgnoreCase("localhost")) ? "ローカル" : server;
                // ".", "(local)" and "localhost" (the last two case-insensitively) have already
                // become the local label; a named instance is appended in parentheses, so
                // ".\SQLEXPRESS" shows as "ローカル (SQLEXPRESS)".
                if (!string.IsNullOrEmpty(instance)) serverName += " (" + instance + ")";
                return serverName;
            }
        }

        // インストール情報から数だけ生成する
        public static IEnumerable<LinkApplication> FromInstalledApplication(InstalledApplication installedApp, EDocLinkInfo edocLinkInfo)
        {
            // In the Multi case the alias list is read eagerly, but CreateMulti runs lazily,
            // reading its files each time the returned sequence is enumerated.
            if (installedApp == null) throw new ArgumentNullException(nameof(installedApp));

            if (installedApp.OriginalAppAlias == "Multi")
            {
                // One alias per *.config file in the Multi license folder that AppAliases.Priority
                // lists; an empty folder yields no applications.
                var appAliases = TormetoPathFinder.FindActivatedAppAliases(installedApp.AppId);
                return appAliases.Select(appAlias => CreateMulti(installedApp, appAlias, edocLinkInfo));
            }
            else
            {
                return new[] { Create(installedApp, edocLinkInfo) };
            }
        }

        // インストール情報から（現場指定で単一で動かす場合を想定して）生成する
        static LinkApplication Create(InstalledApplication installedApplication, EDocLinkInfo edocLinkInfo)
        {
            if (installedApplication == null) throw new ArgumentNullException(nameof(installedApplication));

            var homePath = installedApplication.HomePath;
            var appId = installedApplication.AppId;
            var appAlias = installedApplication.AppAlias;
            var originalAppAlias = installedApplication.OriginalAppAlias;

            // アプリケーション情報
            var menuConfigPath = TormetoPathFinder.FindMenuConfigPath(homePath, appId);
            var menuConfigReader = new MenuConfigReader(menuConfigPath);
            // FindMenuConfigPath throws when the file is absent, and the exception reaches whoever
            // enumerates FindAsync's result.
            var menuConfig = menuConfigReader.LoadApplicationInfo();

            // 設定情報
            var profilePath = TormetoPathFinder.FindProfilePath(homePath);
            var profile = new ProfileSettings(profilePath);

            // 共通設定情報
            var commonProfilePath = TormetoPathFinder.FindCommonProfilePath(appId);
            var commonProfile = new ProfileSettings(commonProfilePath);

            // サーバーの種類
            var tempProfile = new MergedProfileSettings(profile);
            // The server type is read from the program profile alone, before the user profile is
            // chosen, because it decides whether a shared alias is looked up; SQLServer is the
            // default.
            var databaseServerType = tempProfile.GetEnum("ServerAccess", "DatabaseServerType", DatabaseServerType.SQLServer);

            // 共有アプリケーションの検索（LinkToAppAlias が有効かつクラウドなら無視する）
            var linkToAppAlias = tempProfile.GetBool("ServerAccess", "LinkToAppAlias");
            string sharedAppAlias = null;
            // The shared alias is skipped only when LinkToAppAlias is true and the server is SaaS;
            // in every other combination SharedAppAlias is read.
            if (!linkToAppAlias || databaseServerType != DatabaseServerType.SaaS)
            {
                sharedAppAlias = tempProfile.GetString("ProgramEnvironment", "SharedAppAlias", "");
            }

            // ユーザー設定情報
            var userProfilePath = TormetoPathFinder.FindUserProfilePath(appId, !string.IsNullOrEmpty(sharedAppAlias) ? sharedAppAlias : appAlias);
            // The user profile comes from the shared alias folder when one was found, and
            // otherwise from the install's own alias folder. In the merged profile, the last
            // non-empty value wins, so user settings override common ones, which override program
            // ones.
            var userProfile = new ProfileSettings(userProfilePath);

            // 再度ロードする
            var mergedProfile = new MergedProfileSettings(profile, commonProfile, userProfile);

            // インスタンス
            var databaseInstance = mergedProfile.GetString("ServerAccess", "DatabaseInstance", "");

            // 認証方法
            var databaseCertification = mergedProfile.GetEnum("ServerAccess", "DatabaseCertification", DatabaseCertifyType.Windows);

            // ユーザー名
            var databaseLogin = mergedProfile.GetString("ServerAccess", "DatabaseLogin", "");

            // パスワード
            var databasePassword = mergedProfile.GetStringDecodeByTripleDES("ServerAccess", "DatabasePassword", "");

            // アプリケーション名は MenuConfig から持ってくる
            var appName = menuConfig.ApplicationCaption;

            // アプリケーションエイリアスを現場で指定された値に上書きする
            menuConfig.IsMulti = false;
            // appName is captured before these assignments and appNameWithEdition after them, so
            // any effect they have on ApplicationCaption shows only in the latter.
            menuConfig.SetupMode = installedApplication.Mode;
            menuConfig.ApplicationAliasName = appAlias;

            // アプリケーション名-エディション名
            var appNameWithEdition = menuConfig.ApplicationCaption;

            return new LinkApplication
            {
                AppName = appName,
                AppNameWithEdition = appNameWithEdition,
                AppId = appId,
                AppAlias = appAlias,
                OriginalAppAlias = originalAppAlias,
                DatabaseServerType = databaseServerType,
                DatabaseInstance = databaseInstance,
                DatabaseCertification = databaseCertification,
                DatabaseLogin = databaseLogin,
                DatabasePassword = databasePassword,
                EDocLinkInfo = edocLinkInfo
            };
        }

        // インストール情報からマルチアプリ側を調べて生成する
        static LinkApplication CreateMulti(InstalledApplication installedApplication, string appAlias, EDocLinkInfo edocLinkInfo)
        {
            if (installedApplication == null) throw new ArgumentNullException(nameof(installedApplication));
            // Only a Multi install is accepted; any other original alias raises
            // InvalidOperationException.
            if (installedApplication.OriginalAppAlias != "Multi") throw new InvalidOperationException();

            var homePath = installedApplication.HomePath;
            var appId = installedApplication.AppId;
            var originalAppAlias = installedApplication.OriginalAppAlias; // これは実質Multi固定

            // アプリケーション情報
            var menuConfigPath = TormetoPathFinder.FindMenuConfigPath(homePath, appId);
            var menuConfigReader = new MenuConfigReader(menuConfigPath);
            var menuConfig = menuConfigReader.LoadApplicationInfo();

            // 設定情報
            var profilePath = TormetoPathFinder.FindProfilePath(homePath);
            var profile = new ProfileSettings(profilePath);

            // 共通設定情報
            var commonProfilePath = TormetoPathFinder.FindCommonProfilePath(appId);
            var commonProfile = new ProfileSettings(commonProfilePath);

            // ライセンス情報
            var tormetoLicenseConfig = new TormetoLicenseConfig(appId, "Multi");
            // The activation record for this alias supplies the setup mode applied to the menu
            // config further down.
            var activationProduct = tormetoLicenseConfig.Load(appAlias);

            // サーバーの種類
            var tempProfile = new MergedProfileSettings(profile);
            // Unlike Create, this does not read the server type from the profile: the alias "SaaS"
            // means SaaS, and every other alias means SQLServer.
            var databaseServerType = appAlias == "SaaS" ? DatabaseServerType.SaaS : DatabaseServerType.SQLServer;

            // 共有アプリケーションの検索（LinkToAppAlias が有効かつクラウドなら無視する）
            var linkToAppAlias = tempProfile.GetBool("ServerAccess", "LinkToAppAlias");
            string sharedAppAlias = null;
            if (!linkToAppAlias || databaseServerType != DatabaseServerType.SaaS)
            {
                // SharedAppAliases is a comma-separated list of pairs split on '?', and pairs
                // without exactly two parts are dropped; "A?X,B?Y,C" maps A to X and B to Y and
                // ignores C. A key that repeats makes ToDictionary throw ArgumentException.
                var aliases = tempProfile.GetString("ProgramEnvironment", "SharedAppAliases", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries)).Where(x => x.Length == 2).ToDictionary(array => array[0], array => array[1]);
                if (aliases.ContainsKey(appAlias)) sharedAppAlias = aliases[appAlias];
            }

            // ユーザー設定情報
            var userProfilePath = TormetoPathFinder.FindUserProfilePath(appId, !string.IsNullOrEmpty(sharedAppAlias) ? sharedAppAlias : appAlias);
            var userProfile = new ProfileSettings(userProfilePath);

            // 再度ロードする
            var mergedProfile = new MergedProfileSettings(profile, commonProfile, userProfile);

            // インスタンス
            var databaseInstance = mergedProfile.GetString("ServerAccess", "DatabaseInstance", "");

            // 認証方法
            var databaseCertification = mergedProfile.GetEnum("ServerAccess", "DatabaseCertification", DatabaseCertifyType.Windows);

            // ユーザー名
            var databaseLogin = mergedProfile.GetString("ServerAccess", "DatabaseLogin", "");

            // パスワード
            var databasePassword = mergedProfile.GetStringDecodeByTripleDES("ServerAccess", "DatabasePassword", "");

            // マルチのアプリケーション名は MenuConfig から持ってくる
            var appName = menuConfig.ApplicationCaption;

            // アプリケーションエイリアスを現場で指定された値に上書きする
            menuConfig.IsMulti = true;
            // Here SetupMode comes from the activation record for this alias, whereas Create takes
            // it from the install's Mode.
            menuConfig.SetupMode = activationProduct.SetupMode;
            menuConfig.ApplicationAliasName = appAlias;

            // アプリケーション名-エディション名
            var appNameWithEdition = menuConfig.ApplicationCaption;

            // OriginalAppAlias is always "Multi" here, so IsMulti is true for each entry built by
            // this method.
            return new LinkApplication
            {
                AppName = appName,
                AppNameWithEdition = appNameWithEdition,
                AppId = appId,
                AppAlias = appAlias,
                OriginalAppAlias = originalAppAlias, // 実質Multi固定
                DatabaseServerType = databaseServerType,
                DatabaseInstance = databaseInstance,
                DatabaseCertification = databaseCertification,
                DatabaseLogin = databaseLogin,
                DatabasePassword = databasePassword,
                EDocLinkInfo = edocLinkInfo
            };
        }
    }

    /// <summary>
    /// 連携先として選択できるアプリケーションを検索する
    /// </summary>
    public class EDocLinkApplicationFinder
    {
        /// <summary>
        /// CクラスやJクラスなど、電帳マジックポケットが非対応のアプリケーションを除外したものを返す
        /// </summary>
        /// <returns>電帳マジックポケットがサポートしているアプリケーションのみ返す</returns>
        public async Task<IEnumerable<LinkApplication>> FindAsync()
        {
            // CS1998 回避用（つまりは警告抑止）
            await Task.Delay(1).ConfigureAwait(false);

            // インストール済み一覧
            var finder = new ApplicationFinder();
            // Each installed application is matched to the first Supported entry with the same
            // AppId, and unmatched ones are dropped. Matches expand through
            // FromInstalledApplication, the PublicAPI alias is removed case-insensitively, and the
            // rest are ordered by AppNameWithEdition. The result is lazy, so profile files are
            // read, and their exceptions raised, only when the caller enumerates it.
            finder.FindInstalledApplications();

            // 電帳マジックポケットのサポート対象で絞る
            var appLinks = finder.InstalledApplications
                .Select(installedApp => new
                {
                    installedApp,
                    edocLinkInfo = EDocLinkInfo.Supported.FirstOrDefault(info => info.AppId == installedApp.AppId),
                })
                .Where(a => a.edocLinkInfo != null)
                .SelectMany(a => LinkApplication.FromInstalledApplication(a.installedApp, a.edocLinkInfo).Select(linkApp => new { a.installedApp, linkApp }));

            // 公開APIは見せない
            return appLinks
                .Where(a => !a.linkApp.AppAlias.EqualsOrdinalIgnoreCase("PublicAPI"))
                .OrderBy(a => a.linkApp.AppNameWithEdition)
                .Select(a => a.linkApp);
        }
    }
}
