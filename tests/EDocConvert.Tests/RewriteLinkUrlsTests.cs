using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EDocConvert.RewriteLinkUrls;
using EDocConvert.ValriVia;
using TORMETO.SaasClient2;
using Xunit;

namespace EDocConvert.Tests {
	public class RewriteLinkUrlsTests {

		[Fact]
		public void ImportedFile_ReadAll_SkipsRefusedAndDuplicateRows() {
			var file = Path.GetTempFileName();
			try {
				File.WriteAllText( file, "IdentityName,DocumentId,Version,HubUrl\nA,1,1,https://h/1\nA,1,2,https://h/2\nA,2,,\nA,1,1,https://h/3\n" );
				var files = ImportedFile.ReadAll( file, CancellationToken.None ).ToList();
				Assert.Equal( new[] { "https://h/1", "https://h/2" }, files.Select( f => f.HubUrl ) );
			} finally {
				File.Delete( file );
			}
		}

		static DbConnection Connect( string database ) =>
			new Saas2Connection( new Saas2ConnectionStringBuilder { Url = "http://postgres:postgres@127.0.0.1/", Database = database }.ToString() );

		static List<string> Run( DbConnection conn, string sql ) {
			if( conn.State != System.Data.ConnectionState.Open ) conn.Open();
			using var cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			using var reader = cmd.ExecuteReader();
			var values = new List<string>();
			while( reader.Read() ) values.Add( reader.GetString( 0 ) );
			return values;
		}

		static EDocLink Link( string url, int documentId, int? version ) =>
			new EDocLink { Url = url, IdentityName = "A", DocumentId = documentId, Version = version };

		static ImportedFile Imported( int documentId, int version, string hubUrl ) =>
			new ImportedFile { IdentityName = "A", DocumentId = documentId, Version = version, HubUrl = hubUrl };

		[Theory]
		[InlineData( false )]
		[InlineData( true )]
		public async Task EDocLink_RewriteAsync_RewritesOnlyImportedLinks( bool isTestMode ) {
			var database = "rewrite_" + Guid.NewGuid().ToString( "N" );
			using( var admin = Connect( "postgres" ) ) Run( admin, $"CREATE DATABASE {database};" );
			try {
				using var conn = Connect( database );
				Run( conn, "CREATE TABLE EDocLink (URL varchar(200)); INSERT INTO EDocLink VALUES ('u1'), ('u1'), ('u2'), ('u3');" );
				var links = new[] { Link( "u1", 1, 1 ), Link( "u2", 2, null ), Link( "u3", 3, 1 ) };
				var files = new[] { Imported( 1, 1, "h1" ), Imported( 2, 1, "old" ), Imported( 2, 2, "h2" ), Imported( 3, 2, "h3" ) };

				var count = await EDocLink.RewriteAsync( conn, EDocLinkInfo.Supported[0], links, files, isTestMode, CancellationToken.None );

				Assert.Equal( 3, count );
				var expected = isTestMode ? new[] { "u1", "u1", "u2", "u3" } : new[] { "h1", "h1", "h2", "u3" };
				Assert.Equal( expected, Run( conn, "SELECT URL FROM EDocLink ORDER BY URL;" ) );
			} finally {
				Saas2Connection.ClearAllConnections();
				using var admin = Connect( "postgres" );
				Run( admin, $"DROP DATABASE {database};" );
			}
		}
	}
}
