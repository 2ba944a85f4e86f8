/*
 * Collects the source SQL Server connection, the data area to import from and the target hub URL,
 * and mirrors them to and from the shared ImportFilesContext singleton. The constructor restores
 * earlier values from the context, and ToContext writes the edited connection fields back at the
 * start of each command, so a refresh or a move forward always uses the latest input. Refreshing
 * lists the server's databases that hold a dbo.ContentLink table into the shared DataAreas
 * collection. Moving forward validates the input, clears later wizard choices in the context when
 * the data area or hub changes, and then opens the folder page. IsBusy disables all three commands
 * while the query runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Dapper;
using EDocConvert.Models;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using TORMETO.BaseFramework;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポート元の eDOCX とインポート先の TORMETO Hub を指定するページの ViewModel です。
	/// </summary>
	public class SelectSourceViewModel : PageViewModelBase
	{
		private bool m_IsBusy;
		private DatabaseCertifyType m_CertifyType;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="page">ページ。</param>
		public SelectSourceViewModel(Page page) : base(page)
		{
			// Each command is disabled while IsBusy is true, and the IsBusy setter re-raises
			// CanExecuteChanged for all three.
			RefreshDataAreasCommand = new RelayCommand(ExecuteRefreshDataAreas, () => !IsBusy);
			NextCommand = new RelayCommand(ExecuteNext, () => !IsBusy);
			CancelCommand = new RelayCommand(ExecuteCancel, () => !IsBusy);

			// Restoring from the context keeps earlier input when the wizard comes back to this
			// page.
			var context = ImportFilesContext.Instance;
			ServerName = context.ServerName;
			// Assigned to the field rather than the property, so no change notification is raised
			// during construction.
			m_CertifyType = context.CertifyType;
			LoginId = context.LoginId;
			Password = context.Password;
			SelectedDataArea = context.SelectedDataArea;
			HubUrl = context.HubUrl;
		}

		/// <summary>
		/// 処理中かどうかを取得または設定します。
		/// </summary>
		public bool IsBusy
		{
			get => m_IsBusy;
			set
			{
				// Set returns false when the value is unchanged, so the cursor and the commands
				// are only refreshed on a real change.
				if (Set(ref m_IsBusy, value))
				{
					Page.Cursor = value ? Cursors.Wait : Cursors.Arrow;
					RefreshDataAreasCommand.RaiseCanExecuteChanged();
					NextCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// eDOCX のデータベース サーバー名を取得または設定します。
		/// </summary>
		public string ServerName { get; set; }

		/// <summary>
		/// 選択できる認証方法を取得します。
		/// </summary>
		public DatabaseCertifyType[] CertifyTypes { get; } = { DatabaseCertifyType.IntegratedWindows, DatabaseCertifyType.Sql };

		/// <summary>
		/// 認証方法を取得または設定します。
		/// </summary>
		public DatabaseCertifyType CertifyType
		{
			get => m_CertifyType;
			set
			{
				if (Set(ref m_CertifyType, value))
				{
					// IsSqlCertify is derived from CertifyType, so bindings must be told to
					// re-read it whenever CertifyType changes.
					RaisePropertyChanged(nameof(IsSqlCertify));
				}
			}
		}

		/// <summary>
		/// SQL Server 認証かどうかを取得します。
		/// </summary>
		public bool IsSqlCertify => CertifyType == DatabaseCertifyType.Sql;

		/// <summary>
		/// ログイン名を取得または設定します。
		/// </summary>
		public string LoginId { get; set; }

		/// <summary>
		/// パスワードを取得または設定します。
		/// </summary>
		public string Password { get; set; }

		/// <summary>
		/// eDOCX のデータ領域の一覧を取得します。
		/// </summary>
		public ObservableCollection<TormetoDataAreaInfo> DataAreas => ImportFilesContext.Instance.DataAreas;

		/// <summary>
		/// 選択したデータ領域を取得または設定します。
		/// </summary>
		public TormetoDataAreaInfo SelectedDataArea { get; set; }

		/// <summary>
		/// TORMETO Hub の URL を取得または設定します。
		/// </summary>
		public string HubUrl { get; set; }

		/// <summary>
		/// データ領域の一覧を取得するコマンドを取得します。
		/// </summary>
		public RelayCommand RefreshDataAreasCommand { get; }
		/// <summary>
		/// Declared async void, so every exception from the awaited calls has to be caught below.
		/// </summary>
		private async void ExecuteRefreshDataAreas()
		{
			// The context must hold the typed server and credentials first, because the connection
			// string is built from the context.
			ToContext();
			var context = ImportFilesContext.Instance;
			try
			{
				IsBusy = true;
				using (var connection = new SqlConnection(context.GetConnectionString(null, false)))
				{
					await connection.OpenAsync();

					// eDOCX のテーブルを持つデータベースをデータ領域とする
					var areas = await connection.QueryAsync<TormetoDataAreaInfo>(
@"SELECT name AS Name FROM sys.databases
WHERE database_id > 4 AND HAS_DBACCESS(name) = 1 AND OBJECT_ID(QUOTENAME(name) + N'.dbo.ContentLink', N'U') IS NOT NULL
ORDER BY name;");
					// The query has already finished here, so a failure leaves the old list
					// untouched; on success the list is replaced in place, keeping the same
					// collection instance bound.
					DataAreas.Clear();
					DataAreas.AddRange(areas);
				}
				// This keeps the previous choice when a database with that name is still listed
				// and otherwise takes the first. For example, a previous "B" with the list A, B, C
				// gives B, a previous "Z" gives A, and an empty list gives null.
				SelectedDataArea = DataAreas.FirstOrDefault(area => area.Name == context.SelectedDataArea?.Name) ?? DataAreas.FirstOrDefault();
				// SelectedDataArea is an auto-property without notification, so the change is
				// raised by hand.
				RaisePropertyChanged(nameof(SelectedDataArea));
				// IsBusy is cleared before the message box, so the cursor and the buttons are
				// restored while it is shown.
				IsBusy = false;
				if (!DataAreas.Any())
				{
					ShowInfomationMessageBox("eDOCX のデータ領域が見つかりません。");
				}
			}
			catch (Exception ex)
			{
				IsBusy = false;
				Logger.GetImportFilesLogger().Error(ex);
				ShowErrorMessageBox("データ領域の一覧を取得できませんでした。\n\n" + ex.Message);
			}
		}

		/// <summary>
		/// 次へ進むコマンドを取得します。
		/// </summary>
		public RelayCommand NextCommand { get; }
		private void ExecuteNext()
		{
			// Runs before validation, so the typed values stay in the context even when the checks
			// below stop the move.
			ToContext();
			var context = ImportFilesContext.Instance;

			if (SelectedDataArea == null)
			{
				ShowInfomationMessageBox("インポート元のデータ領域を選択してください。");
				return;
			}
			if (string.IsNullOrWhiteSpace(HubUrl))
			{
				ShowInfomationMessageBox("TORMETO Hub の URL を入力してください。");
				return;
			}

			// データ領域を選び直したらフォルダーの選択から初期化する
			if (context.SelectedDataArea != SelectedDataArea)
			{
				context.ClearFolders();
			}
			context.SelectedDataArea = SelectedDataArea;

			// TORMETO Hub を変えたらインポート先と割り当てを初期化する
			if (context.ConvertClient == null || context.HubUrl != HubUrl.Trim())
			{
				// If this fails, the data-area choice above has already been stored, but the hub
				// settings stay as they were.
				if (!EDocConvertClient.TryCreate(HubUrl.Trim(), Window, out var client))
				{
					ShowInfomationMessageBox("TORMETO Hub の URL が正しくありません。");
					return;
				}
				context.ConvertClient = client;
				// The URL is stored trimmed, so the comparison above ignores surrounding spaces
				// when it decides whether the hub changed.
				context.HubUrl = HubUrl.Trim();
				// A new hub invalidates the target folders, the chosen import folder and the user
				// and group assignments.
				context.HubFolders.Clear();
				context.ImportToFolderNodeId = null;
				context.ClearMaps();
			}

			Logger.GetImportFilesLogger().Info($"インポート元: {context.ServerName} {context.SelectedDataArea.Name}、インポート先: {context.HubUrl}");
			Page.NavigationService.Navigate(new SelectXFoldersPage());
		}

		/// <summary>
		/// キャンセル コマンドを取得します。
		/// </summary>
		public RelayCommand CancelCommand { get; }
		private void ExecuteCancel()
		{
			Messenger.Default.Send("close");
		}

		/// <summary>
		/// Moving focus to the default button first commits a text box's pending binding update,
		/// since WPF text bindings update on lost focus by default.
		/// </summary>
		private void ToContext()
		{
			Page.FindDefaultButton()?.Focus();
			var context = ImportFilesContext.Instance;
			context.ServerName = ServerName?.Trim();
			context.CertifyType = CertifyType;
			context.LoginId = LoginId?.Trim();
			// The password is not trimmed, because spaces may be part of it.
			context.Password = Password;
		}
	}
}
