using System.IO;
using System.Linq;
using System.Threading;
using EDocConvert.ImportFiles;
using EDocConvert.Models;
using EDocConvert.RewriteLinkUrls;
using TORMETO.Hub.EDoc.Models;
using Xunit;

namespace EDocConvert.Tests {
	public class ImportFilesTests {

		[Fact]
		public void ImportFileResultWriter_RowsAreReadBackByRewriteReader() {
			var file = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName(), "result.csv" );
			try {
				using( var writer = new ImportFileResultWriter( file ) ) {
					writer.Write( new ImportFileResult { IdentityName = "P10V01C001EDX0001", DocumentId = 7, Version = 1, HubUrl = "https://hub/d/n1" } );
					writer.Write( new ImportFileResult { IdentityName = "P10V01C001EDX0001", DocumentId = 7, Version = 2, HubUrl = "https://hub/d/n1" } );
				}
				var rows = ImportedFile.ReadAll( file, CancellationToken.None ).Select( f => $"{f.IdentityName},{f.DocumentId},{f.Version},{f.HubUrl}" );
				Assert.Equal( new[] { "P10V01C001EDX0001,7,1,https://hub/d/n1", "P10V01C001EDX0001,7,2,https://hub/d/n1" }, rows );
			} finally {
				Directory.Delete( Path.GetDirectoryName( file ), true );
			}
		}

		static EDocXFolderTr Folder( int id, int parentId, string fullPath, bool trashed = false, string originalName = null ) =>
			new EDocXFolderTr { Id = id, ParentId = parentId, FullPath = fullPath, Trashed = trashed, OriginalName = originalName };

		static EDocXAcl Acl( int id, int folderId, UserOrGroupType type, int userOrGroupId, AccessControlLevel level ) =>
			new EDocXAcl { Id = id, FolderId = folderId, UserOrGroupType = type, UserOrGroupId = userOrGroupId, Level = level };

		[Fact]
		public void FolderTree_LinksParentsAndInheritsEqualAcls() {
			var folders = new[] { Folder( 2, 0, "Root/" ), Folder( 3, 2, "Root/A/" ), Folder( 4, 3, "Root/A/B/" ), Folder( 5, 2, "Root/x1/", true, "C" ) };
			var acls = new[] {
				Acl( 1, 2, UserOrGroupType.User, 10, AccessControlLevel.Owner ),
				Acl( 2, 3, UserOrGroupType.User, 10, AccessControlLevel.Owner ),
				Acl( 3, 4, UserOrGroupType.User, 10, AccessControlLevel.Owner ),
				Acl( 4, 4, UserOrGroupType.Group, 20, AccessControlLevel.Reader ),
			};

			EDocXFolderTree.BuildFolderTrTree( folders, acls );

			Assert.Equal( new int?[] { null, 2, 3, 2 }, folders.Select( f => f.Parent?.Id ) );
			Assert.Equal( new[] { false, true, false, false }, folders.Select( f => f.InheritAcl ) );
			Assert.Equal( new[] { 20, 10 }, folders[ 2 ].Acls.Select( a => a.UserOrGroupId ) );
			Assert.Equal( new[] { "A", "B" }, EDocXFolderTree.GetHubPath( folders[ 2 ] ) );
			Assert.Equal( new[] { "ごみ箱", "C" }, EDocXFolderTree.GetHubPath( folders[ 3 ] ) );
		}

		[Fact]
		public void FolderTree_CheckingPropagatesToChildrenAndParent() {
			var folders = new[] { Folder( 2, 0, "Root/" ), Folder( 3, 2, "Root/A/" ), Folder( 4, 2, "Root/B/" ) };
			EDocXFolderTree.BuildFolderTrTree( folders, new EDocXAcl[ 0 ] );
			var root = XFolderViewModel.CreateTree( folders ).Single();

			root.IsChecked = true;
			Assert.True( root.Children.All( c => c.IsChecked == true && c.Level == 1 ) );
			root.Children[ 1 ].IsChecked = false;
			Assert.Null( root.IsChecked );
			root.Children[ 0 ].IsChecked = false;
			Assert.False( root.IsChecked );
		}

		[Theory]
		[InlineData( UserMappingType.login_name, "taro", "taro.y" )]
		[InlineData( UserMappingType.preferred_username, "山田 太郎", "やまだ" )]
		[InlineData( UserMappingType.family_given_name, "山田 太郎", "山田太郎" )]
		public void UserMap_ComparesNamesOfMappingType( UserMappingType type, string inputName, string targetName ) {
			var map = new UserMapViewModel( new EDocXAreaUser { UserId = @"DOMAIN\taro", NameCache = "山田 太郎" } );
			var user = new ResponseUser { login_name = "taro.y", preferred_username = "やまだ", family_name = "山田", given_name = "太郎" };

			map.GetMatchNames( user, type, out var input, out var target );

			Assert.Equal( new[] { inputName, targetName }, new[] { input, target } );
		}
	}
}
