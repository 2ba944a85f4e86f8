using System.Collections.Generic;
using System.IO;
using EDocConvert.ImportUsers;
using Xunit;

namespace EDocConvert.Tests {
	public class ImportUsersTests {

		[Fact]
		public void CsvReader_ReadsGoodRowsAndReportsBadRowsWithRowNumbers() {
			var file = Path.GetTempFileName();
			try {
				File.WriteAllText( file, "ログイン名,氏名,メールアドレス,グループ\n"
					+ "yamada,山田 太郎,yamada@example.com,営業部/東京;全社\n"
					+ "suzuki,鈴木 花子\n"
					+ ",佐藤 一郎,sato@example.com,\n"
					+ "tanaka,田中 次郎,tanaka@example.com,\n" );
				var errors = new List<string>();
				var users = ImportUsersCsvReader.Read( file, errors );
				Assert.Equal( new[] { "yamada", "tanaka" }, users.ConvertAll( u => u.LoginName ) );
				Assert.Equal( new[] { 2, 5 }, users.ConvertAll( u => u.Row ) );
				Assert.Equal( new[] { "インデックス 2 の列が見つかりません。 (3行目)", "ログイン名とメールアドレスは省略できません。 (4行目)" }, errors );
			}
			finally {
				File.Delete( file );
			}
		}

		[Fact]
		public void Record_ToRequest_SplitsFullNameAndSetsGroups() {
			var record = new ImportUserRecord { LoginName = "yamada", FullName = "山田　太郎", Email = "yamada@example.com", Groups = "営業部/東京; 全社" };
			Assert.Equal( new[] { "営業部/東京", "全社" }, record.GetGroupPaths() );
			var request = record.ToRequest( new[] { "g1", "g2" } );
			Assert.Equal( "yamada", request.login_name );
			Assert.Equal( "yamada@example.com", request.email );
			Assert.Equal( "山田", request.family_name );
			Assert.Equal( "太郎", request.given_name );
			Assert.Equal( new[] { "g1", "g2" }, request.group_ids );
		}
	}
}
