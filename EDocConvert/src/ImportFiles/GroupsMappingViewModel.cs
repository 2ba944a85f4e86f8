/*
 * Drives the wizard page that pairs each source user group with a Hub group, using the group rows
 * and the Hub group list held by the shared ImportFilesContext singleton. Auto-mapping assigns by
 * name match. Creation makes the missing groups on the Hub one at a time and assigns them. Next
 * will not leave while any row is unassigned. IsBusy disables all five commands and shows a wait
 * cursor while groups are being created.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using EDocConvert.Models;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// ユーザー グループに TORMETO Hub グループを割り当てるページの ViewModel です。
	/// </summary>
	public class GroupsMappingViewModel : PageViewModelBase
	{
		private bool m_IsBusy;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="page">ページ。</param>
		public GroupsMappingViewModel(Page page) : base(page)
		{
			AutoMappingCommand = new RelayCommand(ExecuteAutoMapping, () => !IsBusy);
			CreateHubGroupsCommand = new RelayCommand(ExecuteCreateHubGroups, () => !IsBusy);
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
				// Set returns false when the value has not changed, so the cursor and command
				// states are refreshed only on a real change.
				if (Set(ref m_IsBusy, value))
				{
					Page.Cursor = value ? Cursors.Wait : Cursors.Arrow;
					AutoMappingCommand.RaiseCanExecuteChanged();
					CreateHubGroupsCommand.RaiseCanExecuteChanged();
					NextCommand.RaiseCanExecuteChanged();
					BackCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// グループの割り当てを取得します。
		/// </summary>
		public ObservableCollection<GroupMapViewModel> ItemsSource => ImportFilesContext.Instance.GroupMaps;

		/// <summary>
		/// TORMETO Hub のグループを取得します。
		/// </summary>
		public ObservableCollection<ResponseHubGroup> HubGroups => ImportFilesContext.Instance.HubGroups;

		/// <summary>
		/// グループ名の一致する TORMETO Hub グループを割り当てるコマンドを取得します。
		/// </summary>
		public RelayCommand AutoMappingCommand { get; }
		private void ExecuteAutoMapping()
		{
			if (!ShowQuestionMessageBox("ユーザーグループ名に類似する名前の TORMETO Hub グループを自動的に割り当てます。\nよろしいですか？"))
			{
				return;
			}
			foreach (var map in ItemsSource)
			{
				// Overwrites every row, including manual choices; a row with no name match becomes
				// null (unassigned).
				map.HubGroup = HubGroups.FirstOrDefault(g => NameMatcher.IsMatch(map.XGroupName, g.name));
			}
		}

		/// <summary>
		/// 未割り当てのグループを TORMETO Hub に作成して割り当てるコマンドを取得します。
		/// </summary>
		public RelayCommand CreateHubGroupsCommand { get; }
		private async void ExecuteCreateHubGroups()
		{
			// Takes a snapshot of the rows that are still unassigned; if there are none, the
			// method returns without asking.
			var maps = ItemsSource.Where(map => map.HubGroup == null).ToArray();
			if (!maps.Any() || !ShowQuestionMessageBox($"未割り当ての {maps.Length} グループを同じ名前で TORMETO Hub に作成して割り当てます。\nよろしいですか？"))
			{
				return;
			}

			var logger = Logger.GetImportFilesLogger();
			try
			{
				IsBusy = true;
				var client = ImportFilesContext.Instance.ConvertClient;
				foreach (var map in maps)
				{
					// Groups are created one after another. An exception stops the loop, which
					// leaves earlier rows assigned and later ones empty.
					var group = await client.CreateHubGroupPathAsync(map.XGroupName);
					logger.Info($"TORMETO Hub のグループ {group.name} を作成しました。");
					// The check is by id, so a returned group that is already listed is not added
					// a second time.
					if (!HubGroups.Any(g => g.id == group.id))
					{
						HubGroups.Add(group);
					}
					// Assigns the instance held in HubGroups rather than the returned object, so
					// the row refers to an item of the list the page binds to.
					map.HubGroup = HubGroups.First(g => g.id == group.id);
				}
				IsBusy = false;
			}
			catch (Exception ex)
			{
				// Repeated here because the IsBusy = false inside the try is skipped when an
				// exception is thrown.
				IsBusy = false;
				logger.Error("TORMETO Hub のグループを作成できませんでした。", ex);
				ShowErrorMessageBox("TORMETO Hub のグループを作成できませんでした。\n\n" + ex.Message);
			}
		}

		/// <summary>
		/// 次へ進むコマンドを取得します。
		/// </summary>
		public RelayCommand NextCommand { get; }
		private void ExecuteNext()
		{
			// ユーザー グループに TORMETO Hub グループを割り当てていない場合は続行しない
			if (ItemsSource.Any(map => map.HubGroup == null))
			{
				ShowInfomationMessageBox("すべてのユーザーグループに TORMETO Hub グループを割り当ててください。");
				return;
			}
			Page.NavigationService.Navigate(new ImportPage());
		}

		/// <summary>
		/// 戻るコマンドを取得します。
		/// </summary>
		public RelayCommand BackCommand { get; }
		private void ExecuteBack()
		{
			Page.NavigationService.GoBack();
			// Clears this page's bindings after navigating away, so the left page stops updating
			// from the view model.
			BindingOperations.ClearAllBindings(Page);
		}

		/// <summary>
		/// キャンセル コマンドを取得します。
		/// </summary>
		public RelayCommand CancelCommand { get; }
		private void ExecuteCancel()
		{
			// Sends the plain string "close" to the recipients registered on the default
			// Messenger.
			Messenger.Default.Send("close");
		}
	}
}
