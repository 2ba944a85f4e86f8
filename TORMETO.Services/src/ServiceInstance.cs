/*
 * Certifies the running application against a SOAP certification server and fills a
 * WebServiceSession with the token, service user, license counts, maintenance limits and
 * application version. The constructor reads the application id and the licensed module names from
 * local license files. Session must be assigned before Certify or Finish is called, because both
 * read and write it. Certify runs these steps in order: build the login parameters, log in, fetch
 * the contract (once per module when modules are licensed), check the maintenance schedule over
 * HTTP, validate the contract, record app and option licenses, check the WebAPI license and read
 * the version from the SaaS database. Every SOAP call runs inside ServiceCallScope, and each one
 * retries once after opening a new session when the server reports the session invalid.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Services.Protocols;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORMETO.BaseFramework;
using TORMETO.BaseFramework.SaasClient;
using TORMETO.Services.Certify;
using TORMETO.Web.Contract;

namespace TORMETO.Services
{
    /// <summary>
    /// Holds the configured app id and licensed modules from construction onward; the Session
    /// attached later is the object that certification reads from and writes its results into.
    /// </summary>
    public class ServiceInstance
    {
        /// <summary>
        /// Only assigned through the Session property, so the AppId/AppName copy in its setter
        /// always runs.
        /// </summary>
        private WebServiceSession m_Session;

        //--------------------------------------------------------------------
        // プロパティ
        //--------------------------------------------------------------------
        public WebServiceSession Session
        {
            get { return m_Session; }
            // Empty or null values on the incoming session do not overwrite AppId or AppName, so
            // the id loaded from configuration survives a session that carries none; assigning
            // null leaves both untouched.
            set
            {
                m_Session = value;
                if (m_Session != null)
                {
                    if (!string.IsNullOrEmpty(m_Session.AppId)) {AppId = m_Session.AppId;}
                    if (!string.IsNullOrEmpty(m_Session.AppName)){AppName = m_Session.AppName;}
                }
            }
        }
        /// <summary>
        /// アプリケーション識別ID (現在サービス認証中のID)。
        /// </summary>
        public string AppId { get; private set; }
        /// <summary>
        /// アプリケーション名称 (現在サービス認証中のアプリケーション名称)。
        /// </summary>
        public string AppName {get; set;}
        /// <summary>
        /// モジュールのリスト
        /// </summary>
        public List<string> ModuleNames { get; private set; }
        /// <summary>
        /// 認証サービスから取得した クッキー ID または システムコード。
        /// </summary>
        public string ServiceId { get; set; }
        /// <summary>
        /// 認証サービスから取得した パスワード。
        /// </summary>
        public string ServicePassword { get; set; }
        /// <summary>
        /// モジュールを含んでいるかどうか
        /// </summary>
        public bool IsModuleRequired
        {
            // LoadLicensedModuleNames assigns ModuleNames only when the license lists at least one
            // module, so in practice the list is either null or non-empty, and this is what
            // switches every per-module branch below.
            get { return (ModuleNames != null && 0 < ModuleNames.Count); }
        }
        /// <summary>
        /// サービス認証された状態かどうか。
        /// </summary>
        public bool IsCertified
        {
            // With no session attached this reports false rather than throwing.
            get { return (Session == null ? false : Session.IsServiceCertified); }
        }
        //--------------------------------------------------------------------
        // 内部構造体
        //--------------------------------------------------------------------
        internal class AppVersionInfo
        {
            /// <summary>
            /// Both values are filled from one database row by GetAppVersionInfo, trimmed, or left
            /// null when the column is DB null.
            /// </summary>
            public string ProgramVersion { get; set; }
            public string DataVersion { get; set; }
        }
        //--------------------------------------------------------------------
        // 固定値
        //--------------------------------------------------------------------
        // サービス認証サーバーのエンドポイントストリングフォーマット
        // "SCertUrl[01|11|21|31|51|61|71|81|91|1001|1011]" (例 "SCertUrl0","SCertUrl11","SCertUrl101")
        internal static readonly string CertUrlFormat = "SCertUrl{0}";

        //--------------------------------------------------------------------
        // メソッド
        //--------------------------------------------------------------------
        static ServiceInstance()
        {
            // Must run before IsWeb is read. Because this is a static constructor it runs once per
            // AppDomain, so the ServicePointManager changes below are process-wide and apply to
            // every HTTP connection, not only to certification calls.
            ServiceEnvironment.DeclareEnvironment(true);
            // Web版へSSL通信を行うため、 ServicePointManager を設定する。
            if (ServiceEnvironment.IsWeb)
            {
                // Turning off Nagle and Expect: 100-Continue stops small requests from waiting on
                // coalescing or on a 100 response before the body is sent.
                ServicePointManager.UseNagleAlgorithm = false;
                ServicePointManager.Expect100Continue = false;
                ServicePointManagerHelper.InitializeSecurityProtocol();
                // Replaces the global validation callback for the whole AppDomain, so every HTTPS
                // request made by the process is judged by ValidateSaasServerCertification.
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(ValidateSaasServerCertification);
            }
        }

        /// <summary>
        /// Accepts any certificate that passes normal validation. Otherwise it accepts only when
        /// the server's own certificate has the same hash as one of the trusted certificates; the
        /// chain argument is not examined, so a name mismatch, for example, is still accepted on a
        /// hash match.
        /// </summary>
        private static bool ValidateSaasServerCertification(
            object sender, X509Certificate serverCert, X509Chain chain, SslPolicyErrors error)
        {
            // 検証に問題がなければ受け入れ
            if (error == SslPolicyErrors.None) { return true; }

            // 組み込まれているファイルから、クラスライブラリのバージョン(いまのところ2017.06)以降で使われる証明書を
            //  信頼済みとして取得する
            var trustedCerts = new List<byte[]>();
            {
                // The three embedded certificates are always trusted, whatever is found on disk.
                byte[][] files = {Properties.Resources.TORMETO_SaaS_サーバー証明書,
                    Properties.Resources.TORMETO_SaaS_サーバー証明書2,
                    Properties.Resources.TORMETO_SaaS_サーバー証明書3};

                trustedCerts.AddRange(files);
            }
            
            // 信頼する証明書のファイルを格納するローカルな場所を検索して、その証明書に含まれる情報を取得する。
            Func<string, List<byte[]>> getCertsFromLocalFolder = pattern =>
            {
                // The lambda runs each time the callback sees a policy error, so the folder is
                // searched and the files are read again on every such handshake; nothing is
                // cached.
                var certs = new List<byte[]>();
                // このアセンブリの場所ではなく、起動したexeと相対パスの場所
                string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory,
                    pattern, SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    certs.Add(File.ReadAllBytes(file));
                }
                return certs;
            };
            // 信頼する証明書
            trustedCerts.AddRange(getCertsFromLocalFolder("*.crt"));
            // Both .crt and .cer files are loaded as raw bytes; content is not checked until the
            // comparison loop parses each one.
            trustedCerts.AddRange(getCertsFromLocalFolder("*.cer"));

            // サーバーから送られてきた証明書が、信頼済み証明書と一致するかを調べる
            foreach (var parentCert in trustedCerts)
            {
                // GetCertHashString returns the SHA-1 hash as uppercase hex, so both sides use the
                // same format and plain string equality is enough.
                string thumbprintIssued = new X509Certificate(parentCert).GetCertHashString();
                string thumbprintFromService = serverCert.GetCertHashString();

                if (thumbprintIssued == thumbprintFromService)
                {
                    return true;
                }
            }

            // No trusted hash matched, so the handshake fails and the calling request throws.
            return false;
        }

        /// <summary>
        /// The order matters: LoadLicensedModuleNames needs AppId and throws code 900 when AppId is
        /// empty or no license file exists, so construction itself can fail.
        /// </summary>
        public ServiceInstance()
        {
            AppId = LoadAppId();
            LoadLicensedModuleNames();
        }

        private static string LoadAppId()
        {
            // The reader is disposed as soon as AppId has been read.
            using (ApplicationConfigReader reader = ApplicationConfigReader.FromServer(false))
            {
                return reader.AppId;
            }
        }

        /// <summary>
        /// Calling this a second time is a no-op once ModuleNames is set. When no SaaS license or
        /// no modules are found, it stays null and a later call would scan again.
        /// </summary>
        private void LoadLicensedModuleNames()
        {
            // 既にロード済みであれば何もしない
            if (ModuleNames != null) { return; }

            // アプリケーション識別ID が設定されているかどうか
            if (string.IsNullOrEmpty(this.AppId))
            {
                throw new TormetoServiceException(ServiceErrorType.InvalidOperation,
                    "900",
                    "ServiceInstanceオブジェクトにアプリケーション識別IDが設定されていません。"
                );
            }
            // ライセンスファイルが存在するかどうか
            if (!BECommonEditionInfo.ExistsLicenseFile(AppId))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidOperation, 
                    "900", 
                    "クラウド版のライセンスファイルが見つかりません。"
                );
            }

            BECommonEditionInfo baseEdition = null;
            // The first license file whose AppAlias is "SaaS" wins and later files are not read;
            // if none matches, the application is treated as having no modules.
            foreach (string licenseFile in BECommonEditionInfo.GetLicenseFiles(this.AppId))
            {
                BECommonEditionInfo licensedEdition = 
                    BECommonEditionInfo.FromFile(licenseFile);
                if (licensedEdition.AppAlias == "SaaS")
                {
                    baseEdition = licensedEdition;
                    break;
                }
            }
            // モジュールが一つでもあるかどうか
            if (baseEdition != null
                && baseEdition.Modules != null && 0 < baseEdition.Modules.Count)
            {
                // Names keep the license's module order, and duplicates are kept; the list drives
                // both the per-module contract lookups and the module option templates.
                this.ModuleNames = baseEdition.Modules.ConvertAll<string>(
                    delegate(BECommonModuleInfo module)
                    {
                       return module.ModuleName; 
                    }
                );
            }
        }
        /// <summary>
        /// サービス認証を行います。
        /// </summary>
        /// <remarks>
        /// 事前に、ユーザー入力による認証情報、クッキー認証の場合はクッキー、
        /// モジュールを含むアプリケーションではすべての認証情報を入力します。
        /// 失敗した場合は、TormetoServiceException 例外が依頼元に報告されますので、
        /// ユーザーにエラーを通知するメッセージを表示してください。
        /// </remarks>
        /// <returns>認証に成功したかどうか。</returns>
        public bool Certify()
        {
            // モジュールを含んでいなければクッキーやシステムコードを
            //  使うことで、契約を探すことが可能。
            // モジュールを含んでいるのなら、モジュールそれぞれをベースにして契約を探す
            Dictionary<string, IServiceUserInformation> appModules =
                null;

            // Throws code 102 before any network call when neither ServiceId nor a session cookie
            // is available.
            var certificationParameters = MakeCertParameters();
            // CertifyCore clears the session's service state and then logs in, so from here on the
            // session no longer holds the previous certification's service state even if a later
            // step throws.
            ICertResult certResult = this.CertifyCore(certificationParameters);
            // appModules is filled only when modules are required and is then passed on to
            // SetAppLicense.
            IServiceUserInformation serviceUser = GetServiceUser(certResult.ServiceUserId, out appModules);
            //認証時に保守情報をチェック
            this.VerifyInService(certResult.ServiceUserId);
            // Rejects the contract (115 or 116) before anything is written into the session below.
            ValidateServiceUserAvailable(certResult, serviceUser);

            // サービス認証により取得した情報を設定
            this.Session.AppId = AppId; // アプリケーションを特定するID
            this.Session.ServiceCertCookie = certResult.CertCookie;
            this.Session.ServiceCertToken = certResult.CertTokenId;
            this.Session.ServiceCertInnerAddress = certResult.CertInnerAddress;
            this.Session.ServiceUserId = certResult.ServiceUserId;
            this.Session.ServiceUserSequence = (int)serviceUser.Sequence;
            // Close time is the local clock plus the server's remaining minutes; for example, a
            // RemainderTime of 30 received at 10:00 gives 10:30.
            this.Session.ServiceCloseTime = DateTime.Now.AddMinutes(certResult.RemainderTime);
            this.Session.AppServerUrl = certResult.ApplicationServiceUrl;
            // ライセンスに対して、モジュール有(API)かどうかの判定を行わない。
            // ローカルアプリの場合は、モジュールなしのライセンスに対して
            //  モジュール有りを指定することが可能
            SetAppLicense(serviceUser, appModules);
            // Per-option licenses are stored under AppId plus OptionId.
            SetAppOptionLicenses(certResult);
            // RSA/WebAPI オプション
            SetOptionLicense(certResult, "RSASecurID");
            string webApiOptionName = "WebAPI";
            // Only the presence of this marker file in the executable's folder is checked; its
            // contents are never read. When it exists, WebAPI is recorded with count 1 and the
            // server is not asked.
            var webApiDisabledFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "WebAPILicenseDisabled");
            if (!File.Exists(webApiDisabledFileName))
            {
                SetOptionLicense(certResult, webApiOptionName);
            }
            else
            {
                this.Session.SetLicense(webApiOptionName, 1);
            }

            // WebAPIの場合、ライセンスチェック
            this.ValidateWebApiLicense();

            // Only SaasException raised while reading the version is rewrapped as code 900; other
            // exceptions leave the method unchanged.
            try
            {
                AppVersionInfo appVersionInfo = GetAppVersionInfo(certResult, serviceUser);
                if (appVersionInfo != null)
                {
                    Session.AppProgramVersion = appVersionInfo.ProgramVersion;
                    Session.AppDataVersion = appVersionInfo.DataVersion;
                }
                // When no row was found, the check falls back on whatever version values the
                // session already holds, and throws 114 if either is empty.
                if (string.IsNullOrEmpty(Session.AppProgramVersion) || string.IsNullOrEmpty(Session.AppDataVersion))
                {
                    string message = "契約ユーザーのアプリケーションバージョンが不明です。";
                    throw new TormetoServiceException(ServiceErrorType.AppNotInitialized, "114", message);
                }
            }
            catch (SaasException)
            {
                string message = "契約ユーザーのアプリケーションバージョンを確認できませんでした。システム領域が作成されていない可能性があります。";
                throw new TormetoServiceException(ServiceErrorType.AppNotInitialized, "900", message);
            }

            // Session dates and limits are set only after every check has passed.
            Session.ServiceCertLastRefreshTime = DateTime.Now;
            Session.ServiceStartDate = serviceUser.StartDate;
            Session.ServiceEndDate = serviceUser.EndDate;
            Session.ContractType = certResult.ContractTypeName;
            Session.MaxStorageSize = certResult.MaxDBSize;

            // もう認証は通したので、 Session を DB へ保存する
            this.Session.DbWriteRequired = true;
            return true;
        }

        /// <summary>
        /// Without modules, one contract is looked up under AppId. With modules, each lookup uses
        /// AppId directly followed by the module name (app "APP" and module "M1" give "APPM1"), and
        /// the results are merged into one record.
        /// </summary>
        private IServiceUserInformation GetServiceUser(string serviceUserId, out Dictionary<string, IServiceUserInformation> appModules)
        {
            IServiceUserInformation ret = null;
            appModules = null;
            try
            {
                if (!this.IsModuleRequired)
                {
                    // GetServiceUserCore returns a built object or throws, so a missing contract
                    // surfaces as an exception here, not as null.
                    ret = GetServiceUserCore(serviceUserId, AppId);
                }
                else
                {
                    appModules = new Dictionary<string, IServiceUserInformation>();
                    // 以下のようにモジュール毎に認証サービスへのアクセスが必要
                    // アプリケーション.モジュール毎に契約が必要（AppIdModuleNameに契約が必要で、DBにアクセス）
                    foreach (string moduleName in this.ModuleNames)
                    {
                        // Plain concatenation with no separator, matching the option names built
                        // in SetAppOptionLicenses.
                        string appNameModuleName = string.Format("{0}{1}", this.AppId, moduleName);
                        IServiceUserInformation moduleUser = 
                            GetServiceUserCore(serviceUserId, appNameModuleName);

                        if (moduleUser != null)
                        {
                            appModules[moduleName] = moduleUser;
                            // The first module found is cloned to become the merged record; its
                            // validity and dates are then overwritten by the aggregates below.
                            if (ret == null)
                            {
                                ret = moduleUser.Clone() as IServiceUserInformation;
                            }
                        }
                    }
                    if (ret != null && 0 < appModules.Count)
                    {
                        // One valid module is enough to mark the merged record valid; otherwise it
                        // keeps the first module's value.
                        if (appModules.Values.Any(m => m.ServiceValid == ServiceValid.Valid))
                        {
                            // グループ契約の場合保守の日付のコントロールができていないので
                            // どれか1つが有効なときは常に有効にしてみる
                            ret.ServiceValid = ServiceValid.Valid;
                        }
                        if (appModules.Values.Any(m => m.ServiceAppValid == ServiceValid.Valid))
                        {
                            // グループ契約の場合保守の日付のコントロールができていないので
                            // どれか1つが有効なときは常に有効にしてみる
                            ret.ServiceAppValid = ServiceValid.Valid;
                        }
                        // The earliest start date of all modules becomes the merged start.
                        ret.StartDate = appModules.Values.Min(m => m.StartDate);

                        // An EndDate of 0 means open-ended, so it is mapped to int.MaxValue to win
                        // Max and is mapped back to 0 afterwards; ends of 100 and 0 give 0, while
                        // ends of 100 and 200 give 200.
                        ret.EndDate = appModules.Values.Max(m => m.EndDate == 0 ? int.MaxValue : m.EndDate);
                        if (ret.EndDate == int.MaxValue)
                        {
                            ret.EndDate = 0;
                        }
                    }
                }
            }
            catch (TormetoServiceException)
            {
                throw;
            }

            return ret;
        }

        /// <summary>
        /// Fails with 115 when either validity flag is exactly Invalid; any other value passes.
        /// Fails with 116 when the certification date is before the start or after the end, where
        /// an empty date means no bound and dates equal to a bound are accepted.
        /// </summary>
        private static void ValidateServiceUserAvailable(
            ICertResult certResult, IServiceUserInformation serviceUser)
        {
            if (serviceUser.ServiceValid == ServiceValid.Invalid || serviceUser.ServiceAppValid == ServiceValid.Invalid)
            {
                string message = "このアプリケーションのサービスは、現在利用することができません。";
                throw new TormetoServiceException(
                    ServiceErrorType.AppNotAvailable,
                    "115",
                    message
                );
            }

            // All three are cast to IntDate so that comparison and the Empty check use that type's
            // rules.
            IntDate certDate = (IntDate)certResult.CertDate;
            IntDate startDate = (IntDate)serviceUser.StartDate;
            IntDate endDate = (IntDate)serviceUser.EndDate;
            if ((startDate != IntDate.Empty && certDate < startDate)
                || (endDate != IntDate.Empty && endDate < certDate))
            {
                string message = "このアプリケーションのサービスは、現在利用可能な契約期間ではありません。";
                throw new TormetoServiceException(
                    ServiceErrorType.AppNotAvailable,
                    "116",
                    message
                );
            }
        }

        /// <summary>
        /// Collects the global option templates plus the templates of each licensed module, skips
        /// those with an empty OptionId, and records one license per remaining template under AppId
        /// followed by OptionId.
        /// </summary>
        private void SetAppOptionLicenses(ICertResult certResult)
        {
            List<BECommonOptionLicenseTemplate> optionTemplates = new List<BECommonOptionLicenseTemplate>();
            optionTemplates.AddRange(BECommonEditionInfo.OptionLicenseTemplates);
            if (this.ModuleNames != null)
            {
                foreach (string moduleName in this.ModuleNames)
                {
                    List<BECommonOptionLicenseTemplate> moduleOptions;
                    // A module with no template entry adds nothing; it is not an error.
                    if (BECommonEditionInfo.ModuleOptionLicenseTemplates.TryGetValue(moduleName, out moduleOptions))
                    {
                        optionTemplates.AddRange(moduleOptions);
                    }
                }
            }

            foreach (BECommonOptionLicenseTemplate option in optionTemplates.Where(x=>!string.IsNullOrEmpty(x.OptionId)))
            {
                string optionName = string.Format("{0}{1}", AppId, option.OptionId);
                SetOptionLicense(certResult, optionName, option.LicenseTemplate);
            }
        }

        /// <summary>
        /// Builds an in-memory SaaS edition with a null license by default, fills it from the
        /// contract, validates it, and stores the resulting CAL count under the empty license type.
        /// </summary>
        private void SetAppLicense(IServiceUserInformation serviceUser, Dictionary<string, IServiceUserInformation> appModules)
        {
            int calCount = 0;
            // ライセンスに対して、モジュール有(API)かどうかの判定を行わない。
            // ローカルアプリの場合は、モジュールなしのライセンスに対して
            //  モジュール有りを指定することが可能
            BECommonEditionInfo adonisEdition = new BECommonEditionInfo
            {
                AppId = this.AppId,
                AppAlias = "SaaS",
                Options = string.Empty,
                License = BECommonEditionInfo.NullLicense
            };

            // Without modules, the contract's key is used only when ServiceAppValid is Valid;
            // otherwise NullLicense stays.
            if (!IsModuleRequired)
            {
                if (serviceUser.ServiceAppValid == ServiceValid.Valid)
                {
                    adonisEdition.License = serviceUser.LicenseKey;
                }
            }
            else
            {
                // モジュールのため
                adonisEdition.Options = "ModuleRequired";
                // Only modules that have a contract in appModules and are Valid are added; others
                // are left out rather than added as invalid.
                foreach (string moduleName in this.ModuleNames)
                {
                    IServiceUserInformation module;
                    if (appModules.TryGetValue(moduleName, out module)
                        && module.ServiceAppValid == ServiceValid.Valid)
                    {
                        BECommonModuleInfo moduleInfo = new BECommonModuleInfo
                        {
                            AppId = adonisEdition.AppId,
                            AppAlias = adonisEdition.AppAlias,
                            ModuleName = moduleName,
                            License = module.LicenseKey
                        };
                        adonisEdition.Modules.Add(moduleInfo);
                    }
                }
            }

            // Validation runs before the status override, so one valid module forces the whole
            // edition to Valid before its CAL count is calculated.
            adonisEdition.ValidateLicense();
            if (adonisEdition.Modules.Any(x => x.Status == EditionStatus.Valid))
            {
                adonisEdition.Status = EditionStatus.Valid;
            }

            calCount = adonisEdition.CalculateCalCount();
            this.Session.SetLicense(string.Empty, calCount);
        }

        /// <summary>
        /// Records one option's CAL count in the session. The count is null when the option's
        /// contract is not Valid, 0 when it is valid but outside its dates, the evaluator's count
        /// when both the template and the license key are non-empty, and 1 otherwise.
        /// </summary>
        private void SetOptionLicense(ICertResult certResult, string optionName, string licenseTemplate = null)
        {
            // WebAPIの場合、RSA/WebAPIの場合ライセンスのテンプレートがnullとなる
            if (licenseTemplate == null && optionName != "RSASecurID" && optionName != "WebAPI")
            {
                throw new ArgumentException("組み込みのオプションサービス以外は、ライセンスキーのテンプレートを指定する必要があります。");
            }

            IServiceUserInformation serviceUser = GetServiceUserCore(certResult.ServiceUserId, optionName);
            // A null result records nothing for the option.
            if (serviceUser == null)
            {
                return;
            }

            int? calCount = null;
            if (serviceUser.ServiceAppValid == ServiceValid.Valid)
            {
                // 契約日のチェック
                bool optionIsValid = true;
                // Same inclusive date rule as ValidateServiceUserAvailable: empty bounds are
                // ignored and equal dates pass.
                if ((IntDate)serviceUser.StartDate != IntDate.Empty && certResult.CertDate < serviceUser.StartDate)
                {
                    optionIsValid = false;
                }
                if ((IntDate)serviceUser.EndDate != IntDate.Empty && serviceUser.EndDate < certResult.CertDate)
                {
                    optionIsValid = false;
                }

                if (optionIsValid)
                {
                    // RSA/WebAPI オプションの場合、NumOfConcurrentUserが無い（契約できない）
                    // ので、常に課金しない
                    if (!string.IsNullOrEmpty(licenseTemplate) && !string.IsNullOrEmpty(serviceUser.LicenseKey))
                    {
                        // The template interprets the contract's license key to produce the
                        // concurrent-user count.
                        calCount = (new LicenseKeyEvaluator(licenseTemplate)).CalculateCalCount(serviceUser.LicenseKey);
                    }
                    else
                    {
                        calCount = 1;
                    }
                }
                else
                {
                    calCount = 0;
                }
            }

            // Passing null still calls SetLicense, so an option with an invalid contract is
            // recorded with no count rather than skipped.
            this.Session.SetLicense(optionName, calCount);
        }

        /// <summary>
        /// Enforced only when the session's client type is exactly "WebApi" (case-sensitive); such
        /// a client then needs a "WebAPI" license entry with a value of at least 1, or it gets code
        /// 117.
        /// </summary>
        private void ValidateWebApiLicense()
        {
            // WebAPIからのアクセス以外はチェックをしないので終了
            // ただし,既存のソリューションが対応が無い状態で更新をしてしまうと
            // WebAPIの許諾がないとして、エラーになる可能性があるため注意が必要です。
            if (this.Session.ServiceClientType != "WebApi")
            {
                return;
            }
            var licenseType = "WebAPI";
            WebServiceLicense license = this.Session.Licenses.FirstOrDefault(x => x.Type == licenseType);
            // A null count, set when the WebAPI contract is not Valid, fails the same way as a
            // missing entry.
            if (license == null || !license.Value.HasValue || license.Value.Value < 1)
            {
                string message = "WebAPI サービスは有効化されていません。";
                throw new TormetoServiceException(
                    ServiceErrorType.AppNotAvailable,
                    "117",
                    message
                );
            }
        }

        /// <summary>
        /// ID and password take precedence over the cookie, and the password becomes empty when
        /// null. An existing certification token is sent so the server can tie the new login to it.
        /// Application details, the first adapter's MAC address and the client IP are added when
        /// available.
        /// </summary>
        private Dictionary<string, string> MakeCertParameters()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("partner", "TORMETO");
            if (!string.IsNullOrEmpty(this.ServiceId))
            {
                parameters.Add("id", this.ServiceId);
                parameters.Add("pass", this.ServicePassword ?? string.Empty);
            }
            else if (!string.IsNullOrEmpty(this.Session.ServiceCertCookie))
            {
                parameters.Add("cookie", this.Session.ServiceCertCookie);
            }
            else
            {
                string message = "サービス認証において認証情報が設定されていません。";
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidOperation,
                    "102",
                    message
                );
            }

            if (!string.IsNullOrEmpty(this.Session.ServiceCertToken))
            {
                parameters.Add("certtokenid", this.Session.ServiceCertToken);
            }

            string appDetail = string.Empty;
            if (VersionSettings.Exists())
            {
                VersionSettings versionInfo = VersionSettings.FromFile();
                // For example, AppId "A1", AppName "N", versions 1, 2, build 3 and patch "04" give
                // "[A1]N 1-2(Build.3 Patch.04)".
                appDetail = string.Format("[{0}]{1} {2}-{3}(Build.{4} Patch.{5})",
                    AppId, AppName,
                    versionInfo.PublicVersion, versionInfo.PublicRevision,
                    versionInfo.PublicBuild, versionInfo.FormattedUpdatePatch);
            }
            else
            {
                appDetail = string.Format("[{0}]{1}", AppId, AppName);
            }
            if (!string.IsNullOrEmpty(appDetail))
            {
                parameters.Add("appdetail", appDetail);
            }

            string macAddress = GetMacAddress();
            if (!string.IsNullOrEmpty(macAddress))
            {
                parameters.Add("macaddress", macAddress);
            }

            if (!string.IsNullOrEmpty(Session.ClientIPAddress))
            {
                // The value sent under "machinename" is the session's client IP address.
                parameters.Add("machinename", this.Session.ClientIPAddress);
            }

            return parameters;
        }

        /// <summary>
        /// Takes whatever adapter the OS lists first, which can be any adapter type.
        /// PhysicalAddress.ToString yields hex digits without separators, and an empty string for
        /// an adapter with no address.
        /// </summary>
        private static string GetMacAddress()
        {
            string macAddress = null;
            NetworkInterface firstAdapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault();
            if (firstAdapter != null)
            {
                macAddress = firstAdapter.GetPhysicalAddress().ToString();
            }

            return macAddress;
        }

        /// <summary>
        /// 取得したデータベースセッションを使い、サービス認証を終了する。
        /// </summary>
        public void Finish()
        {
            // Does nothing without a token. The finally block clears the token and inner address
            // even when logout throws, so a second Finish is a no-op.
            if (this.Session != null && !string.IsNullOrEmpty(this.Session.ServiceCertToken))
            {
                try
                {
                    FinishCore(this.Session.ServiceCertToken);
                }
                finally
                {
                    this.Session.ServiceCertToken = null;
                    this.Session.ServiceCertInnerAddress = null;
                }
            }
        }

        /// <summary>
        /// Clears the session's service state before logging in. For cookie logins, the data-center
        /// type comes from the remembered input ID or the value already in the session, and it
        /// fails with 103 when neither provides it. For ID logins, it stores the ID and derives the
        /// type from it. It then resolves the server URL, failing with 109 when there is none.
        /// </summary>
        internal ICertResult CertifyCore(Dictionary<string, string> parameters)
        {
            this.Session.ClearServiceState();

            // クッキー認証の場合であっても自動ログインからの認証の場合には認証情報が
            // POSTデータで渡される
            if (parameters.ContainsKey("cookie"))
            {
                if (!string.IsNullOrEmpty(this.Session.ServiceCertInputId))
                {
                    this.Session.ServiceDCType = GetDcTypeFromId(this.Session.ServiceCertInputId);
                }

                if (string.IsNullOrEmpty(this.Session.ServiceDCType))
                {
                    throw new TormetoServiceException(
                        ServiceErrorType.CookieExpired,
                        "103",
                        null
                    );
                }
            }

            if (parameters.ContainsKey("id"))
            {
                this.Session.ServiceCertInputId = parameters["id"];
                this.Session.ServiceDCType = GetDcTypeFromId(parameters["id"]);
            }

            string certServiceUrl = GetCertUrl(this.Session.ServiceDCType);
            // The login string is built before the URL check, but no network call happens until
            // the proxy is created.
            string certString = MakeCertString(parameters);
            if (string.IsNullOrEmpty(certServiceUrl))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidUrl,
                    "109",
                    null
                );
            }

            ICertResult result;
            using (CertifyClass proxy = new CertifyClass(certServiceUrl))
            {
                result = null;
                ServiceCallScope(proxy, () =>
                {
                    // The lambda assigns the captured result; if the login throws, nothing is
                    // returned and the proxy is still disposed.
                    result = CertService_Login(proxy, certString);
                });

                return result;
            }
        }

        /// <summary>
        /// When the server reports the session invalid, a new SOAP session is opened and the login
        /// is repeated exactly once with retry set; a second invalid session gives 105. Every
        /// status other than Success throws, with unknown statuses mapped to 105 by the default
        /// branch.
        /// </summary>
        private static ICertResult CertService_Login(CertifyClass proxy, string certString, bool retry = false)
        {
            LoginResult2 loginResult = proxy.login3(null, certString);
            if (loginResult == null)
            {
                throw new TormetoServiceException(
                    ServiceErrorType.CertFailed,
                    "105",
                    null
                );
            }
            if (loginResult.validateSession == false)
            {
                if (retry == false)
                {
                    ServiceInstance.StartProxySession(proxy);
                    return CertService_Login(proxy, certString, /* retry = */ true);
                }
                else
                {
                    throw new TormetoServiceException(
                        ServiceErrorType.CertFailed,
                        "105",
                        null
                    );
                }
            }
            switch (loginResult.status)
            {
                case LoginStatus.CookieExpired: // CertStatus 約款が簡慮されていませんで、ログインしなかった
                    throw new TormetoServiceException(
                        ServiceErrorType.CookieExpired,
                        "103",
                        null
                    );
                case LoginStatus.UseOverTime: // CertStatus 保守時間内で、ログインしなかった
                    throw new TormetoServiceException(
                        ServiceErrorType.UseOverTime,
                        "106",
                        null
                    );
                case LoginStatus.UserNotFound: // CertStatus ユーザーが存在しないのでログインする事ができなかった
                    throw new TormetoServiceException(
                        ServiceErrorType.UserNotFound,
                        "107",
                        null
                    );
                case LoginStatus.OutOfService: // CertStatus サービス時間が終了していたので、ログインしなかった
                    throw new TormetoServiceException(
                        ServiceErrorType.OutOfService,
                        "108",
                        null
                    );
                default: // Error 認証時に失敗
                    throw new TormetoServiceException(
                        ServiceErrorType.CertFailed,
                        "105",
                        null
                    );
                case LoginStatus.Success: // Success 認証が成功した
                    return new CertResult(loginResult);
            }
        }

        /// <summary>
        /// Lowercases each key and joins the pairs as key=value with commas; for example, partner
        /// P, id 123 and pass x give "partner=P,id=123,pass=x". Values are inserted as-is.
        /// </summary>
        private static string MakeCertString(Dictionary<string, string> parameters)
        {
            List<string> certStringParameters = new List<string>();
            foreach (KeyValuePair<string, string> pair in parameters)
            {
                certStringParameters.Add(string.Format("{0}={1}", pair.Key.ToLower(), pair.Value));
            }
            return string.Join(",", certStringParameters.ToArray());
        }

        /// <summary>
        /// Validates the URL (109) and user ID (110), then within one SOAP session confirms the
        /// service user and fetches the application row for appId; the returned information is
        /// built only from that row.
        /// </summary>
        internal IServiceUserInformation GetServiceUserCore(string serviceUserId, string appId)
        {
            ServiceUserInformation serviceUser;

            string certServiceUrl = GetCertUrl(Session.ServiceDCType);
            if (string.IsNullOrEmpty(certServiceUrl))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidUrl,
                    "109",
                    null
                );
            }
            if (string.IsNullOrEmpty(serviceUserId))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidId,
                    "110",
                    null
                );
            }

            using (CertifyClass proxy = new CertifyClass(certServiceUrl))
            {
                serviceUser = null;

                ServiceCallScope(proxy, () =>
                {
                    // The return value is discarded; the call exists to throw 107 when the user is
                    // missing or the returned ID differs.
                    CertService_GetServiceUser(proxy, serviceUserId);
                    ServiceApp2 serviceApp = CertService_GetServiceApp(proxy, serviceUserId, appId);

                    serviceUser = new ServiceUserInformation();
                    serviceUser.Initialize(serviceApp);
                });

                return serviceUser;
            }
        }

        /// <summary>
        /// Uses the same single retry on an invalid session as the login; the returned ID must
        /// equal the requested one exactly (ordinal), or the call fails with 107.
        /// </summary>
        private static ServiceUser CertService_GetServiceUser(
            CertifyClass proxy, string serviceUserId, bool retry = false)
        {
            GetServiceUserResult result = proxy.getServiceUser(null, serviceUserId);
            if (result == null)
            {
                throw new TormetoServiceException(
                        ServiceErrorType.UserNotFound,
                        "107",
                        null
                    );
            }
            if (result.validateSession == false)
            {
                if (retry == false)
                {
                    StartProxySession(proxy);
                    return CertService_GetServiceUser(proxy, serviceUserId, /* retry = */ true);
                }
                else
                {
                    throw new TormetoServiceException(
                        ServiceErrorType.UserNotFound,
                        "107",
                        null
                    );
                }
            }

            ServiceUser serviceUser = result.serviceUser;
            // IDは最初と同じはず
            if (serviceUser == null || serviceUser.serviceuserid != serviceUserId)
            {
                throw new TormetoServiceException(
                        ServiceErrorType.UserNotFound,
                        "107",
                        null
                    );
            }

            return serviceUser;
        }

        /// <summary>
        /// Same retry pattern as above. Every failure, including a mismatched app id, is reported
        /// as AppNotAvailable with code 107.
        /// </summary>
        private static ServiceApp2 CertService_GetServiceApp(
            CertifyClass proxy, string serviceUserId, string appId, bool retry = false)
        {
            GetServiceApp2Result result = proxy.getServiceApp2(null, serviceUserId, appId);
            if (result == null)
            {
                throw new TormetoServiceException(
                        ServiceErrorType.AppNotAvailable,
                        "107",
                        null
                    );
            }
            if (result.validateSession == false)
            {
                if (retry == false)
                {
                    StartProxySession(proxy);
                    return CertService_GetServiceApp(proxy, serviceUserId, appId, /* retry = */ true);
                }
                else
                {
                    throw new TormetoServiceException(
                        ServiceErrorType.AppNotAvailable,
                        "107",
                        null
                    );
                }
            }

            ServiceApp2 serviceApp = result.serviceApp2;
            // IDは最初と同じはず
            if (serviceApp == null || serviceApp.appid == null || serviceApp.appid.Trim() != appId)
            {
                throw new TormetoServiceException(
                        ServiceErrorType.AppNotAvailable,
                        "107",
                        null
                    );
            }

            return serviceApp;
        }

        /// <summary>
        /// Logout uses the same URL lookup as login; the status and result flags it returns are
        /// ignored, so only transport or session-start errors reach the caller.
        /// </summary>
        internal void FinishCore(string certToken)
        {
            string certServiceUrl = GetCertUrl(Session.ServiceDCType);
            if (string.IsNullOrEmpty(certServiceUrl))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidUrl,
                    "109",
                    null
                );
            }

            using (CertifyClass proxy = new CertifyClass(certServiceUrl))
            {
                ServiceCallScope(proxy, () =>
                {
                    CertService_Logout(proxy, certToken);
                });
            }
        }

        private static void CertService_Logout(CertifyClass proxy, string certToken)
        {
            int logoutStatus;
            bool result;
            proxy.logout(null, certToken, out logoutStatus, out result);
        }

        /// <summary>
        /// Checks the URL and user ID the same way as GetServiceUserCore, then asks the server
        /// whether the app is available, which throws unless the status is 1.
        /// </summary>
        internal void CheckAppAvailable(string serviceUserId)
        {
            string certServiceUrl = GetCertUrl(Session.ServiceDCType);
            if (string.IsNullOrEmpty(certServiceUrl))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidUrl,
                    "109",
                    null
                );
            }

            if (string.IsNullOrEmpty(serviceUserId))
            {
                throw new TormetoServiceException(
                    ServiceErrorType.InvalidId,
                    "110",
                    null
                );
            }

            using (CertifyClass proxy = new CertifyClass(certServiceUrl))
            {
                ServiceCallScope(proxy, () =>
                {
                    CertService_CheckAppAvailable(proxy, serviceUserId);
                });
            }
        }

        private static void CertService_CheckAppAvailable(
            CertifyClass proxy, string serviceUserId, bool retry = false)
        {

            CheckAppAvailableResult result = null;
            // The timeout is shortened only for this call and restored in finally, so the proxy's
            // normal timeout applies again even after an exception.
            int originalTimeout = proxy.Timeout;
            try
            {
                // なぜか知らないがこのメソッドだけタイムアウトする。
                // 認証サービス側の DB の接続文字列にミスがあった結果、
                // 接続先が見つけられないことによるタイムアウトのようなので
                //  適当に短くしておく
                proxy.Timeout = 10000;  // 10秒待ち
                result = proxy.checkAppAvailable(null, serviceUserId);
            }
            finally
            {
                proxy.Timeout = originalTimeout;
            }
            if (result == null)
            {
                throw new TormetoServiceException(
                    ServiceErrorType.AppOutOfService,
                    "112",
                    null
                );
            }
            if (result.validateSession == false)
            {
                if (retry == false)
                {
                    StartProxySession(proxy);
                    // The retry's own failures propagate; on success the outer call returns
                    // without reading the first result's status.
                    CertService_CheckAppAvailable(proxy, serviceUserId, /* retry = */ true);
                    return;
                }
                else
                {
                    throw new TormetoServiceException(
                        ServiceErrorType.AppOutOfService,
                        "112",
                        null
                    );
                }
            }

            // Status 1 returns normally; 4 maps to maintenance (113), 5 to user not found (107),
            // and every other value to 112.
            switch (result.status)
            {
                case 4:
                    throw new TormetoServiceException(
                        ServiceErrorType.MaintenanceTime,
                        "113",
                        null
                    );
                case 5:
                    throw new TormetoServiceException(
                        ServiceErrorType.UserNotFound,
                        "107",
                        null
                    );
                default:
                    throw new TormetoServiceException(
                        ServiceErrorType.AppOutOfService,
                        "112",
                        null
                    );
                case 1:
                    return;
            }
        }

        /// <summary>
        /// Opens a new SOAP session before each action, so every call chain starts with one, and
        /// translates WebException and SoapException into code 108 carrying their message. Other
        /// exceptions, including the TormetoServiceExceptions thrown by the CertService_ helpers,
        /// propagate as they are.
        /// </summary>
        private static void ServiceCallScope(CertifyClass proxy, Action invokeService)
        {
            try
            {
                StartProxySession(proxy);
                invokeService.Invoke();
            }
            catch (WebException exception)
            {
                throw new TormetoServiceException(
                    ServiceErrorType.ServiceNotFound,
                    "108",
                    exception.Message
                );
            }
            catch (SoapException exception)
            {
                throw new TormetoServiceException(
                    ServiceErrorType.ServiceNotFound,
                    "108",
                    exception.Message
                );
            }
        }

        /// <summary>
        /// Any failure, whatever its type, becomes code 108 with a header line followed by the
        /// original message; the proxy's timeout is restored in finally on both paths.
        /// </summary>
        private static void StartProxySession(CertifyClass proxy)
        {
            int originalTimeout = proxy.Timeout;
            try
            {
                // なぜか知らないがこのメソッドだけタイムアウトする。
                // 認証サービス側の DB の接続文字列にミスがあった結果、
                // 接続先が見つけられないことによるタイムアウトのようなので
                //  適当に短くしておく
                proxy.Timeout = 10000;  // 10秒
                proxy.startSession();
            }
            catch (Exception exception)
            {
                StringBuilder detail = new StringBuilder();
                string originalMessage = exception.Message;
                detail.AppendLine("SOAPセッションの開始に失敗しました。");
                detail.Append(originalMessage);
                throw new TormetoServiceException(
                    ServiceErrorType.OutOfService,
                    "108",
                    detail.ToString()
                );
            }
            finally
            {
                proxy.Timeout = originalTimeout;
            }
        }

        /// <summary>
        /// The ID must be longer than two characters and start with two digits, or it fails with
        /// 104. A trailing zero digit is dropped, so "10..." gives "1" and "11..." gives "11". The
        /// type is accepted only when its SCertUrl key resolves to an http URL, and fails with 111
        /// otherwise.
        /// </summary>
        private string GetDcTypeFromId(string serviceId)
        {
            int dcDigits = 2;
            if (string.IsNullOrEmpty(serviceId)) { throw new TormetoServiceException(ServiceErrorType.CertFailed, "104", null); }
            // char.IsDigit also accepts non-ASCII decimal digits, so those pass this check too.
            if (serviceId.Length <= dcDigits || !serviceId.Substring(0, dcDigits).All(c => char.IsDigit(c))) { throw new TormetoServiceException(ServiceErrorType.CertFailed, "104", null); }
            string dcType = serviceId.Substring(0, dcDigits);
            // 下一桁が 0 の場合
            if (dcType.EndsWith("0", StringComparison.Ordinal))
            {
                dcType = dcType.Substring(0, 1);
            }
            if (string.IsNullOrEmpty(GetCertUrl(dcType)))
            {
                throw new TormetoServiceException(ServiceErrorType.CertFailed, "111", null);
            }

            return dcType;
        }

        /// <summary>
        /// 設定ファイルに書かれている認証サーバーのURLを取得する
        /// </summary>
        public static string GetCertUrl(string dcType)
        {
            //  キーは、SCertUrl{DCType}, {DCType}は末尾の0があれば削除された文字列
            string key = string.Format(CertUrlFormat, dcType);
            // A missing key returns null. A value not starting with "http" (ordinal,
            // case-sensitive) is also turned into null, and an empty value is returned as it is;
            // callers treat all three as missing through IsNullOrEmpty.
            string url = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(url) && !url.StartsWith("http", StringComparison.Ordinal)) { return null; } // あるが http のパスでない.
            return url;
        }

        /// <summary>
        /// Opens a SaaS database connection authenticated with the certification token and reads
        /// the program and data versions for AppId with alias SaaS; it returns null when there is
        /// no row. The customer identity pads the sequence to three digits, so 7 gives "C007" and
        /// 1234 gives "C1234".
        /// </summary>
        internal AppVersionInfo GetAppVersionInfo(ICertResult certResult, IServiceUserInformation serviceUser)
        {
            var builder = new SaasConnectionStringBuilder();

            // new Uri throws when ApplicationServiceUrl is not an absolute URI.
            var uri = new Uri(certResult.ApplicationServiceUrl);
            builder.Host = $"{uri.AbsoluteUri}";     // SaaS
            builder.Database = serviceUser.SystemAreaName;      // どのDBかも常に指定 (WsrvのDBにもクラウドサーバ証明書でアクセスするとき、C000固定でアクセスしないと、DB特定できない)
            builder.CertToken = certResult.CertTokenId;   // 認証トークン指定で、Wsrv4.5の認証として処理
            builder.CertInnerAddress = certResult.CertInnerAddress;
            builder.CustomerIdentity = $"C{serviceUser.Sequence:D3}";     // ユーザー識別子 (System.DBに問い合わせて，ユーザーId指定相当 (省略したとき，UserId=0)  

            using (IDbConnection connection = new SaasConnection(builder.ToString()))
            {
                connection.Open();

                using (IDbCommand command = connection.CreateCommand())
                {
                    // Single quotes are doubled before being embedded in the SQL literal, so O'X
                    // becomes O''X; a null AppId becomes an empty string.
                    string escapedAppId = (AppId ?? string.Empty).Replace("'", "''");
                    command.CommandText = $"SELECT ProgramVersion, DataVersion FROM Common_App_SystemInfo WHERE AppId = '{escapedAppId}' AND Alias = 'SaaS'";
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Only the first row is read; any further rows are ignored.
                            return new AppVersionInfo()
                            {
                                ProgramVersion = reader.IsDBNull(0) ? null : reader.GetString(0).Trim(),
                                DataVersion = reader.IsDBNull(1) ? null : reader.GetString(1).Trim()
                            };
                        }
                    }
                }
            }
            return null;
        }

        // 認証時に保守情報をチェック
        private void VerifyInService(string serviceUserId)
        {
            // The maintenance endpoint is derived from the same certification URL as the SOAP
            // calls.
            var serviceUtilServiceEndpoint = GetCertUrl(Session.ServiceDCType);
            // Blocks on the async call. The awaits inside use ConfigureAwait(false), so they do
            // not need to resume on the blocked caller's context.
            List<MaintenanceSchedule> schedules = GetServiceMaintenancesAsync(serviceUtilServiceEndpoint, serviceUserId).GetAwaiter().GetResult();
            schedules.Sort((m1, m2) => (m1.StartDateTime < m2.StartDateTime) ? -1 : (m1.StartDateTime > m2.StartDateTime) ? 1 : 0);
            DateTime now = DateTime.Now;
            // Picks the earliest window that requires the app to close and has not yet ended;
            // windows already over are skipped.
            MaintenanceSchedule schedule = schedules.FirstOrDefault(mainte => mainte.NeedAppClose && mainte.EndDateTime > now);
            if (schedule == null)
            {
                return;
            }
            if (now >= schedule.StartDateTime)
            {
                // Being inside the window rejects certification with 106.
                throw new TormetoServiceException(ServiceErrorType.UseOverTime, "106", (string)null);
            }
            // Minutes until the window starts, truncated, plus one; for example, 59.5 minutes
            // gives 60, and the session keeps the smaller of this and its current interval.
            int refreshInterval = (int)(schedule.StartDateTime - now).TotalMinutes + 1;
            Session.ServiceCertRefreshInterval = Math.Min(Session.ServiceCertRefreshInterval, refreshInterval);
        }

        /// <summary>
        /// Rewrites the certification URL into the schedule endpoint: the path must contain
        /// "/TormetoCertService/", and everything up to the last occurrence is kept before
        /// "servicemaintenance/Schedule" is appended. A path of "/x/TormetoCertService/a.asmx"
        /// becomes "/x/TormetoCertService/servicemaintenance/Schedule", with serviceuserid as the
        /// query.
        /// </summary>
        private static async Task<List<MaintenanceSchedule>> GetServiceMaintenancesAsync(string certServiceUrl, string serviceUserId)
        {
            try
            {
                var builder = new UriBuilder(certServiceUrl);
                var nameValues = HttpUtility.ParseQueryString(String.Empty);
                nameValues.Add("serviceuserid", serviceUserId);
                var matchResult = Regex.Match(builder.Path, ".*/TormetoCertService/");
                if (!matchResult.Success)
                {
                    throw new System.InvalidOperationException("想定外のURLです。");
                }
                builder.Path = matchResult.Value + "servicemaintenance/Schedule";
                builder.Query = nameValues.ToString();
                var targetUri = builder.Uri;

                var client = HttpClientCreator.CreateHttpClient(targetUri);
                var response = await client.GetAsync(targetUri).ConfigureAwait(continueOnCapturedContext: false);
                // A JSON body is required, with either a positive length or a chunked transfer; a
                // missing length compares as false, so an unchunked response without a length
                // falls through to the unexpected-response error.
                if (response.Content.Headers.ContentType?.MediaType == "application/json"
                    && (response.Content.Headers.ContentLength > 0 || response.Headers.TransferEncodingChunked == true))
                {
                    var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Only a 200 response is deserialized as the schedule list.
                        return JsonConvert.DeserializeObject<List<MaintenanceSchedule>>(jsonString);
                    }
                    else
                    {
                        try
                        {
                            // Other statuses carry an error object whose code, message and
                            // detailmessage become the exception; missing fields become null.
                            JObject obj = JObject.Parse(jsonString);
                            string code = obj["code"]?.ToString();
                            string message = obj["message"]?.ToString();
                            string detailmessage = obj["detailmessage"]?.ToString();
                            throw new TormetoServiceException(ServiceErrorType.InvalidServiceMaintenanceSchdule,
                                code, message + System.Environment.NewLine + detailmessage);
                        }
                        catch (JsonException ex)
                        {
                            // A non-JSON error body is reported with the parse exception as its
                            // cause.
                            throw new TormetoServiceException(ServiceErrorType.InvalidServiceMaintenanceSchdule, ex);
                        }
                    }
                }
                throw new TormetoServiceException(ServiceErrorType.InvalidServiceMaintenanceSchdule,
                    "想定外の応答です。" + System.Environment.NewLine + response.StatusCode.ToString());
            }
            catch (System.InvalidOperationException ex)
            {
                // Catches every InvalidOperationException raised in the try, not only the explicit
                // one above, and reports it as an invalid-URL error.
                throw new TormetoServiceException(ServiceErrorType.ServiceMaintenanceSchduleInvalidUrl, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new TormetoServiceException(ServiceErrorType.ServiceMaintenanceSchduleNotFound, ex);
            }
            catch (TaskCanceledException ex)
            {
                // A TaskCanceledException from HttpClient, as raised on a timeout, is reported the
                // same way as an unreachable server.
                throw new TormetoServiceException(ServiceErrorType.ServiceMaintenanceSchduleNotFound, ex);
            }
        }
    }
}
