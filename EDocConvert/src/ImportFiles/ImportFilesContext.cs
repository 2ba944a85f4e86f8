using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using EDocConvert.Models;
using TORMETO.BaseFramework;
using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// ファイルのインポート ウィザードのページ間で共有するコンテキストです。
	/// </summary>
	public class ImportFilesContext
	{
		/// <summary>
		/// eDOCX のアプリケーション ID です。
		/// </summary>
		private const string c_EDocXAppId = "EDocX";

		/// <summary>
		/// eDOCX のエディションです。
		/// </summary>
		private const string c_EDocXEdition = "Std";

		/// <summary>
		/// シングルトン インスタンスを初期化します。
		/// </summary>
		private ImportFilesContext()
		{
		}

		/// <summary>
		/// シングルトン インスタンスを取得します。
		/// </summary>
		public static ImportFilesContext Instance { get; } = new ImportFilesContext();

		/// <summary>
		/// eDOCX のデータベース サーバー名を取得または設定します。
		/// </summary>
		public string ServerName { get; set; }

		/// <summary>
		/// eDOCX のデータベースの認証方法を取得または設定します。
		/// </summary>
		public DatabaseCertifyType CertifyType { get; set; } = DatabaseCertifyType.IntegratedWindows;

		/// <summary>
		/// SQL Server 認証のログイン名を取得または設定します。
		/// </summary>
		public string LoginId { get; set; }

		/// <summary>
		/// SQL Server 認証のパスワードを取得または設定します。
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// eDOCX のデータ領域の一覧を取得します。
		/// </summary>
		public ObservableCollection<TormetoDataAreaInfo> DataAreas { get; } = new ObservableCollection<TormetoDataAreaInfo>();

		/// <summary>
		/// インポート元のデータ領域を取得または設定します。
		/// </summary>
		public TormetoDataAreaInfo SelectedDataArea { get; set; }

		/// <summary>
		/// インポート先の TORMETO Hub の URL を取得または設定します。
		/// </summary>
		public string HubUrl { get; set; }

		/// <summary>
		/// TORMETO Hub のクライアントを取得または設定します。
		/// </summary>
		public EDocConvertClient ConvertClient { get; set; }

		/// <summary>
		/// インポートする eDOCX フォルダーのツリーを取得します。
		/// </summary>
		public ObservableCollection<XFolderViewModel> XFolders { get; } = new ObservableCollection<XFolderViewModel>();

		/// <summary>
		/// ごみ箱を含むすべての eDOCX フォルダーを取得します。
		/// </summary>
		public List<EDocXFolderTr> XFoldersAll { get; } = new List<EDocXFolderTr>();

		/// <summary>
		/// TORMETO Hub のフォルダーのツリーを取得します。
		/// </summary>
		public ObservableCollection<HubFolderViewModel> HubFolders { get; } = new ObservableCollection<HubFolderViewModel>();

		/// <summary>
		/// インポート先の TORMETO Hub フォルダーのノード ID を取得または設定します。
		/// </summary>
		public string ImportToFolderNodeId { get; set; }

		/// <summary>
		/// 割り当てを作ったときの eDOCX フォルダーの選択状態を取得または設定します（ページを作り直しても選択の変更を判定するため）。
		/// </summary>
		public string LastXFoldersChecked { get; set; }

		/// <summary>
		/// 領域ユーザーと TORMETO Hub ユーザーの割り当てを取得します。
		/// </summary>
		public ObservableCollection<UserMapViewModel> UserMaps { get; } = new ObservableCollection<UserMapViewModel>();

		/// <summary>
		/// ユーザー グループと TORMETO Hub グループの割り当てを取得します。
		/// </summary>
		public ObservableCollection<GroupMapViewModel> GroupMaps { get; } = new ObservableCollection<GroupMapViewModel>();

		/// <summary>
		/// TORMETO Hub のユーザーを取得します。
		/// </summary>
		public ObservableCollection<ResponseUser> HubUsers { get; } = new ObservableCollection<ResponseUser>();

		/// <summary>
		/// TORMETO Hub のグループを取得します。
		/// </summary>
		public ObservableCollection<ResponseHubGroup> HubGroups { get; } = new ObservableCollection<ResponseHubGroup>();

		/// <summary>
		/// インポート対象の一時テーブルを保持する eDOCX データ領域への接続を取得または設定します。
		/// </summary>
		public SqlConnection Connection { get; set; }

		/// <summary>
		/// インポートするフォルダー数を取得または設定します。
		/// </summary>
		public int ImportFolderCount { get; set; }

		/// <summary>
		/// インポートするコンテンツ (ドキュメントのバージョン) 数を取得または設定します。
		/// </summary>
		public int ImportContentCount { get; set; }

		/// <summary>
		/// eDOCX の TORMETO.Application.config からデータベース サーバーの設定を読み込みます。
		/// </summary>
		public void LoadAppConfigs()
		{
			// Fields are assigned one by one. A failure part-way keeps those already read and
			// leaves the rest at their previous values.
			try
			{
				var cfg = ApplicationConfigReader.Read(c_EDocXAppId, c_EDocXEdition);
				ServerName = cfg.Get("ServerAccess", "DatabaseInstance");
				// Only a value that parses, case-insensitively, to Sql selects SQL Server
				// authentication. A missing, unparsable or other value falls back to integrated
				// Windows.
				CertifyType = Enum.TryParse(cfg.Get("ServerAccess", "DatabaseCertification"), true, out DatabaseCertifyType type) && type == DatabaseCertifyType.Sql ? DatabaseCertifyType.Sql : DatabaseCertifyType.IntegratedWindows;
				LoginId = cfg.Get("ServerAccess", "DatabaseLogin");
				var password = cfg.Get("ServerAccess", "DatabasePassword");
				// An empty stored password stays empty and is never passed to
				// CryptManager_DecryptTripleDES.
				Password = string.IsNullOrEmpty(password) ? string.Empty : password.CryptManager_DecryptTripleDES();
			}
			catch (Exception)
			{
				// eDOCX がこのコンピューターに無い場合は、サーバーを画面で入力する
			}
		}

		/// <summary>
		/// eDOCX のデータベースへの接続文字列を返します。
		/// </summary>
		/// <param name="databaseName">データベース名。NULL の場合は master。</param>
		/// <param name="multipleActiveResultSets">複数のアクティブな結果セットを使うかどうか。</param>
		/// <returns>接続文字列。</returns>
		public string GetConnectionString(string databaseName, bool multipleActiveResultSets)
		{
			// A null server becomes empty, and a null or empty database becomes master. Any type
			// other than Sql uses integrated security.
			var sb = new SqlConnectionStringBuilder
			{
				DataSource = ServerName ?? string.Empty,
				InitialCatalog = string.IsNullOrEmpty(databaseName) ? "master" : databaseName,
				IntegratedSecurity = CertifyType != DatabaseCertifyType.Sql,
				MultipleActiveResultSets = multipleActiveResultSets,
				ApplicationName = "EDocConvert",
			};
			// A login and password are added only for SQL Server authentication.
			if (CertifyType == DatabaseCertifyType.Sql)
			{
				sb.UserID = LoginId ?? string.Empty;
				sb.Password = Password ?? string.Empty;
			}
			return sb.ToString();
		}

		/// <summary>
		/// インポート元のフォルダー以降の状態をクリアします。
		/// </summary>
		public void ClearFolders()
		{
			XFolders.Clear();
			XFoldersAll.Clear();
			// The user and group maps and the temporary tables depend on the folder selection, so
			// they are cleared with it.
			ClearMaps();
		}

		/// <summary>
		/// ユーザー・グループの割り当てと一時テーブルの接続をクリアします。
		/// </summary>
		public void ClearMaps()
		{
			UserMaps.Clear();
			GroupMaps.Clear();
			// Closing the connection also drops the session's local temporary tables, such as
			// #ImportDocument.
			Connection?.Dispose();
			Connection = null;
		}

		/// <summary>
		/// 状態をクリアします。
		/// </summary>
		public void Clear()
		{
			// ServerName, CertifyType, LoginId, Password and LastXFoldersChecked are not reset
			// here, so they carry over to the next run of the wizard.
			ClearFolders();
			DataAreas.Clear();
			SelectedDataArea = null;
			HubUrl = null;
			ConvertClient = null;
			HubFolders.Clear();
			ImportToFolderNodeId = null;
			HubUsers.Clear();
			HubGroups.Clear();
			ImportFolderCount = 0;
			ImportContentCount = 0;
		}
	}
}
