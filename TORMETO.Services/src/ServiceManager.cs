/*
 * Talks to a certification SOAP service and to local profile files on behalf of the session
 * selected in ServiceUserSelector. Each public service call builds a fresh CertServiceContext,
 * validates its URL or user id, starts a SOAP session with a 10-second timeout, then runs one
 * operation. An operation that reports an invalid session restarts the session and retries once.
 * Transport WebException and SoapException become TormetoServiceException with ServiceNotFound.
 * Login parameters gather through AppendCertParameter and are cleared after each Certify call,
 * while a separate REST call fetches maintenance schedules.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Services.Protocols;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Threading.Tasks;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORMETO.BaseFramework;
using TORMETO.Services.Certify;

namespace TORMETO.Services
{
    public class ServiceManager : IServiceManager, IDisposable
    {
        /// <summary>
        /// Fallback profile name used when no app id is given; it is static, so a change through
        /// ServiceIniFile affects every instance.
        /// </summary>
        static string s_ServiceIniFile = "Service";

        /// <summary>
        /// Either the injected session or the one selected in ServiceUserSelector at construction;
        /// it supplies service URLs, the DC type and the profile directory.
        /// </summary>
        readonly ICertClientSession m_CertClientSession;
        /// <summary>
        /// Null unless injected through the internal constructor; when null, each call builds its
        /// own CertifyClass from the service URL.
        /// </summary>
        readonly ICertServiceProxy m_CertServiceProxy;
        readonly IDbConnectionTest m_DbConnectionTest;

        public static string SaasIniFolder
        {
            get { return ServiceUserSelector.PrimarySessionDirectory; }
        }

        public static string ServiceIniFile
        {
            get { return s_ServiceIniFile; }
            set { s_ServiceIniFile = value; }
        }

        /// <summary>
        /// Parameters gathered by AppendCertParameter for the next Certify call; they are emptied
        /// in Certify's finally block whether login succeeds or fails.
        /// </summary>
        CertifyParameterStringBuilder Parameters { get; } = new CertifyParameterStringBuilder();

        /// <summary>
        /// Per-call state holding the URL, ids and token one operation needs, plus the proxy it
        /// talks through. ServiceUrl must be set before CreateCertify, because a CertifyClass is
        /// built from it when no proxy was injected.
        /// </summary>
        class CertServiceContext
        {
            readonly ICertServiceProxy m_CertServiceProxy;

            public ICertServiceProxy Certify { get; private set; }

            public CertifyParameterStringBuilder Parameters { get; set; }

            public string ServiceUrl { get; set; }

            public string ServiceUserId { get; set; }

            public string AppId { get; set; }

            public string CertTokenId { get; set; }

            public CertServiceContext(ICertServiceProxy proxy)
            {
                m_CertServiceProxy = proxy;
            }

            public void CreateCertify()
            {
                if (m_CertServiceProxy != null)
                    this.Certify = m_CertServiceProxy;
                else
                    this.Certify = new CertifyClass(this.ServiceUrl);
            }
        }

        /// <summary>
        /// Typed view of the login parameters. Each property reads its backing field while its
        /// setter goes through the base SetValue. GetPropertyValue and SetPropertyValue map every
        /// Keywords member to its field and throw ArgumentException for anything else.
        /// </summary>
        class CertifyParameterStringBuilder : ParameterStringBuilder<Keywords>
        {
            string m_Cookie;
            string m_Partner;
            string m_Id;
            string m_Pass;
            string m_AppDetail;
            string m_MacAddress;
            string m_MachineName;
            string m_CertTokenId;

            public string Cookie { get { return m_Cookie; } set { SetValue(Keywords.Cookie, value); } }
            public string Partner { get { return m_Partner; } set { SetValue(Keywords.Partner, value); } }
            public string Id { get { return m_Id; } set { SetValue(Keywords.Id, value); } }
            public string Pass { get { return m_Pass; } set { SetValue(Keywords.Pass, value); } }
            public string AppDetail { get { return m_AppDetail; } set { SetValue(Keywords.AppDetail, value); } }
            public string MacAddress { get { return m_MacAddress; } set { SetValue(Keywords.MacAddress, value); } }
            public string MachineName { get { return m_MachineName; } set { SetValue(Keywords.MachineName, value); } }
            public string CertTokenId { get { return m_CertTokenId; } set { SetValue(Keywords.CertTokenId, value); } }


            /// <summary>
            /// Registers an empty-string default for each of the eight keywords in the base class's
            /// Defaults, once for the type.
            /// </summary>
            static CertifyParameterStringBuilder()
            {
                Defaults.Add(Keywords.Cookie, string.Empty);
                Defaults.Add(Keywords.Partner, string.Empty);
                Defaults.Add(Keywords.Id, string.Empty);
                Defaults.Add(Keywords.Pass, string.Empty);
                Defaults.Add(Keywords.AppDetail, string.Empty);
                Defaults.Add(Keywords.MacAddress, string.Empty);
                Defaults.Add(Keywords.MachineName, string.Empty);
                Defaults.Add(Keywords.CertTokenId, string.Empty);
            }

            protected override string GetPropertyValue(Keywords keyword)
            {
                switch (keyword)
                {
                    case Keywords.Cookie:
                        return Cookie;
                    case Keywords.Partner:
                        return Partner;
                    case Keywords.Id:
                        return Id;
                    case Keywords.Pass:
                        return Pass;
                    case Keywords.AppDetail:
                        return AppDetail;
                    case Keywords.MacAddress:
                        return MacAddress;
                    case Keywords.MachineName:
                        return MachineName;
                    case Keywords.CertTokenId:
                        return CertTokenId;
                    default:
                        throw new ArgumentException("キーワードが不正です。");

                }
            }

            protected override void SetPropertyValue(Keywords keyword, string value)
            {
                switch (keyword)
                {
                    case Keywords.Cookie:
                        m_Cookie = value;
                        break;
                    case Keywords.Partner:
                        m_Partner = value;
                        break;
                    case Keywords.Id:
                        m_Id = value;
                        break;
                    case Keywords.Pass:
                        m_Pass = value;
                        break;
                    case Keywords.AppDetail:
                        m_AppDetail = value;
                        break;
                    case Keywords.MacAddress:
                        m_MacAddress = value;
                        break;
                    case Keywords.MachineName:
                        m_MachineName = value;
                        break;
                    case Keywords.CertTokenId:
                        m_CertTokenId = value;
                        break;
                    default:
                        throw new ArgumentException("キーワードが不正です。");
                }
            }

            protected override string GetKeyName(Keywords keyword)
            {
                return Normalize(keyword.ToString());
            }

            /// <summary>
            /// Maps a key name to its keyword by comparing the normalized name against lowercase
            /// names; a name that matches none of them throws ArgumentException.
            /// </summary>
            protected override Keywords GetKeyword(string keyName)
            {
                switch (Normalize(keyName))
                {
                    case "cookie":
                        return Keywords.Cookie;
                    case "partner":
                        return Keywords.Partner;
                    case "id":
                        return Keywords.Id;
                    case "pass":
                        return Keywords.Pass;
                    case "appdetail":
                        return Keywords.AppDetail;
                    case "macaddress":
                        return Keywords.MacAddress;
                    case "machinename":
                        return Keywords.MachineName;
                    case "certtokenid":
                        return Keywords.CertTokenId;
                    default:
                        throw new ArgumentException("キーワードが不正です。");
                }
            }

        }

        /// <summary>
        /// Selects which context values CheckParameters validates.
        /// </summary>
        [Flags]
        enum CheckTargetPramaters
        {
            ServiceUrl = 0x00,
            ServiceUserId = 0x01,
        }

        enum Keywords
        {
            Cookie,
            Partner,
            Id,
            Pass,
            AppDetail,
            MacAddress,
            MachineName,
            CertTokenId
        }

        /// <summary>
        /// Uses the session currently selected in ServiceUserSelector and a connection tester
        /// chosen from server configuration; no proxy is injected, so calls create their own
        /// CertifyClass.
        /// </summary>
        public ServiceManager()
        {
            this.m_CertClientSession = ServiceUserSelector.Instance.SelectedSession;
            this.m_DbConnectionTest = CreateSaasConnectionTest();
        }

        /// <summary>
        /// Lets callers supply the session, proxy and connection tester. A null session or tester
        /// falls back to the same defaults as the public constructor, while a null proxy stays
        /// null.
        /// </summary>
        internal ServiceManager(ICertClientSession session, ICertServiceProxy proxy, IDbConnectionTest dbConnectionTest = null)
        {
            if (session != null)
                this.m_CertClientSession = session;
            else
                this.m_CertClientSession = ServiceUserSelector.Instance.SelectedSession;

            this.m_CertServiceProxy = proxy;
            if (dbConnectionTest != null)
                this.m_DbConnectionTest = dbConnectionTest;
            else
                this.m_DbConnectionTest = CreateSaasConnectionTest();
        }

        /// <summary>
        /// Reads the server-side application configuration and returns SaasConnectionTest for Saas1
        /// or Saas2ConnectionTest for every other client type; the reader is disposed before
        /// returning.
        /// </summary>
        static IDbConnectionTest CreateSaasConnectionTest()
        {
            using (var config = ApplicationConfigReader.FromServer(false))
            {
                if (config.SaasClientType == SaasClientType.Saas1)
                {
                    return new SaasConnectionTest();
                }
                else
                {
                    return new Saas2ConnectionTest();
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Stores a login parameter by key name for the next Certify call; values set here are
        /// discarded once Certify finishes.
        /// </summary>
        public void AppendCertParameter(string key, string value)
        {
            Parameters[key] = value;
        }

        public ICertResult Certify()
        {
            try
            {
                // A cookie login needs a DC type already present in the session; without one, the
                // cookie is treated as expired.
                if (this.Parameters.HasValue(Keywords.Cookie))
                {
                    if (string.IsNullOrEmpty(this.m_CertClientSession.DcType))
                        throw CreateException(ServiceErrorType.CookieExpired);
                }
                // For an id login, the DC type is derived from the id's leading digits and written
                // to the session before the certification URL is looked up below.
                if (this.Parameters.HasValue(Keywords.Id))
                {
                    var dcType = GetDcTypeFromId(this.Parameters.Id);
                    this.m_CertClientSession.SetServiceValue("DCType", dcType, true);
                }

                CertServiceContext context = new CertServiceContext(this.m_CertServiceProxy);
                context.ServiceUrl = this.m_CertClientSession.GetCertServiceUrl(null);
                context.Parameters = this.Parameters;
                this.CheckParameters(context, CheckTargetPramaters.ServiceUrl);

                // The session must be started first, because the proxy that login2 runs on is
                // created inside StartSession.
                this.StartSession(context);
                return this.Login(context);
            }
            catch (WebException we)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, we.Message);
            }
            catch (SoapException soape)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, soape.Message);
            }
            finally
            {
                // Runs on every exit, so values from one attempt never carry into the next call.
                this.Parameters.Clear();
            }
        }
        /// <summary>
        /// Ends a certification session by passing the token to logout after starting a new SOAP
        /// session; the logout result outputs are not inspected.
        /// </summary>
        public void Finish(string certToken)
        {
            try
            {
                CertServiceContext context = new CertServiceContext(this.m_CertServiceProxy);
                context.ServiceUrl = this.m_CertClientSession.GetCertServiceUrl(null);
                context.CertTokenId = certToken;
                this.CheckParameters(context, CheckTargetPramaters.ServiceUrl);

                this.StartSession(context);
                int outResult;
                bool outResultSpecified;
                this.Logout(context, out outResult, out outResultSpecified);
            }
            catch (WebException we)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, we.Message);
            }
            catch (SoapException soape)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, soape.Message);
            }
        }

        /// <summary>
        /// Tests reachability of the application service URL, not the certification URL, through
        /// the connection tester. Only DbException is translated, to AppOutOfService; other
        /// failures propagate as thrown.
        /// </summary>
        public void AccessTest(string appId)
        {
            CertServiceContext context = new CertServiceContext(this.m_CertServiceProxy);
            context.ServiceUrl = this.m_CertClientSession.AppServiceUrl;
            this.CheckParameters(context, CheckTargetPramaters.ServiceUrl);

            try
            {
                this.m_DbConnectionTest.Connect(context.ServiceUrl);
            }
            catch (DbException dbe)
            {
                throw CreateException(ServiceErrorType.AppOutOfService, dbe.Message);
            }
        }

        /// <summary>
        /// Checks that the service user's application is usable; the id must parse as a Guid, or
        /// InvalidId is thrown before any network call.
        /// </summary>
        public void CheckAppAvailable(string serviceUserId)
        {
            try
            {
                CertServiceContext context = new CertServiceContext(this.m_CertServiceProxy);
                context.ServiceUrl = this.m_CertClientSession.GetCertServiceUrl(null);
                context.ServiceUserId = serviceUserId;
                this.CheckParameters(context, CheckTargetPramaters.ServiceUserId);

                this.StartSession(context);
                this.CheckAppAvailable(context);
            }
            catch (WebException we)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, we.Message);
            }
            catch (SoapException soape)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, soape.Message);
            }
        }
        /// <summary>
        /// Looks up the user and app records for the id pair and returns information built from
        /// them.
        /// </summary>
        public IServiceUserInformation GetServiceUserInformation(string serviceUserId, string appId)
        {
            try
            {
                CertServiceContext context = new CertServiceContext(this.m_CertServiceProxy);
                context.ServiceUrl = this.m_CertClientSession.GetCertServiceUrl(null);
                context.ServiceUserId = serviceUserId;
                context.AppId = appId;
                this.CheckParameters(context, CheckTargetPramaters.ServiceUserId);

                this.StartSession(context);
                return this.GetServiceUserInformation(context);
            }
            catch (WebException we)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, we.Message);
            }
            catch (SoapException soape)
            {
                throw CreateException(ServiceErrorType.ServiceNotFound, soape.Message);
            }
        }


        /// <summary>
        /// Creates the proxy for the context, then starts a SOAP session with the timeout
        /// temporarily set to 10 seconds. The previous timeout is restored in finally whether or
        /// not the start succeeds, and any failure becomes OutOfService with the original message
        /// appended.
        /// </summary>
        void StartSession(CertServiceContext context)
        {
            context.CreateCertify();
            var timeout = context.Certify.Timeout;
            context.Certify.Timeout = 10000 /* msec */;
            try
            {
                context.Certify.startSession();
            }
            catch (Exception exception)
            {
                var message = new StringBuilder();
                var innerMessage = exception.Message;
                message.AppendLine("SOAPセッションの開始に失敗しました。");
                message.Append(innerMessage);
                throw CreateException(ServiceErrorType.OutOfService, message.ToString());
            }
            finally
            {
                context.Certify.Timeout = timeout;
            }
        }
        ICertResult Login(CertServiceContext context)
        {
            return Login(context, false);
        }
        /// <summary>
        /// Sends the accumulated parameters as one string. If the server reports an invalid
        /// session, the session is restarted and login is tried once more. A second invalid
        /// session, a null result or any status other than Success throws.
        /// </summary>
        ICertResult Login(CertServiceContext context, bool retry)
        {
            var loginResult = context.Certify.login2(null, context.Parameters.ToString());
            if (loginResult == null)
                throw CreateException(ServiceErrorType.CertFailed);
            if (loginResult.validateSession == false)
            {
                if (!retry)
                {
                    StartSession(context);
                    return Login(context, true);
                }
                else
                {
                    throw CreateException(ServiceErrorType.CertFailed);
                }
            }
            // Each non-success status maps to its matching error type; 0 and unknown values become
            // CertFailed.
            switch (loginResult.status)
            {
                case LoginStatus.CookieExpired:
                    throw CreateException(ServiceErrorType.CookieExpired);
                case LoginStatus.UseOverTime:
                    throw CreateException(ServiceErrorType.UseOverTime);
                case LoginStatus.UserNotFound:
                    throw CreateException(ServiceErrorType.UserNotFound);
                case LoginStatus.OutOfService:
                    throw CreateException(ServiceErrorType.OutOfService);
                case LoginStatus.Success:
                    return new CertResult(loginResult);
                case 0:
                default:
                    throw CreateException(ServiceErrorType.CertFailed);
            }
        }
        void Logout(CertServiceContext context, out int result, out bool returnSpecified)
        {
            context.Certify.logout(null, context.CertTokenId, out result, out returnSpecified);
        }

        void CheckAppAvailable(CertServiceContext context)
        {
            CheckAppAvailable(context, false);
        }
        /// <summary>
        /// Uses the same single-retry pattern as Login. Status 1 means available and returns; 4
        /// maps to MaintenanceTime, 5 to UserNotFound, and 0 or any other value to AppOutOfService.
        /// </summary>
        void CheckAppAvailable(CertServiceContext context, bool retry)
        {
            ICertServiceProxy nwsProxy = context.Certify;

            // 応答が約 2 分程度帰ってこない問題への対応のため、タイムアウトを設定する
            nwsProxy.Timeout = 10000 /* msec */;
            var availableResult = nwsProxy.checkAppAvailable(null, context.ServiceUserId);
            if (availableResult == null)
                throw CreateException(ServiceErrorType.AppOutOfService);
            if (availableResult.validateSession == false)
            {
                if (!retry)
                {
                    StartSession(context);
                    CheckAppAvailable(context, true);
                    return;
                }
                else
                {
                    throw CreateException(ServiceErrorType.AppOutOfService);
                }
            }
            switch (availableResult.status)
            {
                case 4:
                    throw CreateException(ServiceErrorType.MaintenanceTime);
                case 5:
                    throw CreateException(ServiceErrorType.UserNotFound);
                case 1:
                    return;
                case 0:
                default:
                    throw CreateException(ServiceErrorType.AppOutOfService);
            }
        }
        /// <summary>
        /// The user lookup runs first, so an unknown user fails with UserNotFound before the app is
        /// queried; the returned object is initialized from the app record.
        /// </summary>
        IServiceUserInformation GetServiceUserInformation(CertServiceContext context)
        {
            var serviceUser = GetServiceUser(context);
            var serviceApp = GetServiceApp2(context);
            var information = new ServiceUserInformation();
            information.Initialize(serviceApp);
            return information;
        }

        ServiceUser GetServiceUser(CertServiceContext context)
        {
            return GetServiceUser(context, false);
        }
        /// <summary>
        /// A user record is accepted only when its serviceuserid equals the requested id exactly; a
        /// null result, a second invalid session or a mismatch throws UserNotFound.
        /// </summary>
        ServiceUser GetServiceUser(CertServiceContext context, bool retry)
        {
            var userResult = context.Certify.getServiceUser(null, context.ServiceUserId);
            if (userResult == null)
                throw CreateException(ServiceErrorType.UserNotFound);
            if (userResult.validateSession == false)
            {
                if (!retry)
                {
                    StartSession(context);
                    return GetServiceUser(context, true);
                }
                else
                {
                    throw CreateException(ServiceErrorType.UserNotFound);
                }
            }
            var user = userResult.serviceUser;
            if (user == null || user.serviceuserid != context.ServiceUserId)
                throw CreateException(ServiceErrorType.UserNotFound);
            return user;
        }
        ServiceApp2 GetServiceApp2(CertServiceContext context)
        {
            return GetServiceApp2(context, false);
        }
        /// <summary>
        /// Restarts the session and retries once when the session is invalid. The returned appid is
        /// trimmed before it is compared with the requested AppId, and a null app or a mismatch
        /// throws AppNotAvailable.
        /// </summary>
        ServiceApp2 GetServiceApp2(CertServiceContext context, bool retry)
        {
            var appResult = context.Certify.getServiceApp2(null, context.ServiceUserId, context.AppId);
            if (appResult == null)
                throw CreateException(ServiceErrorType.AppNotAvailable);
            var appValidSession = appResult.validateSession;
            if (appValidSession == false && !retry)
            {
                StartSession(context);
                return GetServiceApp2(context, true);
            }
            var app = appResult.serviceApp2;
            if (app == null || app.appid == null || app.appid.Trim() != context.AppId)
                throw CreateException(ServiceErrorType.AppNotAvailable);
            return app;
        }

        /// <summary>
        /// Fetches maintenance schedules over plain HTTP from an endpoint beside the certification
        /// service rather than through SOAP; a null or empty user id or certification URL is
        /// rejected before any request.
        /// </summary>
        public async Task<List<MaintenanceSchedule>> GetServiceMaintenancesAsync(string serviceUserId)
        {
            // パラメータのチェック
            if (string.IsNullOrEmpty(serviceUserId))
                throw new TormetoArgumentException("serviceUserIdが指定されていません。");

            // URLのチェック
            var certServiceUrl = m_CertClientSession.GetCertServiceUrl(null);
            if (string.IsNullOrEmpty(certServiceUrl))
                throw new TormetoServiceException(ServiceErrorType.InvalidUrl);

            try
            {
                // URLの作成
                var builder = new UriBuilder(certServiceUrl);
                var query = HttpUtility.ParseQueryString(string.Empty);
                query.Add("serviceuserid", serviceUserId);

                // The greedy pattern keeps the path up to the last TormetoCertService/ segment, so
                // /a/TormetoCertService/Cert.asmx becomes
                // /a/TormetoCertService/servicemaintenance/Schedule. A path without that segment
                // throws, and the outer catch turns this into ServiceMaintenanceSchduleInvalidUrl.
                var pathMatch = Regex.Match(builder.Path, ".*/TormetoCertService/");
                if (!pathMatch.Success)
                    throw new InvalidOperationException("想定外のURLです。");
                builder.Path = pathMatch.Value + "servicemaintenance/Schedule";
                builder.Query = query.ToString();

                var statusUri = builder.Uri;
                var response = await HttpClientCreator.CreateHttpClient(statusUri).GetAsync(statusUri).ConfigureAwait(false);
                // The body is read only for JSON with a positive length or chunked transfer; any
                // other response falls through to the unexpected-response error carrying the
                // status code.
                if (response.Content.Headers.ContentType?.MediaType == "application/json" &&
                    (response.Content.Headers.ContentLength > 0 || response.Headers.TransferEncodingChunked == true))
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return JsonConvert.DeserializeObject<List<MaintenanceSchedule>>(responseBody);
                    }
                    else
                    {
                        // A non-OK JSON body is read for code, message and detailmessage fields,
                        // and missing fields become null; unparsable JSON becomes the same error
                        // type wrapping the JsonException.
                        try
                        {
                            var jObject = JObject.Parse(responseBody);
                            var code = jObject["code"]?.ToString();
                            var message = jObject["message"]?.ToString();
                            var detailmessage = jObject["detailmessage"]?.ToString();
                            throw new TormetoServiceException(ServiceErrorType.InvalidServiceMaintenanceSchdule, code, message + Environment.NewLine + detailmessage);
                        }
                        catch (JsonException ex)
                        {
                            throw new TormetoServiceException(ServiceErrorType.InvalidServiceMaintenanceSchdule, ex);
                        }
                    }
                }
                throw new TormetoServiceException(ServiceErrorType.InvalidServiceMaintenanceSchdule, "想定外の応答です。" + Environment.NewLine + response.StatusCode.ToString());
            }
            catch (InvalidOperationException ex)
            {
                throw new TormetoServiceException(ServiceErrorType.ServiceMaintenanceSchduleInvalidUrl, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new TormetoServiceException(ServiceErrorType.ServiceMaintenanceSchduleNotFound, ex);
            }
            catch (TaskCanceledException ex)
            {
                throw new TormetoServiceException(ServiceErrorType.ServiceMaintenanceSchduleNotFound, ex);
            }
        }

        /// <summary>
        /// Reads a key from the section named after the app, in that app's ini file under the
        /// session's target directory, passing an empty string as the fallback.
        /// </summary>
        public string GetProfileValue(string appId, string key)
        {
            var appName = CreateProfileAppName(appId);
            IniFileSource source = new IniFileSource(this.CreateProfilePath(appName));
            return source.GetString(appName, key, string.Empty);
        }

        public void SetProfileValue(string appId, string key, string value)
        {
            var appName = CreateProfileAppName(appId);
            IniFileSource source = new IniFileSource(this.CreateProfilePath(appName));
            source.SetString(appName, key, value);
        }

        /// <summary>
        /// Deletes the app's ini file when it exists; a missing file is not an error.
        /// </summary>
        public void DeleteProfile(string appId)
        {
            var appName = CreateProfileAppName(appId);
            var file = new FileInfo(this.CreateProfilePath(appName));
            if (file.Exists)
                file.Delete();
        }

        public bool ExistsProfile(string appId)
        {
            var appName = CreateProfileAppName(appId);
            return new FileInfo(this.CreateProfilePath(appName)).Exists;
        }


        /// <summary>
        /// The app name serves as both the ini file name and the section name. With a null or empty
        /// app id both become ServiceIniFile, which by default gives Service.ini with section
        /// Service.
        /// </summary>
        string CreateProfileAppName(string appId)
        {
            if (!String.IsNullOrEmpty(appId))
                return appId;

            // appIdパラメータ未設定時の特別処理
            return ServiceIniFile;
        }

        /// <summary>
        /// Throws when there is no session, since the profile folder comes from the session's
        /// TargetDirectory.
        /// </summary>
        string CreateProfilePath(string appName)
        {
            var fileName = string.Format("{0}.ini", appName);

            if (this.m_CertClientSession == null)
            {
                throw new InvalidOperationException("現在の認証サービスのセッションが不明のため、設定データの場所を特定できません。");
            }
            return Path.Combine(this.m_CertClientSession.TargetDirectory, fileName);
        }

        /// <summary>
        /// Shared values are read and written by name through SharedIniFileSource, without using
        /// the current session.
        /// </summary>
        public string GetSharedProfileValue(string name, string key)
        {
            var source = new SharedIniFileSource(name);
            return source.GetSharedValue(key);
        }

        public void SetSharedProfileValue(string name, string key, string value)
        {
            var source = new SharedIniFileSource(name);
            source.SetSharedValue(key, value);
        }

        /// <summary>
        /// Delegates to the static helpers on CertClientSession, not to the session held here.
        /// </summary>
        public string Encrypt(string data)
        {
            return CertClientSession.Encrypt(data);
        }

        public string Decrypt(string data)
        {
            return CertClientSession.Decrypt(data);
        }

        /// <summary>
        /// Takes the first two characters of an id that must be longer than two characters and
        /// start with two digits, and drops a trailing zero, so 05abc gives 05 and 10abc gives 1.
        /// The result is kept only if the session has a certification URL for it. That case, and
        /// null, empty or badly formed ids, throw CertFailed.
        /// </summary>
        string GetDcTypeFromId(string serviceId)
        {
            const int idLength = 2;
            if (string.IsNullOrEmpty(serviceId))
                throw CreateException(ServiceErrorType.CertFailed);
            if (serviceId.Length <= idLength || serviceId.Substring(0, idLength).All(c => Char.IsDigit(c)) == false)
                throw CreateException(ServiceErrorType.CertFailed, "認証IDの形式が正しくありません。");
            string dcType = serviceId.Substring(0, idLength);
            if (dcType.EndsWith("0", StringComparison.Ordinal))
                dcType = dcType.Substring(0, 1);
            if (string.IsNullOrEmpty(this.m_CertClientSession.GetCertServiceUrl(dcType)))
            {
                throw CreateException(ServiceErrorType.CertFailed, "この認証IDに対する利用サービスへの接続先URLが見つかりませんでした。");
            }
            return dcType;
        }

        /// <summary>
        /// URL validation requires a non-empty absolute URI string, and user id validation requires
        /// a value GuidConverter accepts; a conversion failure of any kind becomes InvalidUrl or
        /// InvalidId.
        /// </summary>
        void CheckParameters(CertServiceContext context, CheckTargetPramaters flags)
        {
            if ((flags & CheckTargetPramaters.ServiceUrl) == CheckTargetPramaters.ServiceUrl)
            {
                if (string.IsNullOrEmpty(context.ServiceUrl))
                    throw CreateException(ServiceErrorType.InvalidUrl);
                try
                {
                    new Uri(context.ServiceUrl);
                }
                catch
                {
                    throw CreateException(ServiceErrorType.InvalidUrl);
                }
            }
            if ((flags & CheckTargetPramaters.ServiceUserId) == CheckTargetPramaters.ServiceUserId)
            {
                try
                {
                    new GuidConverter().ConvertFromString(context.ServiceUserId);
                }
                catch
                {
                    throw CreateException(ServiceErrorType.InvalidId);
                }
            }
        }

        /// <summary>
        /// Shared factories for the service exceptions thrown throughout this class.
        /// </summary>
        TormetoServiceException CreateException(ServiceErrorType type)
        {
            return new TormetoServiceException(type);
        }
        TormetoServiceException CreateException(ServiceErrorType type, string additionalMessage)
        {
            return new TormetoServiceException(type, additionalMessage);
        }
    }
}
