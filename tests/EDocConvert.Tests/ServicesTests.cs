using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using TORMETO.BaseFramework;
using TORMETO.Services;
using Xunit;

namespace EDocConvert.Tests {
	public class ServicesTests {

		/// <summary>認証サービス、パスワード サーブレット、メンテナンス情報の代わりに 127.0.0.1 で答える素朴なサーバー。</summary>
		internal sealed class StandIn : IDisposable {
			readonly HttpListener m_Listener = new HttpListener();
			public string Url { get; }
			public string CertUrl => Url + "TormetoCertService/services/Certify";

			public StandIn( Func<HttpListenerRequest, HttpListenerResponse, string> handle ) {
				var probe = new TcpListener( IPAddress.Loopback, 0 );
				probe.Start();
				Url = $"http://127.0.0.1:{( (IPEndPoint)probe.LocalEndpoint ).Port}/";
				probe.Stop();
				m_Listener.Prefixes.Add( Url );
				m_Listener.Start();
				Task.Run( async () => {
					while( true ) {
						var context = await m_Listener.GetContextAsync();
						try {
							var body = Encoding.UTF8.GetBytes( handle( context.Request, context.Response ) );
							context.Response.OutputStream.Write( body, 0, body.Length );
							context.Response.Close();
						} catch( Exception ) {
							context.Response.Abort(); // 答えられない要求は接続を切り、次の要求を待つ
						}
					}
				} );
			}

			public void Dispose() => m_Listener.Close();
		}

		/// <summary>SOAP 要求の操作名と本文の要素を渡し、返された return 要素の中身を SOAP 応答にする。</summary>
		internal static Func<HttpListenerRequest, HttpListenerResponse, string> Soap( Func<string, XElement, string> answer ) => ( request, response ) => {
			var operation = request.Headers[ "SOAPAction" ].Trim( '"' ).Substring( "urn:".Length );
			var body = XDocument.Load( request.InputStream ).Descendants().First( x => x.Name.LocalName == "Body" );
			response.ContentType = "text/xml; charset=utf-8";
			var content = operation == "startSession" ? "<startSessionResponse xmlns='urn:TormetoCertService'/>"
				: $"<{operation}Response xmlns='urn:TormetoCertService'><return>{answer( operation, body )}</return></{operation}Response>";
			return $"<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>{content}</soap:Body></soap:Envelope>";
		};

		internal static string Arg( XElement body, string name ) => body.Descendants().First( x => x.Name.LocalName == name ).Value;

		class Session : ICertClientSession {
			public string CertUrl, AppUrl;
			public string AppId => "TEST";
			public string TargetDirectory => System.IO.Path.GetTempPath();
			public string CertCookie => null;
			public int CertDate => 0;
			public string DcType => "11";
			public int Sequence => 1;
			public string ServiceCertId => null;
			public string AppServiceUrl => AppUrl;
			public ServiceValid RSASecurIdValid => ServiceValid.Invalid;
			public int RSASecurIdStartDate => 0;
			public int RSASecurIdEndDate => 0;
			public string GetCertServiceUrl( string dcType = null ) => CertUrl;
			public void SetServiceValue( string key, string value, bool encryptionRequired = true ) { }
		}

		static ServiceManager CreateManager( StandIn server ) => new ServiceManager( new Session { CertUrl = server.CertUrl }, null, new Saas2ConnectionTest() );

		[Fact]
		public void ServiceManager_Login2MapsEachStatusToItsErrorType() {
			string status = "1", parameter = null;
			using var server = new StandIn( Soap( ( operation, body ) => {
				parameter = Arg( body, "parameter" );
				return $"<certCookie>cookie</certCookie><certDate>20240401</certDate><status>{status}</status><validateSession>true</validateSession>";
			} ) );
			var manager = CreateManager( server );
			manager.AppendCertParameter( "id", "11user" );
			manager.AppendCertParameter( "pass", "p,w" );
			CreateManager( server ); // 別のインスタンスを作っても、このインスタンスのパラメーターは消えない
			var result = manager.Certify();
			Assert.Equal( "cookie", result.CertCookie );
			Assert.Equal( 20240401, result.CertDate );
			Assert.Contains( "pass=p,,w", parameter );

			foreach( var (code, type) in new[] { ("2", ServiceErrorType.CookieExpired), ("3", ServiceErrorType.OutOfService),
				("4", ServiceErrorType.UseOverTime), ("5", ServiceErrorType.UserNotFound), ("0", ServiceErrorType.CertFailed) } ) {
				status = code;
				manager.AppendCertParameter( "id", "11user" );
				Assert.Equal( type, Assert.Throws<TormetoServiceException>( () => manager.Certify() ).ErrorType );
			}
		}

		[Fact]
		public void ServiceManager_CheckAppAvailableOutsideServiceHoursIsRefused() {
			using var server = new StandIn( Soap( ( operation, body ) => "<status>4</status><validateSession>true</validateSession>" ) );
			var error = Assert.Throws<TormetoServiceException>( () => CreateManager( server ).CheckAppAvailable( Guid.NewGuid().ToString() ) );
			Assert.Equal( ServiceErrorType.MaintenanceTime, error.ErrorType );
			Assert.Equal( "アプリケーションのサービスが利用可能な時間帯ではありません。", error.Message );
		}

		[Fact]
		public async Task ServiceManager_ReadsMaintenanceScheduleFromJson() {
			string query = null;
			using var server = new StandIn( ( request, response ) => {
				query = request.Url.PathAndQuery;
				response.ContentType = "application/json";
				return "[{\"id\":7,\"type\":\"Temporary\",\"needAppClose\":true,\"startDateTime\":\"2024/04/01 10:00:00\",\"endDateTime\":\"未定\",\"reminders\":[\"2024/03/31 10:00:00\"]}]";
			} );
			var schedule = ( await CreateManager( server ).GetServiceMaintenancesAsync( "user-1" ) ).Single();
			Assert.Equal( "/TormetoCertService/servicemaintenance/Schedule?serviceuserid=user-1", query );
			Assert.Equal( (7, MaintenanceType.Temporary, true), (schedule.Id, schedule.Type, schedule.NeedAppClose) );
			Assert.Equal( new DateTime( 2024, 4, 1, 10, 0, 0 ), schedule.StartDateTime );
			Assert.Equal( DateTime.MaxValue, schedule.EndDateTime );
			Assert.Equal( new DateTime( 2024, 3, 31, 10, 0, 0 ), schedule.Reminders.Single() );
		}

		[Fact]
		public void ServiceHelper_CertifyIsRefusedDuringRunningMaintenance() {
			var userId = Guid.NewGuid().ToString();
			using var server = new StandIn( ( request, response ) => {
				if( request.HttpMethod == "GET" ) {
					response.ContentType = "application/json";
					return $"[{{\"needAppClose\":true,\"startDateTime\":\"{DateTime.Now.AddHours( -1 ):yyyy/MM/dd HH:mm:ss}\",\"endDateTime\":\"2999/01/01 09:00:00\"}}]";
				}
				return Soap( ( operation, body ) => operation switch {
					"login2" => $"<serviceUserID>{userId}</serviceUserID><certDate>{DateTime.Today:yyyyMMdd}</certDate><certTokenID>t</certTokenID><status>1</status><validateSession>true</validateSession>",
					"getServiceUser" => $"<serviceUser><serviceuserid>{userId}</serviceuserid></serviceUser><validateSession>true</validateSession>",
					"getServiceApp2" => $"<serviceApp2><appid>{Arg( body, "appID" )}</appid><appInfo2/><serviceUser2><servicevalid>1</servicevalid><appserver2/></serviceUser2><serviceappvalid>1</serviceappvalid></serviceApp2>",
					_ => "1",
				} )( request, response );
			} );
			// プログラムの環境設定を用意する（アクセス試験は PostgreSQL の pg_catalog につなぐ）
			var config = System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "TORMETO.Application.config" );
			System.IO.File.WriteAllText( config, "<configuration><Section name='ProgramEnvironment'><Entry key='AppId'>TEST</Entry><Entry key='AppAlias'>SaaS</Entry></Section></configuration>" );
			const string pg = "http://postgres:postgres@127.0.0.1:5432/";
			try {
				ServiceHelper.AppId = "TEST";
				ServiceHelper.UIInteractive = false;
				typeof( ServiceUserSelector ).GetProperty( "SelectedSession" ).SetValue( ServiceUserSelector.Instance, new Session { CertUrl = server.CertUrl, AppUrl = pg } );
				var error = Assert.Throws<TormetoServiceException>( () => ServiceHelper.Certify( "ID=11user;Pass=pw" ) );
				Assert.Contains( "現在サービスメンテナンス中のためご利用いただけません。" + Environment.NewLine + "メンテナンス終了予定時刻 : 2999/01/01 09:00:00", error.Message );
				ServiceHelper.Uninitialize();
			} finally {
				System.IO.File.Delete( config );
			}
		}

		[Fact]
		public void PasswordClient_GetsTypeAndChangesPasswordOverServletCookies() {
			string newPassword = null;
			using var server = new StandIn( ( request, response ) => {
				string Cookie( string name ) => request.Cookies[ name ]?.Value;
				switch( request.Url.AbsolutePath ) {
				case "/TormetoPasswordService/GetPasswordType":
					return Cookie( "UserId" ) == "11user" && Cookie( "PartnerName" ) == "TORMETO" ? "Result=0\nPasswordType=2" : "Result=4";
				case "/TormetoPasswordService/Start":
					response.AppendHeader( "Set-Cookie", "JSESSIONID=s1; Path=/" );
					return "Result=0";
				case "/TormetoPasswordService/Certify":
					return Cookie( "JSESSIONID" ) == "s1" && Cookie( "OldPassword" ) == "old" ? "Result=0" : "Result=2";
				default:
					newPassword = Cookie( "JSESSIONID" ) == "s1" ? Cookie( "NewPassword" ) : null;
					return "Result=0";
				}
			} );
			var client = new PasswordClient( server.CertUrl );

			Assert.Equal( ServicePasswordType.ForceChange, client.GetPasswordType( "11user", "TORMETO" ).BusinessValue );
			var unknown = client.GetPasswordType( "99user", "TORMETO" );
			Assert.Equal( (BusinessStatus.Error, "IDとパスワードに合致するサービスユーザーが見つかりません。"), (unknown.Status, unknown.ErrorMessage) );

			Assert.Equal( BusinessStatus.Success, client.ChangePassword( "11user", "TORMETO", "old", "new-pass" ).Status );
			Assert.Equal( "new-pass", newPassword );
			var wrong = client.ChangePassword( "11user", "TORMETO", "bad", "other" );
			Assert.Equal( (BusinessStatus.Error, "認証に失敗しました。"), (wrong.Status, wrong.ErrorMessage) );
			Assert.Equal( "new-pass", newPassword );
		}

		[Fact]
		public void PasswordClient_UnreachableServletIsAnErrorResult() {
			var probe = new TcpListener( IPAddress.Loopback, 0 ); // 誰も待ち受けていないポート
			probe.Start();
			probe.Stop();
			var result = new PasswordClient( $"http://127.0.0.1:{( (IPEndPoint)probe.LocalEndpoint ).Port}/TormetoCertService/" ).GetPasswordType( "11user", "TORMETO" );
			Assert.Equal( BusinessStatus.Error, result.Status );
			Assert.StartsWith( "サービス認証パスワードサービスに対して通信エラーが発生しました。", result.ErrorMessage );
		}

		[Fact]
		public void TormetoServiceException_MessageFollowsTheErrorType() {
			var nl = Environment.NewLine;
			Assert.Equal( "サービス利用時間外のため、起動できません。", new TormetoServiceException( ServiceErrorType.UseOverTime ).Message );
			Assert.Equal( "利用サービスへの接続先URL形式が不正です。" + nl + nl + "[エラーの詳細]" + nl + "x",
				new TormetoServiceException( ServiceErrorType.InvalidUrl, "x" ).Message );
			Assert.Equal( "RSA SecurID 認証サービスに対して通信エラーが発生しました。" + nl + "y",
				new TormetoServiceException( ServiceErrorType.SecurIdWebException, "y" ).Message );
			Assert.Equal( "想定外のエラーが発生しました。", new TormetoServiceException( ServiceErrorType.InvalidOperation ).Message );
		}
	}
}
