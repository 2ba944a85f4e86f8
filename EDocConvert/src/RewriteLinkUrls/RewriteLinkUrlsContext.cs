/*
 * Holds the rewrite wizard's state in one shared instance that every page reads and writes. That
 * state covers the found products and the chosen one, users, typed IDs and passwords keyed
 * case-insensitively by AppIdWithAlias, data areas, target sites, the source file and a scratch
 * SQLite file. CreateConnection builds an unopened SQL Server or cloud connection for the chosen
 * product. CreateSqliteConnection creates the scratch database and its two tables the first time
 * it is needed. Clear resets everything and deletes the scratch file; the window calls it on
 * close, so a later run starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.Common;
using System.Reflection;

using Dapper;

using EDocConvert.Models;
using EDocConvert.ValriVia;

using TORMETO.BaseFramework;
using TORMETO.Services;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// 次世代 eDoc テーブルのURLを書き換えコンバートします。
	/// ウィンドウ間で共有するコンテキスト。
	/// </summary>
	class RewriteLinkUrlsContext
	{
		/// <summary>
		/// インストール済 TORMETO 製品の一覧
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<LinkApplication> Applications { get; } = new System.Collections.ObjectModel.ObservableCollection<LinkApplication>();

		/// <summary>
		/// 選択中の TORMETO 製品
		/// </summary>
		public LinkApplication SelectedApplication { get; set; }

		/// <summary>
		/// ユーザー一覧
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<TormetoSysUser> Users { get; } = new System.Collections.ObjectModel.ObservableCollection<TormetoSysUser>();

		/// <summary>
		/// 入力されたユーザー ID
		/// </summary>
		public Dictionary<string, string> InputUserIds { get; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// 入力されたパスワード
		/// </summary>
		public Dictionary<string, string> InputPasswords { get; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// 雛形明細書インストール情報一覧
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<DataAreaViewModel> DataAreas { get; } = new System.Collections.ObjectModel.ObservableCollection<DataAreaViewModel>();
		
		/// <summary>
		/// 選択中のPCAクラウド製品における次世代eDoc連携用URLのアクセス先サイト情報一覧
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<TargetSiteViewModel> EDocXSites { get; } = new System.Collections.ObjectModel.ObservableCollection<TargetSiteViewModel>();

		/// <summary>
		/// ユーザーが指定したファイルのパス
		/// </summary>
		public string SourceFileName { get; set; }

		/// <summary>
		/// 作業用 SQLite のパス
		/// </summary>
		public string SqliteFileName { get; private set; }

		/// <summary>
		/// テストモードで動作中かどうか
		/// </summary>
		public bool IsTestMode { get; }

		/// <summary>
		/// シングルトンインスタンスのコンストラクタ
		/// </summary>
		private RewriteLinkUrlsContext()
		{
			// Test mode is on when a file named "testmode" sits beside the running assembly; it is
			// read once, because the instance is built once.
			var testmodeFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "testmode");
			IsTestMode = File.Exists(testmodeFile);
		}

		/// <summary>
		/// ユーザー ID
		/// </summary>
		public string UserId
		=> SelectedApplication?.AppIdWithAlias != null && InputUserIds.TryGetValue(SelectedApplication.AppIdWithAlias, out var value) ? value : string.Empty;

		/// <summary>
		/// パスワード
		/// </summary>
		public string Password
		=> SelectedApplication?.AppIdWithAlias != null && InputPasswords.TryGetValue(SelectedApplication.AppIdWithAlias, out var pass) ? pass : string.Empty;


		/// <summary>
		/// 状態をクリアします。
		/// </summary>
		public void Clear()
		{
			Applications.Clear();
			SelectedApplication = null;
			Users.Clear();
			InputUserIds.Clear();
			InputPasswords.Clear();
			DataAreas.Clear();
			SourceFileName = null;
			EDocXSites.Clear();
			// The scratch database belongs to the run as well, so its file is deleted and its path
			// forgotten.
			DropSqliteFile();
		}


		/// <summary>
		/// 製品 DB に対する DbConnection を作成します。
		/// </summary>
		/// <param name="databaseName">データベース名</param>
		/// <returns></returns>
		public DbConnection CreateConnection(string databaseName = null)
		{
			// A product must be chosen first; the connection is only constructed, not opened, and
			// the caller owns and disposes it.
			var app = SelectedApplication;
			if (app == null)
			{
				throw new InvalidOperationException("製品が選択されていません。");
			}

			try
			{
				if (app.IsSQLServer)
				{
					databaseName = !string.IsNullOrEmpty(databaseName) ? databaseName : "P10V01C001SYS";
					var sb = new System.Data.SqlClient.SqlConnectionStringBuilder()
					{
						DataSource = app.DatabaseInstance,
						InitialCatalog = databaseName,
					};
					// Sa logs in with the stored database login and password, WindowsNT uses the
					// current Windows account, and any other type throws NotSupportedException.
					switch (app.DatabaseCertification)
					{
						case DatabaseCertifyType.Sa:
							sb.IntegratedSecurity = false;
							sb.UserID = app.DatabaseLogin;
							sb.Password = app.DatabasePassword;
							break;

						case DatabaseCertifyType.WindowsNT:
							sb.IntegratedSecurity = true;
							break;

						default:
							throw new NotSupportedException();
					}
					return new System.Data.SqlClient.SqlConnection(sb.ToString());
				}
				else if (app.IsSaaS)
				{
					// The cloud path needs a saved certificate session for this AppId; without one
					// the user must authenticate in the product first, so this throws.
					if (!CloudUtility.TryGetCertClientSession(app.AppId, out var ccs))
					{
						throw new Exception("PCAクラウドの認証情報を取得できませんでした。PCAクラウド製品からサービス認証を行ってください。");
					}

					var seq = ccs.Sequence;
					// Login2 trades the session's service URL and cookie for the inner address,
					// token and application URL used in the connection string below.
					var loginResult = CloudUtility.Login2(ccs.GetCertServiceUrl(ccs.DcType), ccs.CertCookie);
					// An empty or null name defaults to a name that embeds the session sequence
					// padded to three digits; for example, Sequence 7 gives P10V01C007SYS.
					databaseName = !string.IsNullOrEmpty(databaseName) ? databaseName : $"P10V01C{seq:D03}SYS";
					var sb = new TORMETO.SaasClient2.Saas2ConnectionStringBuilder()
					{
						CertInnerAddress = loginResult.certInnerAddress,
						CertToken = loginResult.certTokenID,
						Url = loginResult.applicationServiceUrl,
						Database = databaseName,
					};
					return new TORMETO.SaasClient2.Saas2Connection(sb.ToString());
				}

				throw new NotSupportedException();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// 作業用 SQLite への接続を作ります。
		/// </summary>
		/// <param name="forceNew">true なら新規 SQLite ファイルを作る</param>
		/// <returns></returns>
		public System.Data.SQLite.SQLiteConnection CreateSqliteConnection(bool forceNew = false)
		{
			try
			{
				if (forceNew)
				{
					// forceNew deletes the current file first, which makes the check below create
					// a fresh one.
					DropSqliteFile();
				}

				var created = false;
				// A new file is made when no path is set yet or the file is gone, for example
				// after DropSqliteFile has set the path to null.
				if (!File.Exists(SqliteFileName ?? string.Empty))
				{
					SqliteFileName = Path.Combine(Path.GetTempPath(), $"EDocConvert-{DateTime.Now:yyyyMMdd_HHmmss}.sqlite");
					System.Data.SQLite.SQLiteConnection.CreateFile(SqliteFileName);
					created = true;
				}

				var sb = new System.Data.SQLite.SQLiteConnectionStringBuilder()
				{
					DataSource = SqliteFileName,
					ForeignKeys = true,
				};

				var conn = new System.Data.SQLite.SQLiteConnection(sb.ToString());

				// Tables are created only for a newly made file, so an existing scratch database
				// keeps its rows across calls.
				if (created)
				{
					// ImportedFile allows one row per IdentityName, DocumentId and Version through
					// its unique index, so inserting the same triple twice fails; EDocLink rows
					// get an auto-increment Id and may have a null Version.
					foreach (var ddl in new string[]
					{
						@"
DROP TABLE IF EXISTS ImportedFile;
CREATE TABLE ImportedFile (
  IdentityName TEXT NOT NULL,
  DocumentId INTEGER NOT NULL,
  Version INTEGER NOT NULL,
  HubUrl TEXT NOT NULL
);
CREATE UNIQUE INDEX IX_ImportedFile ON ImportedFile (
  IdentityName, DocumentId, Version
);
",
						@"
DROP TABLE IF EXISTS EDocLink;
CREATE TABLE EDocLink (
  Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
  DatabaseName TEXT NOT NULL,
  Url TEXT NOT NULL,
  SiteUrl TEXT NOT NULL,
  IdentityName TEXT NOT NULL,
  DocumentId INTEGER NOT NULL,
  Version INTEGER NULL
);
",
						})
					{
						// Dapper opens the closed connection for each statement and closes it
						// again, so the connection is returned closed.
						conn.Execute(ddl);
					}
				}

				return conn;
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// 作業用 SQLite ファイルを削除します。
		/// </summary>
		public void DropSqliteFile()
		{
			var file = SqliteFileName ?? string.Empty;
			if (File.Exists(file))
			{
				try
				{
					// A failed delete is ignored; the path is still cleared below, so the next
					// SQLite connection starts a new file.
					File.Delete(file);
				}
				catch
				{
				}
			}
			SqliteFileName = null;
		}


		/// <summary>
		/// シングルトンインスタンス
		/// </summary>
		public static RewriteLinkUrlsContext Instance { get; } = new RewriteLinkUrlsContext();
	}
}
