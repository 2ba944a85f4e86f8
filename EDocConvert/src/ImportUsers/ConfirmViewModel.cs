/*
 * Shows the users read from the CSV file and the target hub URL from ImportUsersContext. After a
 * yes answer it moves to RegisterPage, which starts registering as soon as it loads.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Data;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// 登録するユーザーを確認するページの ViewModel です。
	/// </summary>
	internal class ConfirmViewModel : PageViewModelBase
	{
		public ConfirmViewModel(Page page) : base(page)
		{
			// These commands have no CanExecute condition, so they are always enabled.
			NextCommand = new RelayCommand(ExecuteNext);
			BackCommand = new RelayCommand(ExecuteBack);
			CancelCommand = new RelayCommand(() => Messenger.Default.Send("close"));
		}

		/// <summary>
		/// 登録するユーザーの一覧を取得します。
		/// </summary>
		public List<ImportUserRecord> Users => ImportUsersContext.Instance.Users;

		/// <summary>
		/// 案内の文を取得します。
		/// </summary>
		public string Message => $"TORMETO Hub テナント {ImportUsersContext.Instance.HubUrl} に次の {Users.Count} 人のユーザーを登録します。既にあるログイン名のユーザーは更新し、新しく登録したユーザーには招待メールを送信します。";

		/// <summary>
		/// [登録] ボタンの Command
		/// </summary>
		public RelayCommand NextCommand { get; }

		private void ExecuteNext()
		{
			// Navigation happens only after a yes answer, because the next page begins writing to
			// the hub at once.
			if (ShowQuestionMessageBox("ユーザーを登録しますか？", null, false))
			{
				Page.NavigationService.Navigate(new RegisterPage());
			}
		}

		/// <summary>
		/// [< 戻る] ボタンの Command
		/// </summary>
		public RelayCommand BackCommand { get; }

		private void ExecuteBack()
		{
			Page.NavigationService.GoBack();
			// Clears this page's bindings after leaving it, detaching the page from its view
			// model.
			BindingOperations.ClearAllBindings(Page);
		}

		/// <summary>
		/// [キャンセル] ボタンの Command
		/// </summary>
		public RelayCommand CancelCommand { get; }
	}
}
