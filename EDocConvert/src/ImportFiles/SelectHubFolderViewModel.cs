/*
 * Runs the wizard page where the user picks the hub folder to import into. On load it fills the
 * shared HubFolders tree once, starting from the user's tenant root folder. Next stores the
 * selection in ImportFilesContext, checks the destination's permissions on the server and the
 * depth of the checked source folders, then moves to user mapping. Back stores the selection and
 * returns. IsBusy shows a wait cursor during server calls and disables all three commands.
 */
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Ookii.Dialogs.Wpf;
using TORMETO.Hub.EDoc.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using EDocConvert.Models;

namespace EDocConvert.ImportFiles
{
	public class SelectHubFolderViewModel : PageViewModelBase
	{
		public SelectHubFolderViewModel(Page page) : base(page)
		{
			// Every command depends on !IsBusy, so Next, Back and Cancel cannot run while a server
			// request is in progress.
			NextCommand = new RelayCommand(ExecuteNext, () => !IsBusy);
			BackCommand = new RelayCommand(ExecuteBack, () => !IsBusy);
			CancelCommand = new RelayCommand(ExecuteCancel, () => !IsBusy);
		}

		private bool m_IsBusy;
		public bool IsBusy
		{
			get => m_IsBusy;
			set
			{
				// Set returns false when the value is unchanged, so the cursor and the
				// CanExecuteChanged events are only updated on a real change.
				if (Set(ref m_IsBusy, value))
				{
					Page.Cursor = value ? Cursors.Wait : Cursors.Arrow;
					NextCommand.RaiseCanExecuteChanged();
					BackCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public ObservableCollection<HubFolderViewModel> FoldersSource => ImportFilesContext.Instance.HubFolders;

		public RelayCommand NextCommand { get; }
		/// <summary>
		/// Any failure during validation is caught and shown in an error box, and the user stays on
		/// this page.
		/// </summary>
		private async void ExecuteNext()
		{
			ToContext();
			var context = ImportFilesContext.Instance;

			if (string.IsNullOrEmpty(context.ImportToFolderNodeId))
			{
				ShowInfomationMessageBox("インポート先のフォルダを選択してください。");
				return;
			}

			try
			{
				IsBusy = true;

				// インポート先フォルダのチェック
				var permission = await context.ConvertClient.GetPermissionsAsync(new string[] { context.ImportToFolderNodeId }, 1);
				// Each permission must equal all. The first one that does not throws an error, and
				// its message is what the catch block shows.
				if (permission.upload != PermissionValue.all)
				{
					throw new InvalidOperationException("指定したフォルダへのアップロード権限がありません。");
				}
				if (permission.edit_property != PermissionValue.all)
				{
					throw new InvalidOperationException("指定したフォルダへのプロパティの編集権限がありません。");
				}
				if (permission.edit_acl != PermissionValue.all)
				{
					throw new InvalidOperationException("指定したフォルダへのアクセス権限レベルの編集権限がありません。");
				}
				if (permission.create_folder != PermissionValue.all)
				{
					throw new InvalidOperationException("指定したフォルダへのフォルダ作成権限がありません。");
				}
				if (permission.edit_property != PermissionValue.all)
				{
					throw new InvalidOperationException("指定したフォルダへのプロパティの編集権限がありません。");
				}
				if (permission.edit_property != PermissionValue.all)
				{
					throw new InvalidOperationException("指定したフォルダへのプロパティの編集権限がありません。");
				}

				var folderTo = context.HubFolders.Flatten(f => f.Children).FirstOrDefault(f => f.Model.node_id == context.ImportToFolderNodeId);

				// `インポートできないフォルダ`のチェック
				var tooDeepFolders = context.XFolders.Flatten(f => f.Children).Where(f => f.IsChecked == true).Where(f => folderTo.Level + f.Level > 20);
				if (tooDeepFolders.Any())
				{
					// エラーメッセージを作ってスロー
					var msg = new StringBuilder("以下のフォルダはインポート先で階層レベルの上限を超えるため、インポートできません。\n\n");
					// At most six paths are listed. The last line reads "total N" when N is 6 or
					// less, and "others, total N" when it is more.
					foreach (var d in tooDeepFolders.Take(6))
					{
						msg.AppendLine(d.Model.FullPath);
					}
					msg.AppendLine();
					msg.AppendLine(tooDeepFolders.Count() <= 6 ? $"計 {tooDeepFolders.Count()} フォルダ" : $"その他 計 {tooDeepFolders.Count()} フォルダ");
					throw new InvalidOperationException(msg.ToString());
				}
			}
			catch (Exception ex)
			{
				IsBusy = false;
				ShowErrorMessageBox(ex.Message);
				return;
			}
			finally
			{
				IsBusy = false;
			}

			// フォルダが選択できたので、ユーザーを割り当てるためのページへ
			var page = new UsersMappingPage();
			Page.NavigationService.Navigate(page);
		}

		public RelayCommand BackCommand { get; }
		private void ExecuteBack()
		{
			ToContext();
			Page.NavigationService.GoBack();
			BindingOperations.ClearAllBindings(Page);
		}

		public RelayCommand CancelCommand { get; }
		private void ExecuteCancel()
		{
			Messenger.Default.Send("close");
		}

		public void OnLoaded(object sender, EventArgs e)
		{
			// The task is not awaited, so RefreshHubFoldersAsync reports its own errors.
			RefreshHubFoldersAsync().ConfigureAwait(false);
		}

		private async Task RefreshHubFoldersAsync()
		{
			var logger = Logger.GetImportFilesLogger(createNew: false);
			var context = ImportFilesContext.Instance;

			// ----------------------------------------------------------------------------------------
			// すでに過去にダイアログを戻って、フォルダ一覧を取得ができえいる場合は
			// 情報を定期的にリロードしない（選択が初期化されてしまうため）
			// ----------------------------------------------------------------------------------------
			if (context.HubFolders.Any())
			{
				return;
			}

			try
			{
				IsBusy = true;

				FoldersSource.Clear();

				var client = context.ConvertClient;
				client.HubClient.ResetAuthorizeCanceled();

				// ユーザー情報の取得
				var user = await client.GetUserMeAsync();

				// フォルダ一覧の取得
				var tenantFolder = user.tenant_root_folder;
				var folders = await client.GetChildrenAsync(tenantFolder, NodeType.folder, 1);

				// View用に変換
				foreach (var folder in folders)
				{
					// データバインディング用のオブジェクトで再生成してから追加
					FoldersSource.Add(new HubFolderViewModel(folder, Window).WithLoading());
				}

				var firstItem = FoldersSource.FirstOrDefault();
				// The first top-level folder is preselected, so ToContext finds a destination even
				// if the user changes nothing.
				if (firstItem != null)
				{
					firstItem.IsSelected = true;
				}

				IsBusy = false;
			}
			catch (Exception ex)
			{
				// 取得できなかった場合は、もとの画面へ戻る
				IsBusy = false;
				logger.Error(ex);
				ShowErrorMessageBox("フォルダの一覧を取得できませんでした。\n\n" + ex.Message);
				// The tree stays empty after a failure, so the next visit to this page fetches the
				// folders again.
				Page.NavigationService.GoBack();
			}
		}

		private void ToContext()
		{
			var context = ImportFilesContext.Instance;

			// マッピング情報を初期化
			var beforeDestinationId = context.ImportToFolderNodeId;
			// The first selected node found anywhere in the flattened tree becomes the
			// destination. If none is selected the value is null, and ExecuteNext rejects it.
			context.ImportToFolderNodeId = FoldersSource.Flatten(f => f.Children).Where(f => f.IsSelected).Select(f => f.Model.node_id).FirstOrDefault();
			if (beforeDestinationId != context.ImportToFolderNodeId)
			{
				// インポート先のフォルダを変えたら一旦ユーザー・グループのマッピング設定は初期化する
				context.UserMaps.Clear();
				context.GroupMaps.Clear();
			}
		}
	}
}
