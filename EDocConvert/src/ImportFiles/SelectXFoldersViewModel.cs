/*
 * Shows the source folder tree as check boxes and loads it once from the selected data area into
 * ImportFilesContext.XFolders, so the check states survive back and forward navigation. Moving
 * forward requires at least one folder that is not unchecked. It then compares a snapshot of every
 * check state with the one from the last pass, clears the user and group assignments when they
 * differ, and opens the hub folder page. IsBusy disables all three commands while the folders
 * load.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Dapper;
using EDocConvert.Models;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポートする eDOCX フォルダーを選ぶページの ViewModel です。
	/// </summary>
	public class SelectXFoldersViewModel : PageViewModelBase
	{
		private bool m_IsBusy;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="page">ページ。</param>
		public SelectXFoldersViewModel(Page page) : base(page)
		{
			NextCommand = new RelayCommand(ExecuteNext, () => !IsBusy);
			BackCommand = new RelayCommand(ExecuteBack, () => !IsBusy);
			CancelCommand = new RelayCommand(ExecuteCancel, () => !IsBusy);
		}

		/// <summary>
		/// 処理中かどうかを取得または設定します。
		/// </summary>
		public bool IsBusy
		{
			get => m_IsBusy;
			set
			{
				if (Set(ref m_IsBusy, value))
				{
					Page.Cursor = value ? Cursors.Wait : Cursors.Arrow;
					NextCommand.RaiseCanExecuteChanged();
					BackCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// eDOCX フォルダーのツリーを取得します。
		/// </summary>
		public ObservableCollection<XFolderViewModel> FoldersSource => ImportFilesContext.Instance.XFolders;

		/// <summary>
		/// 次へ進むコマンドを取得します。
		/// </summary>
		public RelayCommand NextCommand { get; }
		private void ExecuteNext()
		{
			var context = ImportFilesContext.Instance;
			// Flatten walks the nested Children, so every folder at every depth is considered, not
			// only the roots.
			var folders = FoldersSource.Flatten(f => f.Children).ToArray();
			// A partial (null) state counts as a selection, since it means some descendant is
			// checked.
			if (folders.All(f => f.IsChecked == false))
			{
				ShowInfomationMessageBox("インポートするフォルダを選択してください。");
				return;
			}

			// 選択を変えたらユーザー・グループの割り当てを初期化する
			var checkedStates = string.Join(",", folders.Select(f => f.IsChecked));
			if (context.LastXFoldersChecked != checkedStates)
			{
				context.ClearMaps();
				context.LastXFoldersChecked = checkedStates;
			}
			Page.NavigationService.Navigate(new SelectHubFolderPage());
		}

		/// <summary>
		/// 戻るコマンドを取得します。
		/// </summary>
		public RelayCommand BackCommand { get; }
		private void ExecuteBack()
		{
			Page.NavigationService.GoBack();
			// Bindings are cleared after leaving the page, which detaches the page from this view
			// model.
			BindingOperations.ClearAllBindings(Page);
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
		/// ページの読み込み時にフォルダーの一覧を取得します。
		/// </summary>
		public void OnLoaded(object sender, EventArgs e)
		{
			// Fire-and-forget; RefreshFoldersAsync catches its own exceptions.
			_ = RefreshFoldersAsync();
		}

		private async Task RefreshFoldersAsync()
		{
			var context = ImportFilesContext.Instance;
			// A tree already loaded on an earlier visit is kept together with its checks. The
			// source page clears it when the data area changes.
			if (FoldersSource.Any())
			{
				return;
			}

			try
			{
				IsBusy = true;
				using (var connection = new SqlConnection(context.GetConnectionString(context.SelectedDataArea.Name, false)))
				{
					await connection.OpenAsync();
					// Trashed folders are excluded, and the rows are ordered by FullPath.
					var xFolders = (await connection.QueryAsync<EDocXFolderTr>("SELECT Id, ParentId, Name, FullPath, Trashed FROM Folder WHERE Trashed = 0 ORDER BY FullPath;")).ToArray();
					// This links parents and children with no ACLs, which is what CreateTree
					// needs, because it reads Parent and IsRoot.
					EDocXFolderTree.BuildFolderTrTree(xFolders, Enumerable.Empty<EDocXAcl>());
					FoldersSource.AddRange(XFolderViewModel.CreateTree(xFolders));
				}
				IsBusy = false;
			}
			catch (Exception ex)
			{
				IsBusy = false;
				Logger.GetImportFilesLogger().Error(ex);
				ShowErrorMessageBox("フォルダの一覧を取得できませんでした。\n\n" + ex.Message);
				// With no folders to choose from, the wizard returns to the source page.
				Page.NavigationService.GoBack();
			}
		}
	}
}
