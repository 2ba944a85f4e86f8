/*
 * Persists the outcome of a trial application or certification as key/value pairs in INI files
 * under TargetDirectory, with one file per section, and reads them back as typed properties. Every
 * value accessor goes through GetSettingValue or SetSettingValue. These resolve a section name
 * (Service, the AppId, or RSASecurID) to a lazily created IniFileSource of the same name, and
 * apply TripleDES through Encrypt and Decrypt when encryption is required. The
 * ICertClientSessionInternal methods SetCertResult, SetAppInfo, SetOptionInfo and
 * SetRSASecurIdInfo write a whole result at once through the private setters, and the typed
 * getters parse those values later. GetCertServiceUrl chooses which registry key supplies the
 * certification server URL and caches that choice in the shared settings object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using TORMETO.BaseFramework;
using TORMETO.BaseFramework.PInvoke;
using TORMETO.Services.Certify;

namespace TORMETO.Services
{
    /// <summary>
    /// 認証クライアントセッションクラスです。
    /// </summary>
    /// <remarks>
    /// 試用申込・認証取得の結果生成される INI ファイルを制御するクラスです。
    /// </remarks>
    public class CertClientSession : ICertClientSession, ICertClientSessionInternal
    {
        /// <summary>
        /// Section name of the Service values. GetCertResult also uses it as the file base name, so
        /// these values live in Service.ini.
        /// </summary>
        internal const string ServiceName = "Service";
        /// <summary>
        /// Section name and file base name for the RSA SecurID values, so they live in
        /// RSASecurID.ini, apart from the application section.
        /// </summary>
        internal const string RSASecurIdName = "RSASecurID";

        /// <summary>
        /// Cache of INI file objects keyed by section name. GetCertResult fills it lazily under a
        /// lock, so each section has one IniFileSource for the life of the session.
        /// </summary>
        private readonly Dictionary<string, IniFileSource> m_CertResults = new Dictionary<string, IniFileSource>();
        /// <summary>
        /// Holds the chosen certification URL type. SetupCertUrlType writes it once, and
        /// GetCertServiceUrl reads it on every call.
        /// </summary>
        private readonly SharedIniFileSource m_AppSharedSetting = new SharedIniFileSource();
        /// <summary>
        /// Source of certification server URLs, looked up by server type and by URL type key
        /// (CertUrl or SCertUrl).
        /// </summary>
        private readonly RegistrySource m_RegistrySetting = new RegistrySource();

        /// <summary>
        /// 認証クライアントセッションクラスのコンストラクタです。（CSV通信対応用）
        /// <para>別Thread 動作用でmembervariable設定値が変更される心配が無い。</para>
        /// </summary>
        /// <param name="certResults">Service.ini ファイルを制御する初期化情報<see cref="Dictionary{TKey, TValue}"/>。</param>
        /// <param name="appSharedSetting">App.config 相当の、設定を制御する初期化情報<see cref="SharedIniFileSource"/>。</param>
        /// <param name="registrySetting">レジストリファイルを制御する初期化情報<see cref="RegistrySource"/>。</param>
        internal CertClientSession(Dictionary<string, IniFileSource> certResults, SharedIniFileSource appSharedSetting, RegistrySource registrySetting)
        {
            // The injected dictionary replaces the field's initial empty one. This constructor
            // leaves AppId and TargetDirectory unset, so sections are expected to be present in
            // certResults already.
            m_CertResults = certResults;
            m_AppSharedSetting = appSharedSetting;
            m_RegistrySetting = registrySetting;
        }

        /// <summary>
        /// 認証クライアントセッションクラスのコンストラクタです。
        /// </summary>
        /// <param name="appId">アプリケーション ID。</param>
        /// <param name="targetDirectory">試用申込・認証取得の結果を格納して置く INI ファイルのディレクトリ。</param>
        /// <param name="switchGuid">SaaS ユーザー情報の切り替え UUID。</param>
        internal CertClientSession(string appId, string targetDirectory, Guid switchGuid)
        {
            // AppId names the application section and its file, and every INI file is resolved
            // inside TargetDirectory. Checking the directory here makes a bad path fail at
            // construction, before any read or write.
            if (String.IsNullOrEmpty(appId)) throw new ArgumentNullException("appId");
            if (String.IsNullOrEmpty(targetDirectory)) throw new ArgumentNullException("targetDirectory");
            if (!Directory.Exists(targetDirectory)) throw new DirectoryNotFoundException("SaaS ディレクトリパス '" + targetDirectory + "' は存在しません。");

            // On this path m_CertResults, m_AppSharedSetting and m_RegistrySetting keep their
            // fresh initial instances, so every section is opened from TargetDirectory on first
            // use.
            AppId = appId;
            TargetDirectory = targetDirectory;
            SwitchGuid = switchGuid;
        }

        /// <summary>
        /// SaaS ユーザー情報の切り替え UUID を取得します。
        /// </summary>
        public Guid SwitchGuid { get; }

        /// <summary>
        /// アプリケーション ID を取得します。
        /// </summary>
        public string AppId { get; }

        /// <summary>
        /// 試用申込・認証取得の結果を格納して置く INI ファイルの保存ディレクトリを取得します。
        /// </summary>
        public string TargetDirectory { get; }

        #region - Service Property -

        /// <summary>
        /// 認証サーバ種別を取得します。
        /// </summary>
        public string DcType => GetServiceValue("DCType", encryptionRequired: true);

        /// <summary>
        /// 認証クッキーを取得します。
        /// </summary>
        public string CertCookie
        {
            get { return GetServiceValue("CertCookie", encryptionRequired: true); }
            private set { SetServiceValue("CertCookie", value, true); }
        }

        /// <summary>
        /// 日付Viewを取得します。(認証パスワードを生成する時に利用した日付）
        /// </summary>
        public int CertDate
        {
            // When the key is missing or empty, GetServiceValue falls back to its null default and
            // int.Parse throws ArgumentNullException. This and the other numeric Service getters
            // therefore need SetCertResult or SetAppInfo to have stored the value first.
            get { return int.Parse(GetServiceValue("CertDate", encryptionRequired: true)); }
            private set { SetServiceValue("CertDate", value.ToString(), true); }
        }

        /// <summary>
        /// アプリケーションユーザーIDを取得します。
        /// </summary>
        /// <remarks>
        /// アプリケーションユーザー ID はこのアプリケーションの取得情報です。
        /// </remarks>
        public string ServiceUserId
        {
            get { return GetServiceValue("ServiceUserID", encryptionRequired: true); }
            private set { SetServiceValue("ServiceUserID", value, true); }
        }

        /// <summary>
        /// アプリケーションサーバーのURLを取得します。
        /// </summary>
        public string AppServiceUrl
        {
            get { return GetServiceValue("AppServerUrl", encryptionRequired: true); }
            private set { SetServiceValue("AppServerUrl", value, true); }
        }

        /// <summary>
        /// SaaS契約ユーザー一意の通番を取得します。
        /// </summary>
        public int Sequence
        {
            get { return int.Parse(GetServiceValue("Sequence", encryptionRequired: true)); }
            private set { SetServiceValue("Sequence", value.ToString(), true); }
        }

        /// <summary>
        /// サービス開始時刻を取得します。
        /// </summary>
        public int ServiceStartTime
        {
            get { return int.Parse(GetServiceValue("ServiceStartTime", encryptionRequired: true)); }
            private set { SetServiceValue("ServiceStartTime", value.ToString(), true); }
        }

        /// <summary>
        /// サービス終了時刻を取得します。
        /// </summary>
        public int ServiceEndTime
        {
            get { return int.Parse(GetServiceValue("ServiceEndTime", encryptionRequired: true)); }
            private set { SetServiceValue("ServiceEndTime", value.ToString(), true); }
        }

        /// <summary>
        /// 契約形態名を取得します。
        /// </summary>
        public string ContractType
        {
            get { return GetServiceValue("ContractType", encryptionRequired: true); }
            private set { SetServiceValue("ContractType", value, true); }
        }

        /// <summary>
        /// 最大データベースサイズ（byte単位）を取得します。
        /// </summary>
        public long MaxStorageSize
        {
            // Stored in bytes. SetCertResult converts from megabytes before writing, and
            // long.Parse reads the value back unchanged.
            get { return long.Parse(GetServiceValue("MaxStorageSize", encryptionRequired: true)); }
            private set { SetServiceValue("MaxStorageSize", value.ToString(), true); }
        }

        /// <summary>
        /// データベース種別名を取得します。
        /// </summary>
        public string DatabaseType
        {
            get { return GetServiceValue("DatabaseType", encryptionRequired: true); }
            private set { SetServiceValue("DatabaseType", value, true); }
        }

        /// <summary>
        /// 契約会社名（担当者名）を取得します。
        /// </summary>
        public string ContractCompany
        {
            // SetAppInfo writes the Base64 form of the user name, which is then encrypted. After
            // decryption this getter returns that Base64 text, not the plain name.
            get { return GetServiceValue("ContractCompany", encryptionRequired: true); }
            private set { SetServiceValue("ContractCompany", value, true); }
        }

        /// <summary>
        /// 認証サービスID。
        /// </summary>
        public string ServiceCertId => GetServiceValue("ServiceCertId"); // 更新は ICertClientSessionInternal で行う

        /// <summary>
        /// Explicit interface setter, so only code holding ICertClientSessionInternal can write the
        /// value. It encrypts to match the public getter, which decrypts through the default
        /// encryptionRequired of true.
        /// </summary>
        string ICertClientSessionInternal.ServiceCertId
        {
            set { SetServiceValue("ServiceCertId", value, true); }
        }

        /// <summary>
        /// 認証種別。
        /// </summary>
        public string DefaultCertUrlType => GetServiceValue("DefaultCertUrlType", encryptionRequired: false); // 更新は ICertClientSessionInternal で行う

        /// <summary>
        /// Written unencrypted, matching the getter's encryptionRequired of false. SetupCertUrlType
        /// reads this value to choose the URL type when Service.ini exists.
        /// </summary>
        string ICertClientSessionInternal.DefaultCertUrlType
        {
            set { SetServiceValue("DefaultCertUrlType", value, false); }
        }
        #endregion

        #region - Application Property -

        /// <summary>
        /// システム管理者単位の区分を取得します。
        /// </summary>
        public string SystemArea
        {
            get { return GetAppValue("SystemArea", encryptionRequired: true); }
            private set { SetAppValue("SystemArea", value, true); }
        }

        /// <summary>
        /// このアプリケーションの有効／無効判定値を取得します。
        /// </summary>
        public ServiceValid AppValid
        {
            get
            {
                // A missing AppValid falls back to the text of ServiceValid.Invalid before
                // Enum.Parse runs, so an application with no stored flag reads as Invalid instead
                // of throwing.
                string value = GetAppValue("AppValid", ServiceValid.Invalid.ToString(), true);
                return (ServiceValid)Enum.Parse(typeof(ServiceValid), value);
            }
            private set { SetAppValue("AppValid", value.ToString(), true); }
        }

        /// <summary>
        /// 指定されたアプリケーションモジュールの有効／無効判定値を取得します。
        /// </summary>
        /// <param name="module">アプリケーションモジュール名。</param>
        /// <returns></returns>
        public ServiceValid GetModuleValid(string module)
        {
            if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

            // Module flags use keys such as AppValid:<module> in the AppId section. GetOptionValid
            // uses the same AppValid: prefix, and the LicenseKey: and EndDate: keys follow the
            // same pattern, so a module and an option with the same name share one key.
            string value = GetAppValue("AppValid:" + module, ServiceValid.Invalid.ToString(), true);
            return (ServiceValid)Enum.Parse(typeof(ServiceValid), value);
        }

        private void SetModuleValid(string module, ServiceValid value)
        {
            if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

            SetAppValue("AppValid:" + module, value.ToString(), true);
        }

        /// <summary>
        /// 指定されたオプションの有効／無効判定値を取得します。
        /// </summary>
        /// <param name="optionId">オプション ID。</param>
        /// <returns></returns>
        public ServiceValid GetOptionValid(string optionId)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");

            string value = GetAppValue("AppValid:" + optionId, ServiceValid.Invalid.ToString(), true);
            return (ServiceValid)Enum.Parse(typeof(ServiceValid), value);
        }

        private void SetOptionValid(string optionId, ServiceValid value)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");

            SetAppValue("AppValid:" + optionId, value.ToString(), true);
        }

        /// <summary>
        /// このアプリケーションのライセンスキーを取得します。
        /// </summary>
        public string LicenseKey
        {
            get { return GetAppValue("LicenseKey", encryptionRequired: true); }
            private set { SetAppValue("LicenseKey", value, true); }
        }

        /// <summary>
        /// 指定されたアプリケーションモジュールのライセンスキーを取得します。
        /// </summary>
        /// <param name="module">アプリケーションモジュール名。</param>
        /// <returns></returns>
        public string GetModuleLicenseKey(string module)
        {
            if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

            return GetAppValue("LicenseKey:" + module, encryptionRequired: true);
        }

        private void SetModuleLicenseKey(string module, string value)
        {
            if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

            SetAppValue("LicenseKey:" + module, value, true);
        }

        /// <summary>
        /// 指定されたオプションのライセンスキーを取得します。
        /// </summary>
        /// <param name="optionId">オプション ID。</param>
        /// <returns></returns>
        public string GetOptionLicenseKey(string optionId)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");

            return GetAppValue("LicenseKey:" + optionId, encryptionRequired: true);
        }

        private void SetOptionLicenseKey(string optionId, string value)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");

            SetAppValue("LicenseKey:" + optionId, value, true);
        }

        /// <summary>
        /// このアプリケーションの利用期限を取得します。
        /// </summary>
        /// <returns></returns>
        public int EndDate
        {
            // Unlike the Service numbers, a missing EndDate defaults to "0", so the getter returns
            // 0 instead of throwing. The module and option variants behave the same way.
            get { return int.Parse(GetAppValue("EndDate", "0", true)); }
            private set { SetAppValue("EndDate", value.ToString(), true); }
        }

        /// <summary>
        /// 指定されたアプリケーションモジュールの利用期限を取得します。
        /// </summary>
        /// <param name="module">アプリケーションモジュール名。</param>
        /// <returns></returns>
        public int GetModuleEndDate(string module)
        {
            if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

            return int.Parse(GetAppValue("EndDate:" + module, "0", true));
        }

        private void SetModuleEndDate(string module, int value)
        {
            if (String.IsNullOrEmpty(module)) throw new ArgumentNullException("module");

            SetAppValue("EndDate:" + module, value.ToString(), true);
        }

        /// <summary>
        /// 指定されたアプリケーションオプションの利用期限を取得します。
        /// </summary>
        /// <param name="optionId">オプション ID。</param>
        /// <returns></returns>
        public int GetOptionEndDate(string optionId)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");

            return int.Parse(GetAppValue("EndDate:" + optionId, "0", true));
        }

        private void SetOptionEndDate(string optionId, int value)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");

            SetAppValue("EndDate:" + optionId, value.ToString(), true);
        }

        #endregion

        #region - RSASecurID Property -

        /// <summary>
        /// RSA SecurID 認証の有効／無効判定値取得します。
        /// </summary>
        public ServiceValid RSASecurIdValid
        {
            get
            {
                // Reads the RSASecurID section and file directly through GetSettingValue, with the
                // same Invalid fallback as AppValid.
                string value = GetSettingValue(RSASecurIdName, "AppValid", ServiceValid.Invalid.ToString(), encryptionRequired: true);
                return (ServiceValid)Enum.Parse(typeof(ServiceValid), value);
            }

            private set { SetSettingValue(RSASecurIdName, "AppValid", value.ToString(), encryptionRequired: true); }
        }

        /// <summary>
        /// RSA SecurID 認証の利用開始日を取得します。
        /// </summary>
        public int RSASecurIdStartDate
        {
            // This getter has no default, so the start and end dates throw from int.Parse until
            // SetRSASecurIdInfo has written them.
            get { return int.Parse(GetSettingValue(RSASecurIdName, "StartDate", encryptionRequired: true)); }
            private set { SetSettingValue(RSASecurIdName, "StartDate", value.ToString(), encryptionRequired: true); }
        }

        /// <summary>
        /// RSA SecurID 認証の利用終了日を取得します。
        /// </summary>
        public int RSASecurIdEndDate
        {
            get { return int.Parse(GetSettingValue(RSASecurIdName, "EndDate", encryptionRequired: true)); }
            private set { SetSettingValue(RSASecurIdName, "EndDate", value.ToString(), encryptionRequired: true); }
        }

        #endregion

        #region - Setting Value Accessor -

        /// <summary>
        /// INI ファイルから、Service セクションの設定値を取得します。
        /// </summary>
        /// <param name="key">INI ファイルのキー。</param>
        /// <param name="defaultValue">キーにより取得された文字列が空だった場合の代替文字列。</param>
        /// <param name="encryptionRequired">タ暗号化の有無。</param>
        /// <returns></returns>
        public string GetServiceValue(string key, string defaultValue = null, bool encryptionRequired = true)
        {
            return GetSettingValue(ServiceName, key, defaultValue, encryptionRequired);
        }

        /// <summary>
        /// INI ファイルの Service セクションに設定値を書き込みます。
        /// </summary>
        /// <param name="key">INI ファイルのキー。</param>
        /// <param name="value">書き込む値。</param>
        /// <param name="encryptionRequired">暗号化の有無。</param>
        public void SetServiceValue(string key, string value, bool encryptionRequired = true)
        {
            SetSettingValue(ServiceName, key, value, encryptionRequired);
        }

        /// <summary>
        /// INI ファイルから、アプリケーションセクションの設定値を取得します。
        /// </summary>
        /// <param name="key">INI ファイルのキー。</param>
        /// <param name="defaultValue">キーにより取得された文字列が空だった場合の代替文字列。</param>
        /// <param name="encryptionRequired">タ暗号化の有無。</param>
        /// <returns></returns>
        public string GetAppValue(string key, string defaultValue = null, bool encryptionRequired = true)
        {
            return GetSettingValue(AppId, key, defaultValue, encryptionRequired);
        }

        /// <summary>
        /// INI ファイルのアプリケーションセクションに設定値を書き込みます。
        /// </summary>
        /// <param name="key">INI ファイルのキー。</param>
        /// <param name="value">書き込む値。</param>
        /// <param name="encryptionRequired">暗号化の有無。</param>
        public void SetAppValue(string key, string value, bool encryptionRequired = true)
        {
            SetSettingValue(AppId, key, value, encryptionRequired);
        }

        /// <summary>
        /// Reads the raw string with a null default, decrypts it when required, and only then
        /// applies defaultValue, so defaults are plain text and are never decrypted. Example: with
        /// AppValid absent, the read is empty, Decrypt passes the empty string through, and the
        /// method returns "Invalid".
        /// </summary>
        private string GetSettingValue(string targetName, string key, string defaultValue = null, bool encryptionRequired = true)
        {
            if (String.IsNullOrEmpty(targetName)) throw new ArgumentNullException("targetName");
            if (String.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

            // The file and the section share one name, so the section targetName is read from
            // targetName.ini.
            string value = GetCertResult(targetName).GetString(targetName, key, null);
            if (encryptionRequired) value = Decrypt(value);
            return String.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private void SetSettingValue(string targetName, string key, string value, bool encryptionRequired = true)
        {
            if (String.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

            // An empty targetName is rejected inside GetCertResult. A null or empty value passes
            // through Encrypt unchanged and is written as is.
            IniFileSource iniFile = GetCertResult(targetName);
            if (encryptionRequired) value = Encrypt(value);
            iniFile.SetString(targetName, key, value);
        }

        /// <summary>
        /// Returns the cached IniFileSource for a section, creating it on first use as
        /// TargetDirectory\&lt;targetName&gt;.ini; for example, AppId "APP1" maps to APP1.ini. The
        /// lock makes the lookup and the Add one step, so concurrent callers never add the same key
        /// twice.
        /// </summary>
        private IniFileSource GetCertResult(string targetName)
        {
            if (String.IsNullOrEmpty(targetName)) throw new ArgumentNullException("targetName");

            IniFileSource result;
            lock (m_CertResults)
            {
                if (!m_CertResults.TryGetValue(targetName, out result))
                {
                    // Constructing the object only stores the path. The file appears on disk when
                    // something is first written to it.
                    result = new IniFileSource(Path.Combine(this.TargetDirectory, targetName + ".ini"));
                    m_CertResults.Add(targetName, result);
                }
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Copies one certification result into Service.ini through the private setters, each value
        /// encrypted. When ignoreCertCookie is true, the stored cookie keeps its previous value.
        /// </summary>
        void ICertClientSessionInternal.SetCertResult(ICertResult certResult, bool ignoreCertCookie)
        {
            if (certResult == null) throw new ArgumentNullException("certResult");

            if (!ignoreCertCookie)
                this.CertCookie = certResult.CertCookie;
            this.CertDate = certResult.CertDate;
            this.ServiceUserId = certResult.ServiceUserId;
            this.AppServiceUrl = certResult.ApplicationServiceUrl;
            this.ServiceStartTime = certResult.ServiceStartTime;
            this.ServiceEndTime = certResult.ServiceEndTime;
            this.ContractType = certResult.ContractTypeName ?? string.Empty;
            // MaxDBSize is scaled by 1024 × 1024 into bytes. The L suffixes keep the product in
            // 64-bit arithmetic, so 4096 becomes 4,294,967,296 instead of overflowing an int.
            this.MaxStorageSize = certResult.MaxDBSize * 1024L * 1024L;
        }

        /// <summary>
        /// Application-only overload. The empty dictionary sends SetAppInfo down the branch that
        /// writes the app-level AppValid, LicenseKey and EndDate.
        /// </summary>
        void ICertClientSessionInternal.SetAppInfo(IServiceUserInformation appInfo)
        {
            ((ICertClientSessionInternal)this).SetAppInfo(appInfo, new Dictionary<string, IServiceUserInformation>());
        }

        void ICertClientSessionInternal.SetAppInfo(IServiceUserInformation appInfo, IDictionary<string, IServiceUserInformation> moduleInfos)
        {
            if (appInfo == null) throw new ArgumentNullException("appInfo");
            if (moduleInfos == null) throw new ArgumentNullException("moduleInfos");

            this.Sequence = appInfo.Sequence;
            this.DatabaseType = appInfo.DatabaseType ?? string.Empty;
            // The user name is Base64-encoded here and then encrypted by the setter, so the stored
            // value is encrypted Base64.
            this.ContractCompany = CryptManager.EncodeBase64(appInfo.UserName ?? string.Empty);
            this.SystemArea = appInfo.SystemAreaName ?? string.Empty;

            // Only one branch writes. With no modules, the app-level keys are set; otherwise only
            // the per-module keys are written, and the app-level keys keep whatever they held
            // before.
            if (!moduleInfos.Any())
            {
                // SaaSアプリケーションで利用されている場合、戻り値を使用する。
                this.AppValid = appInfo.ServiceAppValid;
                this.LicenseKey = appInfo.LicenseKey ?? string.Empty;
                this.EndDate = appInfo.EndDate;
            }
            else
            {
                // SaaSアプリケーション以外で利用されている場合、モジュール認証を行う。
                foreach (KeyValuePair<string, IServiceUserInformation> pair in moduleInfos)
                {
                    string module = pair.Key;
                    IServiceUserInformation info = pair.Value;

                    this.SetModuleValid(module, info.ServiceAppValid);
                    this.SetModuleLicenseKey(module, info.LicenseKey ?? string.Empty);
                    this.SetModuleEndDate(module, info.EndDate);
                }
            }
        }

        /// <summary>
        /// Writes an option's flag, license key and end date under keys suffixed with the option ID
        /// in the AppId section.
        /// </summary>
        void ICertClientSessionInternal.SetOptionInfo(string optionId, IServiceUserInformation optionInfo)
        {
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException("optionId");
            if (optionInfo == null) throw new ArgumentNullException("optionInfo");

            this.SetOptionValid(optionId, optionInfo.ServiceAppValid);
            this.SetOptionLicenseKey(optionId, optionInfo.LicenseKey ?? string.Empty);
            this.SetOptionEndDate(optionId, optionInfo.EndDate);
        }

        /// <summary>
        /// Writes the RSA SecurID flag and its start and end dates into RSASecurID.ini.
        /// </summary>
        void ICertClientSessionInternal.SetRSASecurIdInfo(IServiceUserInformation rsaSecurIdInfo)
        {
            if (rsaSecurIdInfo == null) throw new ArgumentNullException("rsaSecurIdInfo");

            this.RSASecurIdValid = rsaSecurIdInfo.ServiceAppValid;
            this.RSASecurIdStartDate = rsaSecurIdInfo.StartDate;
            this.RSASecurIdEndDate = rsaSecurIdInfo.EndDate;
        }

        /// <summary>
        /// Null and empty strings skip TripleDES, so unset values stay empty on disk and the
        /// getters recognise them and fall back to their defaults.
        /// </summary>
        internal static string Encrypt(string data)
        {
            return String.IsNullOrEmpty(data) ? data : CryptManager.EncryptTripleDES(data);
        }

        internal static string Decrypt(string data)
        {
            return String.IsNullOrEmpty(data) ? data : CryptManager.DecryptTripleDES(data);
        }

        /// <summary>
        /// 証明サーバのURLを取得します。
        /// </summary>
        /// <param name="dcType">レジストリから取得する証明サーバ種別文字列。<see cref="ICertClientSession.DcType"/> プロパティで取得した値が使用されます。</param>
        /// <returns></returns>
        public string GetCertServiceUrl(string dcType = null)
        {
            // Must run first, because it sets m_AppSharedSetting.CertUrlType, which the branch
            // below reads.
            SetupCertUrlType();

            string url;
            // Any value other than "CertUrl" selects the SCertUrl registry key. When dcType is
            // null, DcType is read from Service.ini.
            if (m_AppSharedSetting.CertUrlType == "CertUrl")
            {
                url = m_RegistrySetting.GetCertServiceUrl(dcType ?? this.DcType, "CertUrl");
            }
            else
            {
                url = m_RegistrySetting.GetCertServiceUrl(dcType ?? this.DcType, "SCertUrl");
            }

            // An empty registry result is returned as null.
            return String.IsNullOrEmpty(url) ? null : url;

        }

        /// <summary>
        /// Chooses the URL type once per shared settings object. Trace: if Service.ini is absent,
        /// the choice is "SCertUrl", falling back to "CertUrl" when the registry has no SCertUrl
        /// entry. If Service.ini is present with no DefaultCertUrlType, the choice is "CertUrl"
        /// directly.
        /// </summary>
        private void SetupCertUrlType()
        {
            // 既に設定されている場合はそのまま使用する
            if (!String.IsNullOrEmpty(m_AppSharedSetting.CertUrlType)) return;

            string certUrlType = null;
            if (!this.GetCertResult(ServiceName).Exists())
            {
                // ライセンス認証後に直接起動した場合
                certUrlType = "SCertUrl";
            }
            else
            {
                // SaaSManager を経由して起動した場合
                certUrlType = this.DefaultCertUrlType;
                if (String.IsNullOrEmpty(certUrlType)) certUrlType = "CertUrl";
            }

            // 終了処理中で、レジストリを消してしまっていた場合のケア
            if (certUrlType == "SCertUrl" && !m_RegistrySetting.ExistsCertServiceUrl(certUrlType))
            {
                certUrlType = "CertUrl";
            }
            // Storing the choice makes later calls return at the early check, so the URL type
            // stays fixed for this settings object even if Service.ini appears later.
            m_AppSharedSetting.CertUrlType = certUrlType;
        }

    }
}
