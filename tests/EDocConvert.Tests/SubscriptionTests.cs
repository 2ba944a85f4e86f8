using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Configuration;
using System.Xml.Linq;
using Microsoft.Win32;
using TORMETO.BaseFramework;
using TORMETO.BaseFramework.SaasClient;
using TORMETO.Services;
using TORMETO.Subscription;
using TORMETO.Web.Contract;
using Xunit;

namespace EDocConvert.Tests {
	public class SubscriptionTests : IDisposable {
		const string Postgres = "http://postgres:postgres@127.0.0.1:5432/";
		readonly string m_AppId = "sub" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 );
		string m_LoggedOut;
		string AppData => Tool.GetUserAppDataPath( m_AppId, Environment.SpecialFolder.CommonApplicationData );

		public void Dispose() {
			if( Directory.Exists( AppData ) ) Directory.Delete( AppData, true );
		}

		static SubscriptionLicense License( string productType, string appId, string appAlias, string optionId = null, IntDate endDate = default )
			=> new SubscriptionLicense { ProductType = productType, AppId = appId, AppAlias = appAlias, OptionId = optionId, EndDate = endDate, CalNumber = 3 };

		SubscriptionFacade SaveAndCreateFacade( DateTime endDate ) {
			new TormetoLicenseConfig( m_AppId, "Multi" ).Save( new ActivationProduct { AppAlias = "Kyuyo", AppName = "給与", IsLicenseManagerTarget = true,
				Licenses = { License( "Edition", m_AppId, "Kyuyo", endDate: (IntDate)endDate ) } } );
			return new SubscriptionFacade( new SubscriptionProductInfo( m_AppId, "Multi", "Kyuyo" ) );
		}

		[Fact]
		public void Facade_RefusingLicenseManagerRefusesTicketAndStart() {
			var facade = SaveAndCreateFacade( DateTime.Today.AddYears( 1 ) );
			Assert.Contains( "のライセンス情報が見つかりません。", Assert.Throws<SubscriptionException>( () => facade.Initialize() ).Message );
			Assert.Throws<InvalidOperationException>( () => facade.ValidateTicket( "fingerprint" ) );
			Assert.Throws<SubscriptionException>( () => facade.CanAppStart() );
			Assert.Throws<SubscriptionException>( () => facade.CheckAppStart() );
		}

		[Fact]
		public void LicenseConfig_ExpiredLicenseIsRefused() {
			SaveAndCreateFacade( DateTime.Today.AddDays( -1 ) );
			var license = new TormetoLicenseConfig( m_AppId, "Multi" ).Load( "Kyuyo" ).Licenses.Single();
			Assert.Equal( (LMLicenseUsageStatus.OutOfDate, false), (license.UsageStatus, license.CanUse) );
			Assert.Throws<InvalidOperationException>( () => new SubscriptionFacade( new SubscriptionProductInfo( m_AppId, "Multi", "Other" ) ).Initialize() );
		}

		[Fact]
		public void ProductInfo_IsMatchOnlyItsOwnLicenses() {
			var product = new SubscriptionProductInfo( "APP", "Multi", "Kyuyo" );
			Assert.True( product.IsMatch( License( "Module", "APP", "Kyuyo" ) ) );
			Assert.False( product.IsMatch( License( "EditionOption", "APP", "Kyuyo" ) ) );
			Assert.False( product.IsMatch( License( "Edition", "APP", "Other" ) ) );
			var option = new SubscriptionOptionProductInfo( "APP", "OPT1" );
			Assert.True( option.IsMatch( License( "ModuleOption", "APP", "*", "OPT1" ) ) );
			Assert.False( option.IsMatch( License( "EditionOption", "APP", "*", "OPT2" ) ) );
			Assert.False( option.IsMatch( License( "Edition", "APP", "*", "OPT1" ) ) );
		}

		static void WriteEnvironment( string directory, params (string key, string value)[] entries ) {
			Directory.CreateDirectory( directory );
			new XElement( "configuration", new XElement( "Section", new XAttribute( "name", "ProgramEnvironment" ),
				entries.Select( x => new XElement( "Entry", new XAttribute( "key", x.key ), x.value ) ) ) ).Save( Path.Combine( directory, "TORMETO.Application.config" ) );
		}

		[Fact]
		public void TryGetCurrentAppAlias_ReadsTheMultiEnvironmentFile() {
			var home = Path.Combine( Path.GetTempPath(), m_AppId );
			WriteEnvironment( Path.Combine( home, "Bin" ), ("AppId", m_AppId), ("AppAlias", "Multi") );
			using( var key = Registry.LocalMachine.CreateSubKey( @"SOFTWARE\PCAOFC\" + m_AppId ) ) key.SetValue( "HOME", home );
			try {
				Assert.False( SubscriptionFacade.TryGetCurrentAppAlias( m_AppId, false, out var alias ) );
				WriteEnvironment( Path.Combine( AppData, "@Multi" ), ("AppAlias", "Kyuyo") );
				Assert.True( SubscriptionFacade.TryGetCurrentAppAlias( m_AppId, false, out alias ) );
				Assert.Equal( "Kyuyo", alias );
			} finally {
				Registry.LocalMachine.DeleteSubKeyTree( @"SOFTWARE\PCAOFC\" + m_AppId );
				Directory.Delete( home, true );
			}
		}

		class AppConfig : TORMETO.BaseFramework.ApplicationConfigReader {
			readonly string m_Id;
			public AppConfig( string appId ) => m_Id = appId;
			public override string AppId => m_Id;
		}

		/// <summary>ServicesTests の代替認証サーバー: SOAP の各操作と、GET のメンテナンス情報に答える。</summary>
		ServicesTests.StandIn CertServer( int endDate, string maintenance, int webApiValid = 1 ) => new ServicesTests.StandIn( ( request, response ) => {
			if( request.HttpMethod == "GET" ) {
				response.ContentType = "application/json";
				return maintenance;
			}
			return ServicesTests.Soap( ( operation, body ) => operation switch {
				"login3" => $"<certCookie>cookie</certCookie><applicationServiceUrl>{Postgres}</applicationServiceUrl><serviceUserID>U1</serviceUserID>"
					+ $"<certDate>{(int)(IntDate)DateTime.Today}</certDate><certTokenID>token</certTokenID><certInnerAddress>127.0.0.1</certInnerAddress>"
					+ "<contractTypeName>標準</contractTypeName><maxDBSize>5</maxDBSize><status>1</status><validateSession>true</validateSession>",
				"getServiceUser" => "<serviceUser><serviceuserid>U1</serviceuserid></serviceUser><validateSession>true</validateSession>",
				"getServiceApp2" => $"<serviceApp2><appid>{ServicesTests.Arg( body, "appID" )}</appid><appInfo2><systemareaprefix>{m_AppId}</systemareaprefix></appInfo2>"
					+ "<serviceUser2><serviceuserseq>7</serviceuserseq><registdate>0</registdate><servicevalid>1</servicevalid><appserver2/></serviceUser2>"
					+ $"<servicestartdate>20200101</servicestartdate><serviceenddate>{endDate}</serviceenddate><licensekey>0005-ABCD-EFGH-IJKL</licensekey>"
					+ $"<serviceappvalid>{( ServicesTests.Arg( body, "appID" ) == "WebAPI" ? webApiValid : 1 )}</serviceappvalid></serviceApp2><validateSession>true</validateSession>",
				_ => ( m_LoggedOut = ServicesTests.Arg( body, "certTokenID" ) ) == null ? "0" : "1",
			} )( request, response );
		} );

		static T Field<T>( string name ) => (T)typeof( WebConfigurationManager ).GetField( name, BindingFlags.NonPublic | BindingFlags.Static ).GetValue( null );

		ServiceInstance CreateInstance( ServicesTests.StandIn server ) {
			// Web 版の認証サーバー URL（appSettings の SCertUrl11）を代替サーバーに向ける。Mono は SOAP プロキシの初期化後、appSettings を
			// Web の構成（"/"）から読み、構成ファイルを読み直さないため、読み込み済みの構成に加えてセクションのキャッシュを捨てる
			new TORMETO.Services.Certify.Certify().Dispose();
			var settings = ( (Configuration)Field<Hashtable>( "configurations" )[ "/" ] ).AppSettings.Settings;
			settings.Remove( "SCertUrl11" );
			settings.Add( "SCertUrl11", server.CertUrl );
			var cache = Field<object>( "sectionCache" );
			cache.GetType().GetMethod( "Clear" ).Invoke( cache, null );
			Directory.CreateDirectory( Path.Combine( AppData, "@SaaS" ) );
			File.WriteAllText( Path.Combine( AppData, "@SaaS", "TORMETO.Edition.lic" ), $"<BECommonEditionInfo><AppId>{m_AppId}</AppId><AppAlias>SaaS</AppAlias></BECommonEditionInfo>" );
			TORMETO.BaseFramework.ApplicationConfigReader.s_ApplicationConfigReader = new AppConfig( m_AppId );
			try {
				return new ServiceInstance { Session = new WebServiceSession(), ServiceId = "11user", ServicePassword = "pw" };
			} finally {
				TORMETO.BaseFramework.ApplicationConfigReader.s_ApplicationConfigReader = null;
			}
		}

		static void Execute( string database, string sql ) {
			using var connection = new SaasConnection( new SaasConnectionStringBuilder { Host = Postgres, Database = database }.ToString() );
			connection.Open();
			using var command = connection.CreateCommand();
			command.CommandText = sql;
			command.ExecuteNonQuery();
		}

		[Fact]
		public void ServiceInstance_CertifyFillsTheSessionFromLoginAndServiceApp() {
			var database = m_AppId + "C007";
			Execute( "postgres", $"CREATE DATABASE \"{database}\"" );
			try {
				Execute( database, "CREATE TABLE Common_App_SystemInfo (AppId text, Alias text, ProgramVersion text, DataVersion text);"
					+ $"INSERT INTO Common_App_SystemInfo VALUES ('{m_AppId}', 'SaaS', '1.2 ', '3.4')" );
				using var server = CertServer( 0, "[]" );
				var instance = CreateInstance( server );
				Assert.True( instance.Certify() );
				var x = instance.Session;
				Assert.True( instance.IsCertified );
				Assert.Equal( ("11", "token", "U1", 7, Postgres), (x.ServiceDCType, x.ServiceCertToken, x.ServiceUserId, x.ServiceUserSequence, x.AppServerUrl) );
				Assert.Equal( ("1.2", "3.4", "標準", 5), (x.AppProgramVersion, x.AppDataVersion, x.ContractType, x.MaxStorageSize) );
				Assert.Equal( new[] { ("", (int?)5), ("RSASecurID", 1), ("WebAPI", 1) }, x.Licenses.Select( l => (l.Type, l.Value) ) );
			} finally {
				Execute( "postgres", $"DROP DATABASE \"{database}\" WITH (FORCE)" );
			}
		}

		[Fact]
		public void ServiceInstance_ContractOutsideItsDatesAndRunningMaintenanceAreRefused() {
			using( var server = CertServer( (int)(IntDate)DateTime.Today.AddDays( -1 ), "[]" ) )
				Assert.Equal( "116", Assert.Throws<TormetoServiceException>( () => CreateInstance( server ).Certify() ).ErrorCode );
			var running = $"[{{\"id\":1,\"type\":\"Temporary\",\"needAppClose\":true,\"startDateTime\":\"{DateTime.Now.AddHours( -1 ):yyyy/MM/dd HH:mm:ss}\","
				+ $"\"endDateTime\":\"{DateTime.Now.AddHours( 1 ):yyyy/MM/dd HH:mm:ss}\"}}]";
			using( var server = CertServer( 0, running ) )
				Assert.Equal( "106", Assert.Throws<TormetoServiceException>( () => CreateInstance( server ).Certify() ).ErrorCode );
		}

		[Fact]
		public void ServiceInstance_RefusedCertifyIsNotCertifiedAndFinishLogsOut() {
			using var server = CertServer( 0, "[]", webApiValid: 0 );
			var instance = CreateInstance( server );
			instance.Session.ServiceClientType = "WebApi";
			Assert.Equal( "117", Assert.Throws<TormetoServiceException>( () => instance.Certify() ).ErrorCode );
			Assert.False( instance.IsCertified );
			instance.Finish();
			Assert.Equal( "token", m_LoggedOut );
		}
	}
}
