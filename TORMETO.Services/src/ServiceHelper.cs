/*
 * Certifies the application with a remote service, checks server TLS certificates against
 * certificates embedded as resources, and enforces a closing deadline derived from scheduled
 * maintenance. Certify selects a session, reads optional timing settings, runs the CertClient
 * steps in order, caches the token, then calls InitializeTime and StartMonitoring so that a
 * one-second timer compares the deadlines and raises ServiceClosing and ServiceTerminating. A
 * hidden form on its own STA thread owns message boxes and receives power-mode changes, which
 * pause and re-arm that timer. All state lives in static fields shared by every caller.
 * Uninitialize closes the service, removes the token cache and stops the timer and the message
 * pump; helpers also persist a termination log and per-process encrypted token files.
 */
namespace TORMETO.Services {
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using TORMETO.BaseFramework;
    using TORMETO.BaseFramework.PInvoke;
    using TORMETO.BaseFramework.SaasClient;
    using TORMETO.SaasClient;
    using TORMETO.UITools;
    using TORMETO.Web.Contract;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using App=TORMETO.Services.Properties.Resources;
    using Saas2=TORMETO.SaasClient2.Saas2Connection;
    using Timer=System.Threading.Timer;

    public static class ServiceHelper {
#pragma warning disable 1591

        /// <summary>
        /// WM_APP is 0x8000, so the two derived message IDs are 0xB001 and 0xB002.
        /// KillAppTerminator posts WM_PCAAPPEXIT to the countdown process window.
        /// </summary>
        public const int WM_APP = 0x8000;
        public const int WM_PCAAPPTERMINATE = WM_APP + 0x3001;
        public const int WM_PCAAPPEXIT = WM_APP + 0x3002;

        /// <summary>
        /// Suffix of the token cache file name. GetCertTokenCachePath puts the executable name in
        /// front of it, and in multi-process mode also the process id, for example
        /// "Main.CertToken.cache" or "Main.1234.CertToken.cache".
        /// </summary>
        private const string CertTokenCacheFile = "CertToken.cache";
        private static bool s_BypassCert;

        /// <summary>
        /// Session chosen in Certify from ServiceUserSelector. It supplies the directory that holds
        /// CommonProfile.config and the fallback values read by GetRSASecurIDInfomationFromFile, so
        /// it stays null until Certify has run.
        /// </summary>
        private static ICertClientSession s_CertClientSession;
        /// <summary>
        /// Client replaced by every Certify call. A null value means certification has not been
        /// attempted, and IsCertified, CheckAppAvailable, GetServerMaintenancesAsync and
        /// Uninitialize all test for it.
        /// </summary>
        private static CertClient s_CertClient;
        /// <summary>
        /// These three defaults are replaced by GetServiceSettings when CommonProfile.config exists
        /// and are passed unchanged to CertClient.CheckAppAvailable.
        /// </summary>
        private static int s_NetworkAvailableTimeout = 10;
        private static int s_ServerAvailableRetryCount = 5;
        private static int s_ServerAvailableRetryWait = 1;
        /// <summary>
        /// Set by a failed CheckAppAvailable or by SetUnavailable, and nothing in this class sets
        /// it back to false. While it is set, Uninitialize skips CloseCertService and leaves the
        /// token cache file in place.
        /// </summary>
        private static bool s_Unavailable = false;

#pragma warning restore 1591

        [Obsolete("ServiceIniFile フィールドは廃止予定なので利用しないでください。代替手段はありません。")]
        public static string ServiceIniFile { get; set; }
        /// <summary>
        /// アプリケーション識別ID。
        /// </summary>
        public static string AppId { get; set; }
        /// <summary>
        /// SaaS版アプリケーション別名。
        /// </summary>
        private static string AppAlias { get; set; }
        /// <summary>
        /// PCAサービスで使用するアプリケーション表示名。
        /// </summary>
        public static string AppName { get; set; }
        /// <summary>
        /// PCAサービスが提供するメッセージボックスのキャプション。
        /// </summary>
        public static string MessageCaption { get; set; }
        /// <summary>
        /// サービス期限切れによる自動終了を行うかどうか。
        /// </summary>
        public static bool AutoTermination { get; set; }
        /// <summary>
        /// UIによる対話機能を有効にするかどうか。
        /// </summary>
        public static bool UIInteractive { get; set; }
        /// <summary>
        /// 端末内のすべてのプロセスが認証処理を行うかどうか。
        /// </summary>
        public static bool MultiProcessCertification { get; set; }
        /// <summary>
        /// 認証関連の処理をスキップして強制的に処理を実行するかどうか。
        /// </summary>
        public static bool BypassCert {
            get {
                return s_BypassCert;
            }
            set {
                // Either value triggers both steps. LoadLicensedModuleNames throws when no license
                // file exists, so assigning this property can throw.
                s_BypassCert = value;
                LoadLicensedModuleNames();
                PrepareServerCertValidation();
            }
        }
        /// <summary>
        /// 利用許諾情報にあるモジュール名。
        /// </summary>
        public static List<string> ModuleNames { get; private set; }
        /// <summary>
        /// RSA SecurID PaaSサービスの情報。
        /// </summary>
        public static IServiceUserInformation RSASecurIDService {
            get {
                // Live data from the current client is preferred. Otherwise the values stored on
                // s_CertClientSession are used, which requires Certify to have selected a session.
                if (s_CertClient != null && s_CertClient.RSASecurIdInfo != null) {
                    return s_CertClient.RSASecurIdInfo;
                } else {
                    return GetRSASecurIDInfomationFromFile();
                }
            }
        }

        /// <summary>
        /// サービスの終了準備が可能になったときに発生するイベント。
        /// </summary>
        public static event EventHandler ServiceClosing;
        /// <summary>
        /// アプリケーションの強制終了が必要となったときに発生するイベント。
        /// </summary>
        public static event EventHandler ServiceTerminating;
        /// <summary>
        /// アプリケーションの終了後に呼出し元の<see cref="ItemTypes.PluginSource"/>に通知するイベント
        /// </summary>
        public static event EventHandler ServiceTerminated;
        /// <summary>
        /// 利用者定義イベント。
        /// </summary>
        public static event EventHandler<CustomMonitoringEventArgs> ServiceCustomTick;
        /// <summary>
        /// OSがスリープ状態から復帰した場合に発生するイベント。
        /// </summary>
        public static event EventHandler OperatingSystemResumed;

        /// <summary>
        /// サーバー証明書検証用静的コンストラクタ
        /// </summary>
        static ServiceHelper() {
            // A web environment returns here, so the service-point tweaks are skipped and
            // AutoTermination and UIInteractive keep their default of false.
            ServiceEnvironment.DeclareEnvironment(false);
            if (ServiceEnvironment.IsWeb) {
                return;
            }

            // These values act as defaults. LoadServicePointSettings passes the current values as
            // fallbacks, so a profile entry that is missing or unreadable keeps them.
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;
            ServicePointManagerHelper.InitializeSecurityProtocol();
            LoadServicePointSettings();

            // For desktop processes, countdown windows and message boxes are enabled until a
            // caller changes these properties.
            AutoTermination = true;
            UIInteractive = true;
        }

        /// <summary>
        /// ServicePoint 設定を App.config から得られる ProfileSection から読み込み
        /// ServicePointManager に反映させる
        /// </summary>
        private static void LoadServicePointSettings() {
            // The static constructor runs before any property setter, so AppId is still null here
            // and the id always comes from ApplicationConfigReader.FromServer.
            string appId = GetAppIdSurely();
            if (!string.IsNullOrEmpty(appId)) {
                // Any failure while reading the profile is swallowed, and the values set by the
                // static constructor remain in effect.
                try {
                    using (ProfileSettings profile = ProfileSettings.CreateCustomCommonProfile(appId)) {
                        ProfileSection section = profile.Sections["ServiceOption"];
                        // Each GetBool receives the current setting as its default, so only
                        // entries that are present and parsable change it.
                        ServicePointManager.UseNagleAlgorithm =  section.Entries["UseNagleAlgorithm"].GetBool(ServicePointManager.UseNagleAlgorithm);
                        ServicePointManager.Expect100Continue =  section.Entries["Expect100Continue"].GetBool(ServicePointManager.Expect100Continue);
                    }
                } catch {
                    // 初期値にて続行するので無視
                }
            }
        }

        private static void GetServiceSettings(ProfileSettings profile) {
            // Reads the same "ServiceManager" section as GetTimeSettings. Certify calls it only
            // when CommonProfile.config exists in the session directory.
            ProfileSection section = profile.Sections["ServiceManager"];
            s_NetworkAvailableTimeout = section.Entries["NetworkAvailableTimeout"].GetInt(s_NetworkAvailableTimeout);
            s_ServerAvailableRetryCount = section.Entries["ServerAvailableRetryCount"].GetInt(s_ServerAvailableRetryCount);
            s_ServerAvailableRetryWait = section.Entries["ServerAvailableRetryWait"].GetInt(s_ServerAvailableRetryWait);
        }

        /// <summary>
        /// モジュール名がマスタで指定されているかどうか。
        /// </summary>
        public static bool IsModuleRequired {
            get {
                // True only after LoadLicensedModuleNames found a matching license that lists at
                // least one module. Otherwise ModuleNames stays null.
                return (ModuleNames != null && 0 < ModuleNames.Count);
            }
        }

        /// <summary>
        /// SaaS版かどうか。
        /// </summary>
        public static bool IsSaaS {
            get {
                // Evaluated on every access; nothing caches the result. Only AppAlias is cached,
                // and only once it is non-empty, so an empty alias is read again from the client
                // configuration on the next call.
                string appId = GetAppIdSurely();

                if (string.IsNullOrEmpty(AppAlias)) {
                    using (ApplicationConfigReader reader = ApplicationConfigReader.FromClient()) {
                        AppAlias = reader.AppAlias;
                    }
                }

                if (AppAlias == "PublicAPI") {
                    // APIインストーラの場合、値をレジストリから照合する
                    Func<string, string> func = (keyPath =>{
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath)) {
                            if (key != null) {
                                return (string)key.GetValue("EDITION");
                            } else {
                                return null;
                            }
                        }
                    });
                    string edition = null;
                    string registryKey = RegistrySource.BaseRegistryKey;

                    // The alias-specific key is tried first. With AppId "APP01" the keys are
                    // BaseRegistryKey\APP01PublicAPI and then BaseRegistryKey\APP01, and only the
                    // exact value "SaaS" counts.
                    edition = func(string.Format("{0}\\{1}{2}", registryKey, appId, AppAlias));
                    if(string.IsNullOrEmpty(edition)) {
                        edition = func(string.Format("{0}\\{1}", registryKey, appId));
                    }

                    return (edition == "SaaS");
                }
                else {
                    // For every other alias, the alias itself decides: only the exact string
                    // "SaaS" returns true.
                    return (AppAlias == "SaaS");
                }
            }
        }

        /// <summary>
        /// サービスが利用可能かどうか。
        /// </summary>
        public static bool IsCertified {
            get {
                // Without bypass, three things are required: the monitoring timer must exist
                // (created at the end of a successful Certify and removed when the termination
                // deadline is reached or on Uninitialize), a client must exist, and the client
                // must report success.
                if (BypassCert) {
                    return true;
                }
                if (!IsInMonitoring()) {
                    return false;
                }
                if (s_CertClient == null) {
                    return false;
                }
                return s_CertClient.IsCertified;
            }
        }

        /// <summary>
        /// アプリケーション識別IDを取得する。
        /// ローカルアプリケーションの場合は<see cref="AppId"/>から
        /// リモートアプリケーションの場合は<see cref="ApplicationConfigReader"/>経由で
        /// アプリケーションサーバーから取得する。
        /// いずれの場合もトランザクション値を読み込んでいる場合はスキップする。
        /// </summary>
        /// <returns>アプリケーション識別ID</returns>
        private static string GetAppIdSurely() {
            string appId = AppId;
            if (string.IsNullOrEmpty(appId)) {
                // Transaction values are excluded so that only the persisted application id is
                // read when AppId has not been set in code.
                using (ApplicationConfigReader reader = ApplicationConfigReader.FromServer(allowTransactionValue: false)) {
                    appId = reader.AppId;
                }
            }
            return appId;
        }

        /// <summary>
        /// 認証を行う前に必要な初期化処理を行う。
        /// Webアプリケーション向けのメソッド。
        /// </summary>
        public static void Initialize() {
            // Checks run in a fixed order: a missing AppId fails before IsSaaS, because IsSaaS
            // also looks up registry keys by the id.
            if (string.IsNullOrEmpty(AppId)) {
                throw new TormetoServiceException(ServiceErrorType.InvalidOperation, "アプリケーション識別IDが設定されていません。");
            }
            if (!IsSaaS) {
                throw new TormetoServiceException(ServiceErrorType.InvalidOperation, "SaaS版ではないエディションで初期化を行うことはできません。");
            }

            // The message pump must run before anything shows a message, because ShowMessage uses
            // the hidden form as owner when it exists.
            if (UIInteractive) {
                StartMessagePump();
            }

            LoadLicensedModuleNames();
            PrepareServerCertValidation();
        }

        /// <summary>
        /// サーバー証明書に有効性を確認できたホスト名の一覧を返す。
        /// </summary>
        /// <returns>ビジネスエディションサーバーのホスト名のコレクション</returns>
        public static List<string> GetValidHostNames() {
            List<string> valids = new List<string>();
            // The copy is made under the same lock that AddHostNameCore uses, so callers can
            // enumerate the result without holding the lock.
            lock (s_ValidHostNames) {
                valids.AddRange(s_ValidHostNames);
            }
            return valids;
        }

        /// <summary>
        /// 連携処理が正常に実行できているとみなすホスト名(オプション情報から取得したもの以外)を追加する。
        /// </summary>
        /// <param name="hostName">ホスト名</param>
        public static void AddIntegratedHostName(string hostName) {
            AddHostNameCore(s_IntegratedHostNames, hostName);
        }

        /// <summary>
        /// サーバー証明書の有効性を確認できたホスト名を追加する。
        /// </summary>
        /// <param name="hostName">ホスト名</param>
        private static void AddValidHostName(string hostName) {
            AddHostNameCore(s_ValidHostNames, hostName);
        }

        /// <summary>
        /// Null or empty names are ignored and duplicates are dropped by exact, case-sensitive
        /// comparison. Adding "api.example" twice leaves one entry.
        /// </summary>
        private static void AddHostNameCore(List<string> hostNames, string hostName) {
            if (string.IsNullOrEmpty(hostName)) {
                return;
            }

            // The list itself is the lock object, matching the locks in GetValidHostNames and
            // ValidateSaasServerCertification. AddValidHostName runs while s_ValidServerCerts is
            // already locked, so that lock is always taken before s_ValidHostNames.
            lock (hostNames) {
                if (hostNames.Any(x => x == hostName) == false) {
                    hostNames.Add(hostName);
                }
            }
        }

        /// <summary>
        /// Hash strings of server certificates that matched an embedded certificate. Nothing in
        /// this class removes entries, so a certificate is compared against the resources at most
        /// once per process.
        /// </summary>
        private static List<string> s_ValidServerCerts = new List<string>();
        private static List<string> s_ValidHostNames = new List<string>();
        /// <summary>
        /// Hosts registered through AddIntegratedHostName. Their certificates are accepted whatever
        /// the policy errors.
        /// </summary>
        private static List<string> s_IntegratedHostNames = new List<string>();
        private static bool s_ServerCertValidationPrepared = false;

        /// <summary>
        /// ビジネスエディションサーバーの証明書を検証する
        /// ビジネスエディション製品のサーバー証明書と照合し、
        /// DNS名の一致と失効チェック以外の問題を検証する。
        /// 内部製品連携用サーバー証明書であるかどうかはここでは検証しない。
        /// </summary>
        public static void PrepareServerCertValidation() {
            // The callback is process-wide for ServicePointManager and replaces any previous
            // callback, so it is installed only once, however many times Initialize or BypassCert
            // run.
            if (!s_ServerCertValidationPrepared) {
                ServicePointManager.ServerCertificateValidationCallback = ValidateSaasServerCertification;
            }
            s_ServerCertValidationPrepared = true;
        }

        /// <summary>
        /// Accepts in this order: no policy errors; a host registered as integrated; a cached hash.
        /// Otherwise the executing assembly's Authenticode signature must verify, and then the
        /// certificate must match an embedded certificate by hash. A matching certificate is
        /// accepted even with name or chain errors.
        /// </summary>
        private static bool ValidateSaasServerCertification(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error) {
            if (error == SslPolicyErrors.None) {
                return true;
            }

            Uri uri = null;
            // Only HttpWebRequest senders expose a URI. For other senders the host checks and host
            // recording are skipped and only the certificate comparison applies.
            if (sender is HttpWebRequest request) {
                uri = request.Address;
            }

            // 製品連携用サーバー証明書であると確認できているURLの場合は以降の処理を実施しない
            if (uri != null) {
                lock (s_IntegratedHostNames) {
                    // Both forms are compared because Host keeps IPv6 brackets ("[::1]") while
                    // DnsSafeHost drops them ("::1").
                    var safeHostName = uri.DnsSafeHost;
                    var hostName = uri.Host;
                    if (s_IntegratedHostNames.Any(x => x == safeHostName || x == hostName)) {
                        return true;
                    }
                }
            }

            lock (s_ValidServerCerts) {
                // GetCertHashString returns the SHA-1 hash as a hex string, so a cache hit means
                // exactly the same certificate was accepted before.
                if (s_ValidServerCerts.Any(x => x == cert.GetCertHashString())) {
                    return true;
                }

                var asm = Assembly.GetExecutingAssembly();
                // Runs on every uncached validation. If the signature status is anything other
                // than Correct, all certificates with policy errors are rejected.
                var result = WinTrustNative.VerifyAuthenticode(asm.Location);
                if (result != AuthenticodeStatus.Correct) {
                    return false;
                }

                var expectCerts = new List<byte[]>();

                // The resource byte arrays are loaded as certificates and compared in turn. The
                // first match wins.
                expectCerts.AddRange(
                    new[] {
                        App.TORMETO_SaaS_サーバー証明書,
                        App.TORMETO_SaaS_サーバー証明書2,
                        App.TORMETO_SaaS_サーバー証明書3,
                    }
                );

                foreach (var expectCert in expectCerts) {
                    if (MatchServerCert(expectCert, cert)) {
                        // The hash and the host are recorded while the lock is held, so later
                        // connections to this server return before reaching the signature check.
                        s_ValidServerCerts.Add(cert.GetCertHashString());
                        if (uri != null) {
                            AddValidHostName(uri.Host);
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lazy: the file list is taken on the first enumeration, and each file is read only when
        /// the caller reaches it. Only the top directory is searched.
        /// </summary>
        private static IEnumerable<byte[]> FindDebugCertFiles(string location, string pattern) {
            var files = Directory.GetFiles(location, pattern, SearchOption.TopDirectoryOnly);
            foreach (var file in files) {
                yield return File.ReadAllBytes(file);
            }
        }

        private static bool MatchServerCert(byte[] localCertData, X509Certificate serverCert) {
            // Parsing the resource bytes throws CryptographicException if they are not a
            // certificate. Equality of hash strings means the same certificate, not merely the
            // same issuer.
            X509Certificate cert = new X509Certificate(localCertData);
            var certTh = cert.GetCertHashString();
            var serverTh = serverCert.GetCertHashString();

            if (certTh == serverTh) {
                return true;
            }
            return false;
        }

        private static void LoadLicensedModuleNames() {
            // A non-null list means the work is already done. If no license matches, or the
            // matching one has no modules, ModuleNames stays null and the scan and the existence
            // check repeat on the next call.
            if (ModuleNames != null) {
                return;
            }

            var appId = GetAppIdSurely();

            if (!BECommonEditionInfo.ExistsLicenseFile(appId)) {
                throw new TormetoServiceException(ServiceErrorType.InvalidOperation, "SaaS版のライセンスファイルが見つかりません。");
            }

            BECommonEditionInfo saasLice = null;
            // The first license file whose AppAlias equals the cached AppAlias is taken. The alias
            // is filled by IsSaaS, so Initialize reads IsSaaS before calling this method.
            foreach (var licenseFile in BECommonEditionInfo.GetLicenseFiles(appId)) {
                var tmpLice = BECommonEditionInfo.FromFile(licenseFile);
                if (tmpLice.AppAlias == AppAlias) {
                    saasLice = tmpLice;
                    break;
                }
            }
            if (saasLice != null && saasLice.Modules != null && 0 < saasLice.Modules.Count) {
                // Only the module names are kept, in the same order as the license entries.
                ModuleNames = saasLice.Modules.ConvertAll(module => module.ModuleName);
            }
        }

        /// <summary>
        /// 後処理を行う。
        /// </summary>
        public static void Uninitialize() {
            // The service is closed and the token cache deleted only when a client exists and the
            // connection was not marked unavailable.
            if (s_CertClient != null && !s_Unavailable) {
                s_CertClient.CloseCertService();
                DeleteCertTokenCache();
            }

            // IsSaaS may read configuration or the registry here. Any failure while clearing
            // connections is swallowed, so shutdown continues to StopMonitoring and
            // StopMessagePump.
            if (IsSaaS) {
                try {
                    new Action(() => Saas2.ClearAllConnections())();
                } catch {
                    // ignore
                }
            }

            StopMonitoring();
            StopMessagePump();
        }

        /// <summary>
        /// 認証を行う。
        /// 認証結果(有効期限等)によって動作を継続するかどうか判定できる。
        /// </summary>
        /// <returns>認証が正常に行えたかどうか。</returns>
        public static bool Certify() {
            return Certify(null);
        }

        /// <summary>
        /// 認証を行う。
        /// 認証結果(有効期限等)によって動作を継続するかどうか判定できる。
        /// </summary>
        /// <param name="certString">
        /// 認証パラメーター
        /// Base64エンコードされた<see cref="CertAppData"/>を渡す。
        /// プラグインソースが使用する。
        /// </param>
        /// <returns>認証が正常に行えたかどうか。</returns>
        public static bool Certify(string certString) {
            // The caption is reset on every call and then replaced by ServiceMessageCaption from
            // AppCustomSettings when that setting is non-empty, so messages shown later in this
            // method use the final caption.
            MessageCaption = "PCAサービス認証";
            if (AppCustomSettings.Exists()) {
                AppCustomSettings custSettings = new AppCustomSettings();
                if (!string.IsNullOrEmpty(custSettings.ServiceMessageCaption)) {
                    MessageCaption = custSettings.ServiceMessageCaption;
                }
            }

            // Token caching and client work need a usable temp directory, so certification stops
            // here when TMP is unusable.
            if (!Tool.ValidateTempDirectory()) {
                ShowExclamation("サービス認証に利用する一時ファイルが作成できません。TMP環境変数が正しくない可能性があります。");
                return false;
            }

            try {
                // A failure to pick a session is rethrown for non-interactive callers. Interactive
                // callers see a message box and get false.
                s_CertClientSession = ServiceUserSelector.Instance.SelectedSession;
            } catch (TormetoServiceException error) {
                if (!UIInteractive) {
                    throw;
                }
                ShowExclamation(error.Message);
                return false;
            }

            // The profile is optional. Without it the retry, timeout and notice defaults declared
            // above stay in effect.
            string profilePath = Path.Combine(s_CertClientSession.TargetDirectory, "CommonProfile.config");
            if (File.Exists(profilePath)) {
                using (ProfileSettings profile = new ProfileSettings(profilePath)) {
                    GetServiceSettings(profile);
                    GetTimeSettings(profile);
                }
            }

            // A new client replaces any previous one without closing it. Module names loaded by
            // Initialize or the BypassCert setter are passed on so the server can check them.
            s_CertClient = new CertClient(UIInteractive, certString);
            s_CertClient.AppName = AppName;
            if (ModuleNames != null) {
                s_CertClient.ModuleNames.AddRange(ModuleNames);
            }

            // Each step must succeed before the next one runs. On any false, monitoring is never
            // started, so IsCertified stays false.
            if (!s_CertClient.CertifyAppService()) {
                return false;
            }

            if (!s_CertClient.GetOptionServices()) {
                return false;
            }

            if (!s_CertClient.GetRSASecurIdService()) {
                return false;
            }

            if (s_CertClientSession is ICertClientSessionInternal certSessionInternal) {
                s_CertClient.SaveSessionTo(certSessionInternal);
            }

            var result = s_CertClient.CertResult;
            // Named slots on the current AppDomain let other code in the same domain read the
            // token and the inner address without a reference to this class.
            AppDomain.CurrentDomain.SetData("CertToken", result.CertTokenId);
            AppDomain.CurrentDomain.SetData("CertInnerAddress", result.CertInnerAddress);

            // The previous cache file is deleted first. An empty token leaves no file.
            SaveCertTokenCache(result.CertTokenId);

            string message;
            // ShowExclamation throws when UIInteractive is false, so non-interactive callers get
            // an exception here instead of false.
            if (!s_CertClient.AccessTest(out message)) {
                ShowExclamation(message);
                return false;
            }

            // Blocks on the asynchronous call so that the maintenance list is loaded before the
            // deadline is computed.
            if (!s_CertClient.GetServiceMaintenancesAsync().GetAwaiter().GetResult()) {
                return false;
            }

            var now = DateTime.Now;
            // Takes the first maintenance that requires closing and has not yet ended. If it has
            // already started, certification is refused. At 10:00, a window from 09:30 to 11:00
            // refuses; a window from 12:00 to 13:00 becomes the closing deadline.
            var maintenance = s_CertClient.CurrentServiceMaintenances.FirstOrDefault(
                mainte => mainte.NeedAppClose && mainte.EndDateTime > now);
            if (maintenance != null && now >= maintenance.StartDateTime) {
                ShowExclamation(
                    "現在サービスメンテナンス中のためご利用いただけません。" + Environment.NewLine +
                    "メンテナンス終了予定時刻 : " + maintenance.EndDateTime.ToString("yyyy/MM/dd HH:mm:ss")
                );
                return false;
            }

            // A null maintenance means no deadline, so all deadlines become DateTime.MaxValue and
            // the timer is created with an infinite due time.
            InitializeTime(maintenance);
            StartMonitoring();
            return true;
        }

        private static IServiceUserInformation GetRSASecurIDInfomationFromFile() {
            // プロファイルから RSA SecurID PaaSサービス情報を取得する
            ServiceUserInformation service = new ServiceUserInformation();
            // Values come from the selected session's stored profile rather than from a server
            // call.
            service.ServiceAppValid = s_CertClientSession.RSASecurIdValid;
            service.StartDate = s_CertClientSession.RSASecurIdStartDate;
            service.EndDate = s_CertClientSession.RSASecurIdEndDate;
            return service;
        }
        /// <summary>
        /// サーバーに接続可能なネットワーク状態であるかどうかを確認する。
        /// ネットワーク状態がノーマルでない場合は、短時間待ち接続性を再確認する。
        /// </summary>
        /// <returns>可能かどうか。</returns>
        public static bool CheckAppAvailable() {
            bool result = false;

            // Without a client the answer is false, and the failure branch below still runs.
            if (s_CertClient != null) {
                result = s_CertClient.CheckAppAvailable(s_NetworkAvailableTimeout, s_ServerAvailableRetryCount, s_ServerAvailableRetryWait);
            }

            if (!result) {
                // Both this class and SaasConnection are marked unavailable. Nothing here clears
                // the marks, so a later success does not undo them.
                s_Unavailable = true;
                SaasConnection.SetUnavailable();
            }

            return result;
        }
        /// <summary>
        /// サーバーに接続可能かどうかを判定し、期限内であるかどうかを返す。
        /// </summary>
        /// <returns>利用可能な期間内かどうか</returns>
        public static ServiceResumeState GetCurrentResumeState() {
            ServiceResumeState state = ServiceResumeState.NotAvailable;

            // Without a client the state is NotAvailable. With no deadline the remaining time is
            // TimeSpan.MaxValue, giving Available; once the closing time has passed the remaining
            // time is zero, giving AvailableBeyondDate.
            if (CheckAppAvailable()) {
                TimeSpan remain = GetCloseRemaining();
                if (TimeSpan.Zero < remain) {
                    state = ServiceResumeState.Available;
                } else {
                    state = ServiceResumeState.AvailableBeyondDate;
                }
            }
            return state;
        }

        /// <summary>
        /// サービスの認証更新を行うまでの残り時間を取得する。
        /// </summary>
        /// <returns>サービスの認証更新までの残り時間。0で経過時間を含まないとみなす。</returns>
        public static TimeSpan GetCloseRemaining() {
            return CalculateRemaining(s_ClosingTime);
        }
        /// <summary>
        /// サービスの強制終了までの残り時間を取得する。
        /// </summary>
        /// <returns>サービスが強制終了するまでの残り時間。0で経過時間を含まないとみなす。</returns>
        public static TimeSpan GetTerminationRemaining() {
            return CalculateRemaining(s_TerminatingTime);
        }
        /// <summary>
        /// アプリケーションが強制終了するまでの残り時間を取得する。
        /// </summary>
        /// <returns>アプリケーションが強制終するまでの残り時間。0で経過時間を含まないとみなす。</returns>
        public static TimeSpan GetForceExitRemaining() {
            return CalculateRemaining(s_ForceExitTime);
        }

        public static void InvokeServiceTerminated() {
            // A public entry point that raises ServiceTerminated with null as sender.
            OnServiceTerminated(EventArgs.Empty);
        }

        /// <summary>
        /// アプリケーション終了カウントダウン画面を終了する。
        /// </summary>
        public static void TerminateCountdownWindow() {
            // Asks the countdown process to exit by posting a message; it does not wait for the
            // process to end.
            KillAppTerminator();
        }

        /// <summary>
        /// アプリケーション動作中のプロセスが予期しない再起動を行った場合に出す
        /// サービスログの一時保存を行う。
        /// </summary>
        /// <param name="level">ログレベル。</param>
        /// <param name="userId">ユーザーID。</param>
        /// <param name="dataArea">領域。</param>
        /// <param name="programs">実行途中にあった処理の一覧。</param>
        public static void SaveTerminationLog(OperationLogLevel level, string userId, string dataArea, params string[] programs) {
            // All values go to one profile named by TerminationLogFile. The time uses the
            // invariant format, so LoadTerminationLog shows it without culture changes.
            string terminationFile = TerminationLogFile;
            ServiceManager service = new ServiceManager();
            service.SetProfileValue(terminationFile, "DateTime", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
            service.SetProfileValue(terminationFile, "Level", level.ToString());
            service.SetProfileValue(terminationFile, "UserId", userId ?? string.Empty);
            service.SetProfileValue(terminationFile, "DataArea", dataArea ?? string.Empty);
            // Programs is written only when names were passed; several names are joined with
            // commas, which LoadTerminationLog splits again.
            if (programs != null && 0 < programs.Length) {
                service.SetProfileValue(terminationFile, "Programs", string.Join(",", programs));
            }
        }

        /// <summary>
        /// アプリケーション動作中のプロセスが予期しない再起動を行った場合に出す
        /// サービスログを読み込む。
        /// </summary>
        public static BEOperationLog LoadTerminationLog() {
            // Returns null unless a Level entry exists and parses. Enum.Parse accepts a member
            // name or a numeric string, and a parse error is swallowed, which also gives null.
            ServiceManager service = new ServiceManager();
            string terminationFile = TerminationLogFile;
            bool valid = false;

            BEOperationLog log = new BEOperationLog();
            OperationLogLevel level = OperationLogLevel.Simple;

            try {
                string levelStr = service.GetProfileValue(terminationFile, "Level");
                if (!string.IsNullOrEmpty(levelStr)) {
                    level = (OperationLogLevel)Enum.Parse(typeof(OperationLogLevel), levelStr);
                    valid = true;
                }
            } catch {
                // ignore
            }

            if (!valid) {
                return null;
            }

            log.Level = level;
            // A level of Simple selects the simple operation type; every other level selects the
            // full one.
            log.Type = (level == OperationLogLevel.Simple) ?
                OperationLogType.WindowsOperationSimple :
                OperationLogType.WindowsOperation;
            // The identifying fields stay null; user and data area appear only inside Summary.
            log.UserId = null;
            log.ComputerName = null;
            log.ProgramId = null;
            log.ProgramName = "メニュー";
            log.DataArea = null;

            StringBuilder summary = new StringBuilder();
            summary.Append("前回強制終了");
            string dateTime = service.GetProfileValue(terminationFile, "DateTime");
            if (!string.IsNullOrEmpty(dateTime)) {
                summary.AppendFormat("({0})", dateTime);
            }

            string userId = service.GetProfileValue(terminationFile, "UserId");
            if (!string.IsNullOrEmpty(userId)) {
                summary.AppendFormat(" ユーザー:{0}", userId);
            }
            string dataArea = service.GetProfileValue(terminationFile, "DataArea");
            // Only the last four characters of the data area are shown, and values shorter than
            // four are omitted: "X0001234" becomes " 領域:1234".
            if (!string.IsNullOrEmpty(dataArea) && 4 <= dataArea.Length) {
                summary.AppendFormat(" 領域:{0}", dataArea.Substring(dataArea.Length - 4));
            }

            log.Summary = summary.ToString();

            string programs = service.GetProfileValue(terminationFile, "Programs");
            if (!string.IsNullOrEmpty(programs)) {
                // Empty entries are dropped, so "A,,B" produces two detail rows.
                foreach (var program in programs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                    log.Details.Add(new BEOperationLogDetail() { ItemName = "実行中の処理", OldValue = program });
                }
            }

            return log;
        }

        /// <summary>
        /// ログ情報ファイルを削除する。
        /// </summary>
        public static void DeleteTerminationLog() {
            new ServiceManager().DeleteProfile(TerminationLogFile);
        }

        private static string TerminationLogFile {
            get {
                string appId = AppId;
                // With executable "Main.exe" and AppId "APP01" the name is "Main.APP01_terminate".
                // If the executable name is empty, it is "APP01_terminate".
                string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                if (!string.IsNullOrEmpty(name)) {
                    appId = String.Format("{0}.{1}", name, AppId);
                }
                return appId + "_terminate";
            }
        }

        /// <summary>
        /// 認証が有効ではないことを示す。
        /// </summary>
        public static void SetUnavailable() {
            s_Unavailable = true;
        }

        /// <summary>
        /// RSA SecurIDサービスのサーバーサービス認証が可能かどうかを返す。
        /// サーバー認証が行われていない場合はクライアント認証の結果をもとに判断する。
        /// サーバー認証を子クライアントが行うことを想定しているため、クライアント認証で
        /// マスタ管理にチェックが入っていれば親クライアントと判断し、マスタから取得する。
        /// </summary>
        public static bool IsRSASecurIDServiceAvailable() {
            // Requires service info, a Valid status and today inside the date range. Both bounds
            // are inclusive, and an Empty bound leaves that side open.
            IServiceUserInformation RSASecurID = RSASecurIDService;
            if (RSASecurID == null) {
                return false;
            }
            if (RSASecurID.ServiceAppValid != ServiceValid.Valid) {
                return false;
            }
            // Today's date is converted to IntDate so that the comparisons below use IntDate
            // ordering.
            IntDate today = (IntDate)DateTime.Today;
            if (RSASecurID.StartDate != IntDate.Empty
                && today < RSASecurID.StartDate) {
                return false;
            }
            if (RSASecurID.EndDate != IntDate.Empty
                && RSASecurID.EndDate < today) {
                return false;
            }
            return true;
        }

        public static IntDate GetCertDate() {
            // Reads the selected session each time, so it depends on ServiceUserSelector being
            // able to select one.
            return (IntDate)ServiceUserSelector.Instance.SelectedSession.CertDate;
        }

        /// <summary>
        /// サービスのメンテナンスを取得する。
        /// </summary>
        /// <remarks>サービスの認証更新の影響を受けた場合は結果を反映させる。</remarks>
        /// <param name="isServerAccess">サーバーへの接続実施を認めるかどうか。</param>
        /// <returns>取得したメンテナンスのコレクション</returns>
        public static async Task<List<MaintenanceSchedule>> GetServerMaintenancesAsync(bool isServerAccess) {
            // Without a client there is nothing to report, so an empty list is returned.
            if (s_CertClient == null) {
                return new List<MaintenanceSchedule>();
            }
            if (isServerAccess) {
                // A failed refresh returns an empty list and leaves the current deadlines
                // untouched.
                if (await s_CertClient.GetServiceMaintenancesAsync()) {
                    var now = DateTime.Now;
                    var maintenance = s_CertClient.CurrentServiceMaintenances
                        .FirstOrDefault(mainte => mainte.NeedAppClose && mainte.EndDateTime > now);
                    // The deadlines are reset only when the next closing start differs from the
                    // current one. If a 22:00 window moves to 23:00, InitializeTime and
                    // StartMonitoring rebuild the timer, and s_CertifiedTime is reset as well.
                    if ((maintenance?.StartDateTime ?? DateTime.MaxValue) != s_ClosingTime) {
                        InitializeTime(maintenance);
                        StartMonitoring();
                    }
                } else {
                    return new List<MaintenanceSchedule>();
                }
            }
            // Without server access, the list from the last successful refresh is returned.
            return s_CertClient.CurrentServiceMaintenances;
        }

        #region 認証状態の監視、メッセージ処理

        private static Thread s_MessagePump;
        private static HiddenForm s_HiddenForm;
        private static bool s_MessagePumpStarted = false;
        /// <summary>
        /// Minutes between the closing time and the termination time; it also limits the length of
        /// the closing countdown.
        /// </summary>
        private static int s_ForceTerminatingTime = 20;
        /// <summary>
        /// Minutes of countdown shown to the user; also the gap between the termination time and
        /// the force-exit time.
        /// </summary>
        private static int s_NoticeDisplayTime = 10;
        private static Process s_AppTerminator;
        private static IntPtr s_MessageHookHandle = IntPtr.Zero;

        /// <summary>
        /// DateTime.MinValue in these fields means certification has not set them yet, and
        /// CalculateRemaining then reports zero. DateTime.MaxValue means there is no deadline.
        /// </summary>
        private static DateTime s_CertifiedTime = DateTime.MinValue;
        private static DateTime s_ClosingTime = DateTime.MinValue;
        private static DateTime s_TerminatingTime = DateTime.MinValue;
        private static DateTime s_ForceExitTime = DateTime.MinValue;
        private static Timer s_MonitoringTimer;
        private static Timer s_CustomMonitoringTimer;
        private static MaintenanceType s_MaintenanceType = MaintenanceType.Daily;
        /// <summary>
        /// One-shot flags set in Monitoring. Nothing in this class resets them, so each notice
        /// fires at most once per process.
        /// </summary>
        private static bool s_ClosingNoticed;
        private static bool s_TerminatingNoticed;

        // メッセージループを開始する。
        private static void StartMessagePump() {
            // A second call while the pump is running does nothing.
            if (s_MessagePumpStarted) {
                return;
            }
            // Windows Forms needs an STA thread. A new Thread is a foreground thread, so the
            // process keeps running until StopMessagePump closes the form.
            s_MessagePump = new Thread(RunMessagePump);
            s_MessagePump.SetApartmentState(ApartmentState.STA);
            s_MessagePump.Start();

            s_MessagePumpStarted = true;
        }
        // メッセージループを実行する。
        private static void RunMessagePump() {
            // A zero-size, minimized form with no taskbar entry gives the pump a window handle
            // that Invoke and message box ownership can use.
            s_HiddenForm = new HiddenForm();
            s_HiddenForm.StartPosition = FormStartPosition.CenterScreen;
            s_HiddenForm.Visible = false;
            s_HiddenForm.ClientSize = new Size(0, 0);
            s_HiddenForm.FormBorderStyle = FormBorderStyle.None;
            s_HiddenForm.WindowState = FormWindowState.Minimized;
            s_HiddenForm.ShowInTaskbar = false;
            s_HiddenForm.Load +=
                delegate (object sender, EventArgs e) {
                    // Subscribed on Load and removed on FormClosing, so power notifications are
                    // received only while the hidden form is running.
                    SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                };
            s_HiddenForm.Shown +=
                delegate (object sender, EventArgs e) {
                    // Shown makes the form visible, so it is hidden again at once.
                    s_HiddenForm.Visible = false;
                };
            s_HiddenForm.FormClosing +=
                delegate (object sender, FormClosingEventArgs e) {
                    SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                };
            // Blocks this thread until the form closes.
            Application.Run(s_HiddenForm);
        }

        private static void WaitForHiddenFormHandleCreated() {
            if (s_MessagePumpStarted) {
                int tryCount = 0;
                // Polls every 10 ms for up to about 3 seconds (300 tries). On timeout it returns
                // silently, and callers check the handle again themselves.
                while (s_HiddenForm == null || !s_HiddenForm.IsHandleCreated) {
                    Thread.Sleep(10);
                    if (++tryCount > 300) {
                        break;
                    }
                }
            }
        }

        // メッセージループを停止する。
        private static void StopMessagePump() {
            if (s_HiddenForm != null) {
                try {
                    // Closing runs on the pump thread through Invoke, which ends Application.Run
                    // there.
                    InvokeInHiddenForm(hidden => {
                        if (hidden.IsHandleCreated) {
                            hidden.Close();
                        }
                    });
                } catch (InvalidOperationException) {
                    // 非表示フォームが製作できていないけどフォームハンドルが有効になり
                    // Invoke時にエラーが発生するケースがある。
                }
            }

            // The fields are cleared even if closing failed, so a later StartMessagePump creates a
            // new thread and form.
            s_HiddenForm = null;
            s_MessagePump = null;
            s_MessagePumpStarted = false;
        }

        internal static void InvokeInHiddenForm(Action<HiddenForm> action) {
            WaitForHiddenFormHandleCreated();
            if (s_HiddenForm != null && s_HiddenForm.IsHandleCreated && !s_HiddenForm.IsDisposed) {
                try {
                    // Invoke is synchronous: the caller waits until the action has finished on the
                    // pump thread.
                    s_HiddenForm.Invoke(action, s_HiddenForm);
                } catch (ObjectDisposedException) {
                    // タイミングによってDisposedが無効とならない場合があるため、ここで無視
                }
            }
        }

        internal static void ShowExclamation(string message) {
            ShowMessage(message, MessageBoxIcon.Exclamation);
        }

        internal static void ShowInformation(string message) {
            ShowMessage(message, MessageBoxIcon.Information);
        }

        private static void ShowMessage(string message, MessageBoxIcon icon) {
            // Non-interactive callers get the message as a TormetoServiceException instead of a
            // dialog.
            if (!UIInteractive) {
                throw new TormetoServiceException(ServiceErrorType.InvalidOperation, message);
            }

            WaitForHiddenFormHandleCreated();
            if (s_HiddenForm != null && s_HiddenForm.IsHandleCreated && !s_HiddenForm.IsDisposed) {
                s_HiddenForm.Invoke(new Action(() => {
                    s_HiddenForm.Text = MessageCaption;
                    // The owner form is shown in the taskbar only while the message box is open,
                    // so the dialog has a taskbar entry; finally hides it again even if Show
                    // throws.
                    s_HiddenForm.ShowInTaskbar = true;
                    try {
                        TormetoMessageBox.Show(s_HiddenForm, message, MessageCaption, MessageBoxButtons.OK, icon);
                    } finally {
                        s_HiddenForm.ShowInTaskbar = false;
                    }
                }));
            } else {
                // Without a running pump, for example when Certify runs without Initialize, the
                // box is shown without an owner on the calling thread.
                TormetoMessageBox.Show(null, message, MessageCaption, MessageBoxButtons.OK, icon);
            }
        }

        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e) {
            // Suspend stops the timer without disposing it, so IsInMonitoring stays true across
            // sleep. Resume re-arms the timer and then notifies subscribers.
            if (e.Mode == PowerModes.Suspend) {
                SuspendMonitoring();
            } else if (e.Mode == PowerModes.Resume) {
                ResumeMonitoring();
                RaiseOperatingSystemResumed();
            }
        }

        public static void RaiseOperatingSystemResumed(){
            // The event is raised with null as sender and no data.
            OperatingSystemResumed?.Invoke(null, EventArgs.Empty);
        }

        private static void GetTimeSettings(ProfileSettings profile) {
            ProfileSection section = profile.Sections["ServiceManager"];
            // Both values are minutes, used by InitializeTime and ShowClosingInformation. The
            // current values are the defaults when an entry is missing.
            s_ForceTerminatingTime = section.Entries["ForceTerminatingTime"].GetInt(s_ForceTerminatingTime);
            s_NoticeDisplayTime = section.Entries["NoticeDisplayTime"].GetInt(s_NoticeDisplayTime);
        }

        private static void InitializeTime(MaintenanceSchedule maintenance) {
            // A maintenance that does not require closing counts as no deadline. With a start of
            // 22:00 and the defaults 20 and 10, the deadlines are 22:00, 22:20 and 22:30.
            var closeTime = maintenance?.StartDateTime ?? DateTime.MaxValue;
            var type = maintenance?.Type ?? MaintenanceType.Daily;
            if (!(maintenance?.NeedAppClose ?? false)) {
                closeTime = DateTime.MaxValue;
            }

            // Setting s_CertifiedTime marks the deadlines as valid for CalculateRemaining.
            s_CertifiedTime = DateTime.Now;
            s_ClosingTime = closeTime;
            s_MaintenanceType = type;
            // MaxValue is carried over explicitly, because AddMinutes on DateTime.MaxValue would
            // throw.
            if (s_ClosingTime == DateTime.MaxValue) {
                s_TerminatingTime = DateTime.MaxValue;
                s_ForceExitTime = DateTime.MaxValue;
            } else {
                s_TerminatingTime = s_ClosingTime.AddMinutes(s_ForceTerminatingTime);
                s_ForceExitTime = s_TerminatingTime.AddMinutes(s_NoticeDisplayTime);
            }
        }

        private static void StartMonitoring() {
            // Any existing timer is disposed first, so at most one monitoring timer exists.
            StopMonitoring();

            // 残り時間から次の通知までの時間単位 + 通知感覚で監視を行う
            TimerCallback callback = new TimerCallback(Monitoring);

            // The first tick comes at the closing time, then every second. A closing time already
            // past gives zero and an immediate tick.
            TimeSpan dueTime = GetCloseRemaining();

            // DueTime が System.UInt32.MaxValue ミリ秒を超える場合は無期限とする。
            if (dueTime.TotalMilliseconds > UInt32.MaxValue) {
                // Timer rejects due times over UInt32.MaxValue - 1 milliseconds, roughly 49.7
                // days. Far deadlines and TimeSpan.MaxValue become infinite, so the timer exists
                // and keeps IsCertified true but never fires.
                dueTime = Timeout.InfiniteTimeSpan;
            }

            s_MonitoringTimer = new Timer(callback, null, dueTime, TimeSpan.FromSeconds(1));
        }

        private static void StopMonitoring() {
            if (s_MonitoringTimer != null) {
                s_MonitoringTimer.Dispose();
                s_MonitoringTimer = null;
            }
            // The hook handle is released together with the timer so both end at once.
            if (s_MessageHookHandle != IntPtr.Zero) {
                Win32Native.UnhookWindowsHookEx(s_MessageHookHandle);
                s_MessageHookHandle = IntPtr.Zero;
            }
        }

        private static void SuspendMonitoring() {
            if (s_MonitoringTimer != null) {
                // -1 for both arguments disables the due time and the period but keeps the timer
                // object.
                s_MonitoringTimer.Change(-1, -1);
            }
        }

        private static void ResumeMonitoring() {
            if (s_MonitoringTimer != null) {
                TimeSpan dueTime = GetCloseRemaining();

                // DueTime が System.UInt32.MaxValue ミリ秒を超える場合は無期限とする。
                if (dueTime.TotalMilliseconds > UInt32.MaxValue) {
                    dueTime = Timeout.InfiniteTimeSpan;
                }

                // If the closing time passed during sleep, dueTime is zero and the timer is left
                // disabled.
                if (TimeSpan.Zero < dueTime) {
                    s_MonitoringTimer.Change(dueTime, TimeSpan.FromSeconds(1));
                }
            }
        }

        // 監視中かどうかを判定する。
        // 例: アプリケーションを起動してから認証処理を行う前
        private static bool IsInMonitoring() {
            return (s_MonitoringTimer != null);
        }

        // 認証の残り時間を確認して、通知や強制終了を行う。
        private static void Monitoring(object o) {
            TimeSpan closeRemain = GetCloseRemaining();
            TimeSpan terminateRemain = GetTerminationRemaining();
            // At the closing time the closing notice is shown once, but only if termination is
            // still ahead. With ForceTerminatingTime 0, both times are reached on the same tick
            // and only the termination notice appears.
            if (TimeSpan.Zero == closeRemain && !s_ClosingNoticed) {
                s_ClosingNoticed = true;
                if (closeRemain < terminateRemain) {
                    ShowClosingInformation();
                    OnServiceClosing(EventArgs.Empty);
                }
            }
            // Once the termination time is reached the timer is disposed, so IsInMonitoring, and
            // with it IsCertified, becomes false.
            if (TimeSpan.Zero == terminateRemain) {
                if (!s_TerminatingNoticed) {
                    s_TerminatingNoticed = true;
                    ShowTerminatingInformation();
                    OnServiceTerminating(EventArgs.Empty);
                }
                StopMonitoring();
            }
        }

        /// <summary>
        /// 利用者定義監視を開始する。
        /// </summary>
        /// <remarks>サービスの認証メソッドが終わっていないと開始しない。</remarks>
        /// <param name="intervalMinutes">通知を行う時間間隔(分)</param>
        /// <param name="state">アプリケーションで扱うインスタンス。</param>
        public static void StartCustomMonitoring(int intervalMinutes, object state) {
            // Any earlier custom timer is stopped first. Nothing starts unless the main monitoring
            // timer exists, that is, after a successful Certify.
            StopCustomMonitoring();

            if (!IsInMonitoring()) {
                return;
            }

            TimerCallback callback = new TimerCallback(CustomMonitoring);
            TimeSpan intervalSpan = TimeSpan.FromMinutes(intervalMinutes);
            // Fires at once and then every interval, passing the caller's state object each time.
            s_CustomMonitoringTimer = new Timer(callback, state, TimeSpan.Zero, intervalSpan);
        }

        /// <summary>
        /// 利用者定義監視を終了する。
        /// </summary>
        /// <remarks>他の条件で呼び出して多重起動にならないように却下を行う。</remarks>
        public static void StopCustomMonitoring() {
            if (s_CustomMonitoringTimer != null) {
                s_CustomMonitoringTimer.Dispose();
                s_CustomMonitoringTimer = null;
            }
        }

        // 利用者定義の監視。
        private static void CustomMonitoring(object state) {
            // Remaining times are computed fresh on each tick and are clamped to zero, or
            // TimeSpan.MaxValue when there is no deadline.
            CustomMonitoringEventArgs e = new CustomMonitoringEventArgs() {
                State = state,
                CloseRemaining = GetCloseRemaining(),
                TerminationRemaining = GetTerminationRemaining(),
                ForceExitRemaining = GetForceExitRemaining()
            };
            OnServiceCustomTick(e);

            // Subscribers set Cancel to stop further ticks; the timer is disposed from inside its
            // own callback.
            if (e.Cancel) {
                StopCustomMonitoring();
            }
        }
        /// <summary>
        /// アプリケーションメッセージとウィンドウメッセージを捕捉する。
        /// </summary>
        /// <param name="code">メッセージコード</param>
        /// <param name="wParam">メッセージ固有の値</param>
        /// <param name="lParam">メッセージ固有の値</param>
        /// <returns>次のフックプロシージャを呼び出す値</returns>
        private static IntPtr GetWindowsMessage(int code, IntPtr wParam, IntPtr lParam) {
            if (code == Win32Native.HC_ACTION) {
                Win32Native.MSG msg = (Win32Native.MSG)Marshal.PtrToStructure(lParam, typeof(Win32Native.MSG));
            }
            // Each hook call is passed on to the next hook with the stored handle, so this hook
            // never swallows a message.
            return Win32Native.CallNextHookEx(s_MessageHookHandle, code, wParam, lParam);
        }
        /// <summary>
        /// 警告通知を行う。
        /// </summary>
        /// <seealso cref="ServiceClosing"/>
        /// <param name="e">通知に関する引数</param>
        private static void OnServiceClosing(EventArgs e) {
            // The delegate is copied to a local, so an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException. The sender is null because the class is
            // static.
            EventHandler eHandler = ServiceClosing;
            if (eHandler != null) {
                eHandler(null, e);
            }
        }
        /// <summary>
        /// 認証の強制終了。
        /// </summary>
        /// <seealso cref="ServiceTerminating"/>
        /// <param name="e">終了に関する引数</param>
        private static void OnServiceTerminating(EventArgs e) {
            EventHandler eHandler = ServiceTerminating;
            if (eHandler != null) {
                eHandler(null, e);
            }
        }
        /// <summary>
        /// 認証の終了。
        /// </summary>
        /// <seealso cref="ServiceTerminating"/>
        /// <param name="e">終了に関する引数</param>
        private static void OnServiceTerminated(EventArgs e) {
            EventHandler eHandler = ServiceTerminated;
            if (eHandler != null) {
                eHandler(null, e);
            }
        }

        /// <summary>
        /// 利用者定義通知を行う。
        /// </summary>
        /// <seealso cref="ServiceCustomTick"/>
        /// <param name="e">通知に関する引数</param>
        private static void OnServiceCustomTick(CustomMonitoringEventArgs e) {
            EventHandler<CustomMonitoringEventArgs> eHandler = ServiceCustomTick;
            if (eHandler != null) {
                eHandler(null, e);
            }
        }

        private static TimeSpan CalculateRemaining(DateTime time) {
            // Before InitializeTime, or for an unset time, the result is zero. MaxValue maps to
            // TimeSpan.MaxValue. At 21:50 with a closing time of 22:00 it returns 10 minutes; past
            // times are clamped to zero.
            if (s_CertifiedTime == DateTime.MinValue
                || time == DateTime.MinValue) {
                return TimeSpan.Zero;
            }
            if (time == DateTime.MaxValue) {
                return TimeSpan.MaxValue;
            }

            TimeSpan remaining = time - DateTime.Now;
            if (remaining < TimeSpan.Zero) {
                remaining = TimeSpan.Zero;
            }
            return remaining;
        }

        private static void ShowClosingInformation() {
            // The countdown is limited to the gap before termination and never negative: notice 10
            // with force 20 gives 10; force 5 gives 5; force -3 gives 0, and nothing is shown.
            int noticeTime = s_NoticeDisplayTime;
            if (s_ForceTerminatingTime < noticeTime) {
                noticeTime = Math.Max(s_ForceTerminatingTime, 0);
            }

            if (0 < noticeTime) {
                ShowAppTerminator(noticeTime, true);
            }
        }
        private static void ShowTerminatingInformation() {
            int noticeTime = s_NoticeDisplayTime;

            // The termination countdown lasts the notice display time, which matches the gap
            // between s_TerminatingTime and s_ForceExitTime.
            ShowAppTerminator(noticeTime, false);
        }
        private static void ShowAppTerminator(int remainingTime, bool notice) {
            // Nothing is launched when auto-termination or UI interaction is disabled, or when the
            // executable is missing from the base directory.
            if (!AutoTermination || !UIInteractive) {
                return;
            }
            string terminatorPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TORMETO.AppTerminator.exe");
            int processId = Process.GetCurrentProcess().Id;
            if (File.Exists(terminatorPath)) {
                // For process 1234, 10 minutes and AppName "Sales" the closing notice gets:
                // -pid:1234 -rest:10 -app:"Sales" -notice. Temporary maintenance adds -temporary.
                string args = string.Format("-pid:{0} -rest:{1} -app:\"{2}\"", processId, remainingTime, AppName);
                if (notice) {
                    args += " -notice";
                }
                if (s_MaintenanceType == MaintenanceType.Temporary) {
                    args += " -temporary";
                }

                // Only the latest launched process is kept, so KillAppTerminator can reach only
                // that one.
                s_AppTerminator = Process.Start(terminatorPath, args);
            }
        }
        private static void KillAppTerminator() {
            if (s_AppTerminator != null) {
                // A message is posted only when the process has a window handle; the call returns
                // at once without waiting.
                IntPtr appTerHandle = Win32Native.GetProcessWindowHandle(s_AppTerminator);
                if (appTerHandle != IntPtr.Zero) {
                    Win32Native.PostMessage(appTerHandle, WM_PCAAPPEXIT, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Key names for profile entries; code that reads and writes these entries should use these
        /// constants.
        /// </summary>
        public static class AppProfileEntries {
            public const string SystemArea = "SystemArea";
            public const string LicenseKey = "LicenseKey";
            public const string CertToken = "CertToken";
            public const string CertInnerAddress = "CertInnerAddress";
            public const string AppValid = "AppValid";
            public const string StartDate = "StartDate";
            public const string EndDate = "EndDate";
        }

        public static class CloudServiceProfileEntries {
            public const string CertUrlType = "CertUrlType";
        }

        public static class ServiceProfileEntries {
            public const string DcType = "DCType";
            public const string ServiceUserId = "ServiceUserID";
            public const string CertCookie = "CertCookie";
            public const string CertDate = "CertDate";
            /// <summary>
            /// The key string is "AppServerUrl", which differs from the constant name.
            /// </summary>
            public const string AppServiceUrl = "AppServerUrl";
            public const string Sequence = "Sequence";
            public const string ServiceStartTime = "ServiceStartTime";
            public const string ServiceEndTime = "ServiceEndTime";
            public const string ContractType = "ContractType";
            public const string MaxStorageSize = "MaxStorageSize";
            public const string DatabaseType = "DatabaseType";
            public const string ContractCompany = "ContractCompany";
            public const string ServiceCertId = "ServiceCertId";
            public const string DefaultCertUrlType = "DefaultCertUrlType";
        }

        // キャッシュファイルとしてプロファイルやレジストリなどを使わず、直接ファイルに保存する

        /// <summary>
        /// 認証トークンの暗号化キャッシュファイルのパスを取得する。
        /// </summary>
        /// <returns>暗号化キャッシュファイルのパス</returns>
        private static string GetCertTokenCachePath() {
            string appDataPath = null;
            string cacheFile = null;
            string executeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

            // Multi-process mode uses a shared folder and puts the process id in the name, so
            // several processes can keep their own files side by side.
            if (MultiProcessCertification) {
                appDataPath = GetMultiProcessCertTokenCacheDirectory();
                cacheFile = String.Format("{0}.{1}.{2}", executeName, Process.GetCurrentProcess().Id, CertTokenCacheFile);
            } else {
                // Single-process mode keeps one file per executable in the user's application data
                // folder, which each new save overwrites.
                appDataPath = Tool.GetCustomAppDataPath(AppId, Environment.SpecialFolder.ApplicationData);
                cacheFile = String.Format("{0}.{1}", executeName, CertTokenCacheFile);
            }
            return Path.Combine(appDataPath, cacheFile);
        }

        /// <summary>
        /// 認証トークン用ファイルの保存先ディレクトリを取得する。
        /// </summary>
        /// <returns>ディレクトリパス</returns>
        private static string GetMultiProcessCertTokenCacheDirectory() {
            string cacheDir = Path.Combine(Tool.GetCustomAppDataPath(AppId, Environment.SpecialFolder.CommonApplicationData), "@@CertToken");
            // Created on demand, because GetCertTokenCacheAndDelete enumerates this folder.
            if (!Directory.Exists(cacheDir)) {
                Directory.CreateDirectory(cacheDir);
            }
            return cacheDir;
        }

        /// <summary>
        /// 認証トークンの暗号化キャッシュを保存する。
        /// </summary>
        /// <param name="certToken">認証トークン</param>
        private static void SaveCertTokenCache(string certToken) {
            string tokenFilePath = GetCertTokenCachePath();
            // Deleting a missing file is not an error for File.Delete, so a stale token never
            // survives a new save.
            File.Delete(tokenFilePath);

            if (!string.IsNullOrEmpty(certToken)) {
                File.WriteAllText(tokenFilePath, CertClientSession.Encrypt(certToken));
            }
        }

        /// <summary>
        /// 認証トークンの暗号化キャッシュを取得し、削除する。
        /// </summary>
        /// <returns>認証トークン。取得できない場合は null。</returns>
        internal static string GetCertTokenCacheAndDelete() {
            string certToken = null;

            if (MultiProcessCertification) {
                Process current = Process.GetCurrentProcess();
                string cacheDir = GetMultiProcessCertTokenCacheDirectory();
                string executeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                // The wildcard stands for the process id: for executable "Main" the pattern is
                // "Main.*.CertToken.cache".
                string pattern = String.Format("{0}.*.{1}", executeName, CertTokenCacheFile);

                foreach (string tokenFilePath in Directory.GetFiles(cacheDir, pattern)) {
                    string[] parts = Path.GetFileName(tokenFilePath).Split('.');
                    int pid;
                    // The id is counted from the end: "Main.1234.CertToken.cache" splits into four
                    // parts, and index length-3 gives "1234". This also works for executable names
                    // that contain dots.
                    if (int.TryParse(parts[parts.Length - 3], out pid)) {
                        bool deleteTarget = false;
                        try {
                            using (Process target = Process.GetProcessById(pid)) {
                                // A file is taken when its process runs in this session under
                                // another name, or, through the catch, when no process with that
                                // id exists. Files of same-named processes are skipped.
                                if (target.SessionId == current.SessionId && target.ProcessName != current.ProcessName) {
                                    deleteTarget = true;
                                }
                            }
                        } catch {
                            deleteTarget = true;
                        }
                        if (deleteTarget) {
                            certToken = GetCertTokenCacheAndDeleteCore(tokenFilePath);
                            // Only the first eligible file is consumed per call.
                            break;
                        }
                    }
                }
            } else {
                string tokenFilePath = GetCertTokenCachePath();
                if (File.Exists(tokenFilePath)) {
                    certToken = GetCertTokenCacheAndDeleteCore(tokenFilePath);
                }
            }

            return certToken;
        }

        /// <summary>
        /// 認証トークン用ファイルを読み取ったのち、削除するコア処理。
        /// </summary>
        /// <param name="tokenFilePath">認証トークン用ファイルのパス</param>
        /// <returns>認証トークン</returns>
        private static string GetCertTokenCacheAndDeleteCore(string tokenFilePath) {
            string certToken = null;
            string fileText = File.ReadAllText(tokenFilePath);
            if (!string.IsNullOrEmpty(fileText)) {
                try {
                    // Text that is not Base64 yields null. Other exceptions propagate before the
                    // delete below, so the file is kept in that case.
                    certToken = CertClientSession.Decrypt(fileText);
                } catch (FormatException) {
                    // Base-64 string ではないので読み込めなかったとみなす
                }
            }
            // The file is removed after reading even when decryption produced null, so the same
            // token is never read twice.
            File.Delete(tokenFilePath);
            return certToken;
        }

        /// <summary>
        /// 認証トークン用ファイルを削除する。
        /// </summary>
        private static void DeleteCertTokenCache() {
            string tokenFilePath = GetCertTokenCachePath();
            // Only this process's path is removed; in multi-process mode, files of other processes
            // are left for GetCertTokenCacheAndDelete.
            if (File.Exists(tokenFilePath)) {
                File.Delete(tokenFilePath);
            }
        }
        #endregion
    }
}
