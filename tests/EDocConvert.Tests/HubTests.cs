using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using TORMETO.Hub;
using TORMETO.Hub.EDoc;
using TORMETO.Hub.EDoc.Models;
using Xunit;

namespace EDocConvert.Tests {
	/// <summary>
	/// 127.0.0.1 に立てた OpenID / Hub の応答役（HTTP と HTTPS）に対する TORMETO.Hub.Core のテストです。
	/// </summary>
	public sealed class HubTests : IDisposable {

		const string c_ClientId = "test-client";
		readonly HttpListener m_Listener = new HttpListener();
		static readonly RSA s_Rsa = new RSACryptoServiceProvider( 2048 );
		readonly string m_Base, m_Secure;
		string m_IssuerSuffix = "";
		/// <summary>HTTPS の応答役の証明書（CN=127.0.0.1）と、それを Mono の利用者の信頼済みルートに置くファイル（名前は openssl x509 -hash の値）。</summary>
		static readonly X509Certificate2 s_Certificate = new X509Certificate2( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Data", "hub-test.pfx" ), "" );
		readonly string m_TrustFile = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), ".mono", "new-certs", "Trust", "88d0bdcb.0" );
		int m_Failures;
		/// <summary>HTTP の待ちの上限（Hub の HttpClient は無期限に待つため）。</summary>
		readonly CancellationToken m_Timeout = new CancellationTokenSource( TimeSpan.FromSeconds( 60 ) ).Token;

		static int FreePort() {
			var tcp = new TcpListener( IPAddress.Loopback, 0 );
			tcp.Start();
			var port = ( (IPEndPoint)tcp.LocalEndpoint ).Port;
			tcp.Stop();
			return port;
		}

		public HubTests() {
			m_Base = $"http://127.0.0.1:{FreePort()}";
			m_Secure = $"https://127.0.0.1:{FreePort()}";
			Directory.CreateDirectory( Path.GetDirectoryName( m_TrustFile ) );
			File.WriteAllText( m_TrustFile, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String( s_Certificate.RawData, Base64FormattingOptions.InsertLineBreaks ) + "\n-----END CERTIFICATE-----\n" );
			typeof( HttpListener ).GetField( "certificate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance ).SetValue( m_Listener, s_Certificate ); // Mono の HttpListener が HTTPS で使う証明書
			m_Listener.Prefixes.Add( m_Base + "/" );
			m_Listener.Prefixes.Add( m_Secure + "/" );
			m_Listener.Start();
			Task.Run( Serve );
		}

		public void Dispose() {
			m_Listener.Close();
			File.Delete( m_TrustFile );
		}

		async Task Serve() {
			while ( true ) {
				var context = await m_Listener.GetContextAsync();
				try {
					var (status, body) = Answer( context.Request.Url.GetLeftPart( UriPartial.Authority ), context.Request.Url.AbsolutePath, new StreamReader( context.Request.InputStream ).ReadToEnd() );
					var bytes = Encoding.UTF8.GetBytes( body );
					context.Response.StatusCode = status;
					context.Response.ContentType = "application/json";
					context.Response.OutputStream.Write( bytes, 0, bytes.Length );
					context.Response.Close();
				} catch ( Exception ) {
					context.Response.Abort(); // 答えられない要求も待たせたままにしない
				}
			}
		}

		(int, string) Answer( string site, string path, string form ) {
			var key = s_Rsa.ExportParameters( false );
			switch ( path ) {
				case "/auth/v1/.well-known/openid-configuration":
					return (200, new JObject { ["issuer"] = site + "/auth", ["jwks_uri"] = site + "/auth/v1/jwks" }.ToString());
				case "/auth/v1/jwks":
					return (200, new JObject { ["keys"] = new JArray( new JObject { ["kty"] = "RSA", ["kid"] = "k1", ["use"] = "sig",
						["n"] = Base64UrlEncoder.Encode( key.Modulus ), ["e"] = Base64UrlEncoder.Encode( key.Exponent ) } ) }.ToString());
				case "/auth/v1/connect/Token":
					var jwt = new JwtSecurityToken( site + "/auth" + m_IssuerSuffix, c_ClientId, new[] { new Claim( "nonce", "n1" ) }, DateTime.UtcNow, DateTime.UtcNow.AddHours( 1 ),
						new SigningCredentials( new RsaSecurityKey( s_Rsa ) { KeyId = "k1" }, SecurityAlgorithms.RsaSha256 ) );
					return (200, new JObject { ["access_token"] = "good", ["refresh_token"] = "r2", ["expires_in"] = 3600,
						["id_token"] = new JwtSecurityTokenHandler().WriteToken( jwt ) }.ToString());
				case "/auth/v1/connect/introspect":
					return (200, new JObject { ["active"] = form.Contains( "token=good" ) }.ToString());
				case "/g/api/v1/users/me":
					return (200, "{\"login_name\":\"yamada\"}");
				case "/forbidden":
					return (403, "{}");
				default:
					m_Failures++;
					return (500, "{}");
			}
		}

		Task<TokenInfo> RefreshAsync( string site, string nonce ) => OpenIdUtility.RefreshTokenAsync( site + "/auth/v1", site + "/auth", site + "/g/api/v1",
			new TokenInfo { client_id = c_ClientId, endpoint = site, refresh_token = "r1", nonce = nonce }, "P10V01", "test", m_Timeout );

		[Fact]
		public async Task RefreshToken_ValidatesIdTokenAndReadsLoginName() {
			var token = await RefreshAsync( m_Secure, "n1" );
			Assert.Equal( "good", token.access_token );
			Assert.Equal( "yamada", token.login_name );
			// 署名の鍵は平文の HTTP では受け取らない
			await Assert.ThrowsAsync<TormetoHubAuthorizationException>( () => RefreshAsync( m_Base, "n1" ) );
		}

		[Theory]
		[InlineData( "/other", "n1" )]
		[InlineData( "", "n2" )]
		public async Task RefreshToken_RefusesWrongIssuerOrNonce( string issuerSuffix, string nonce ) {
			m_IssuerSuffix = issuerSuffix;
			await Assert.ThrowsAsync<TormetoHubAuthorizationException>( () => RefreshAsync( m_Secure, nonce ) );
		}

		[Fact]
		public async Task IntrospectToken_AsksTheAuthority() {
			Assert.True( await OpenIdUtility.IntrospectTokenAsync( m_Base + "/auth/v1", new TokenInfo { client_id = c_ClientId, access_token = "good" }, TokenType.access_token, m_Timeout ) );
			Assert.False( await OpenIdUtility.IntrospectTokenAsync( m_Base + "/auth/v1", new TokenInfo { client_id = c_ClientId, access_token = "bad" }, TokenType.access_token, m_Timeout ) );
		}

		[Fact]
		public async Task HttpClientService_RetriesServerErrorThenThrows() {
			var ex = await Assert.ThrowsAsync<TormetoHubException>( () => HttpClientService.SendAsync( new HttpRequestMessage( HttpMethod.Get, m_Base + "/fail" ), m_Timeout ) );
			Assert.Equal( HttpStatusCode.InternalServerError, ex.StatusCode );
			Assert.Equal( 6, m_Failures );
		}

		[Fact]
		public async Task HttpClientService_HandsForbiddenBackToTheCaller() {
			var response = await HttpClientService.SendAsync( new HttpRequestMessage( HttpMethod.Get, m_Base + "/forbidden" ), m_Timeout );
			Assert.IsType<TormetoHubAccessDeniedException>( await response.CreateExceptionAsync() );
		}

		[Fact]
		public void TokenInfo_IsSavedReadBackAndRemoved() {
			var dir = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) );
			var old = Environment.GetEnvironmentVariable( "XDG_CONFIG_HOME" );
			Environment.SetEnvironmentVariable( "XDG_CONFIG_HOME", dir );
			try {
				new TokenInfo { client_id = c_ClientId, endpoint = "https://t1.hub.tormeto.jp", access_token = "a1", refresh_token = "r1" }.Save();
				var read = TokenInfo.Get( c_ClientId, "https://t1.hub.tormeto.jp/d/abc" );
				Assert.Equal( "r1", read.refresh_token );
				read.Remove();
				Assert.Null( TokenInfo.Get( c_ClientId, "https://t1.hub.tormeto.jp" ) );
			} finally {
				Environment.SetEnvironmentVariable( "XDG_CONFIG_HOME", old );
				Directory.Delete( dir, true );
			}
		}

		[Fact]
		public void TryCreateEndpointUrl_CutsToTheSiteOfTheSettingsFile() {
			Assert.True( TokenInfo.TryCreateEndpointUrl( "https://t1.hub.tormeto.jp/d/abc?x=1", out var url ) );
			Assert.Equal( "https://t1.hub.tormeto.jp", url );
			Assert.False( TokenInfo.TryCreateEndpointUrl( "http://t1.hub.tormeto.jp", out _ ) );
		}

		[Fact]
		public void WithCookie_SendsTheValueAsIssued() {
			var cookies = new CookieContainer();
			cookies.Add( new Cookie( "token", "a+b/c==", "/", "t1.hub.tormeto.jp" ) );
			var request = new HttpRequestMessage( HttpMethod.Get, "https://t1.hub.tormeto.jp/x" ).WithCookie( cookies );
			Assert.Equal( "token=a+b/c==", Assert.Single( request.Headers.GetValues( "Cookie" ) ) );
		}

		[Fact]
		public void CodeChallenge_OfTheRfc7636Example() {
			Assert.Equal( "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", OpenIdUtility.CreateCodeChallenge( "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk" ) );
		}

		[Theory]
		[InlineData( HttpStatusCode.Unauthorized, typeof( TormetoHubAuthorizationException ) )]
		[InlineData( HttpStatusCode.Forbidden, typeof( TormetoHubAccessDeniedException ) )]
		[InlineData( HttpStatusCode.Conflict, typeof( TormetoHubConflictException ) )]
		[InlineData( HttpStatusCode.BadRequest, typeof( TormetoHubException ) )]
		public async Task CreateException_PicksTheKindByStatus( HttpStatusCode status, Type type ) {
			var response = new HttpResponseMessage( status ) { Content = new StringContent( "{\"status\":0,\"code\":\"E1\",\"message\":\"だめです\",\"domain\":\"d\",\"trace\":\"t\"}" ) };
			var ex = (TormetoHubException)await response.CreateExceptionAsync();
			Assert.Equal( type, ex.GetType() );
			Assert.Equal( (status, "E1", "だめです", "d", "t"), (ex.StatusCode, ex.Code, ex.Message, ex.Domain, ex.Trace) );
		}

		[Fact]
		public void ReadOnlyRangeStream_CutsPartsThatAddUp() {
			var inner = new MemoryStream( new byte[ 250 ] );
			var lengths = new long[ 3 ];
			for ( var i = 0; i < 3; i++ ) {
				using ( var part = new ReadOnlyRangeStream( inner, 100 ) )
				using ( var copy = new MemoryStream() ) {
					part.CopyTo( copy );
					Assert.Equal( part.Length, copy.Length );
					lengths[ i ] = copy.Length;
				}
			}
			Assert.Equal( new long[] { 100, 100, 50 }, lengths );
			Assert.Equal( 250, inner.Position );
		}

		[Fact]
		public void TryGetNodeMessage_ReadsNodeIdOrRefusesMalformed() {
			Assert.True( new ResponseJob { state = JobState.completed, message = "{\"node_id\":\"n1\"}" }.TryGetNodeMessage( out var node ) );
			Assert.Equal( "n1", node.node_id );
			Assert.False( new ResponseJob { state = JobState.completed, message = "失敗" }.TryGetNodeMessage( out _ ) );
		}
	}
}
