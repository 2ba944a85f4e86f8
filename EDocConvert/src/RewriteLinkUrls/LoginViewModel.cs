/*
 * Login step of the link-rewrite wizard. It lists the selected product's system users, then checks
 * an entered user ID and password against the product database before going on to data-area
 * selection. Input moves through RewriteLinkUrlsContext: ToContext stores it per AppIdWithAlias,
 * and ExecuteNext then validates context.UserId and context.Password. While the user list is
 * loading or a login check is running, IsBusy disables all three commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using EDocConvert.Models;

using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// ログインページのバインド用データです。
	/// </summary>
	internal class LoginViewModel : PageViewModelBase
	{
		bool m_IsBusy;

		string m_UserId;

		/// <summary>
		/// <see cref="LoginViewModel"/> クラスのインスタンスを初期化します。
		/// </summary>
		public LoginViewModel(Page page) : base(page)
		{
			// Every command is disabled while IsBusy is true, so Next, Back and Cancel cannot
			// start during a load or a login check.
			NextCommand = new RelayCommand(ExecuteNext, () => !IsBusy);
			BackCommand = new RelayCommand(ExecuteBack, () => !IsBusy);
			CancelCommand = new RelayCommand(ExecuteCancel, () => !IsBusy);

			var context = RewriteLinkUrlsContext.Instance;
			Users = context.Users;
			m_UserId = context.UserId;
			// PasswordBox.Password is not a dependency property and cannot be bound, so the saved
			// password is written straight into the control.
			PasswordBox.Password = context.Password;

			// The load runs without being awaited. LoadUsersAsync catches its own exceptions and
			// shows them, so the discarded task does not hide a failure.
			_ = LoadUsersAsync();
		}

		#region バインド用プロパティ

		/// <summary>
		/// ビジー状態
		/// </summary>
		public bool IsBusy
		{
			get => m_IsBusy;
			set
			{
				// The cursor and command states are updated only when the value actually changes.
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
		/// 選択中の製品名
		/// </summary>
		public string AppName => RewriteLinkUrlsContext.Instance.SelectedApplication?.AppNameWithEdition;

		/// <summary>
		/// 製品のユーザー一覧
		/// </summary>
		public ObservableCollection<TormetoSysUser> Users { get; }

		/// <summary>
		/// 入力されたユーザー ID
		/// </summary>
		public string UserId
		{
			get => m_UserId;
			set => Set(ref m_UserId, value);
		}

		/// <summary>
		/// パスワードの入力欄
		/// </summary>
		PasswordBox PasswordBox => (PasswordBox)Page.FindName("PasswordBoxPassword");

		#endregion

		#region コマンド

		/// <summary>
		/// [次へ > ] ボタンの Command
		/// </summary>
		public RelayCommand NextCommand { get; }

		/// <summary>
		/// [次へ > ] ボタン押下時: ユーザー ID とパスワードを確認し、データ領域の選択へ進みます。
		/// </summary>
		async void ExecuteNext()
		{
			// ToContext runs first, so the context holds the current input before it is checked,
			// and before navigation.
			ToContext();

			var context = RewriteLinkUrlsContext.Instance;
			var app = context.SelectedApplication;
			if (string.IsNullOrEmpty(context.UserId))
			{
				ShowInfomationMessageBox("ユーザー ID を入力してください。");
				return;
			}

			try
			{
				IsBusy = true;

				using (var conn = context.CreateConnection())
				{
					// A failed login is expected to surface as an exception. The catch below shows
					// its Message to the user.
					await conn.ValidateSystemUserAsync(app.AppId, context.UserId, context.Password);
				}

				// ユーザー設定を保存
				var settings = UserSettings.Load();
				// The last successful user ID is remembered per AppIdWithAlias, and only after
				// validation succeeds.
				settings.LastLogOnUserId[app.AppIdWithAlias] = context.UserId;
				settings.Save();

				// IsBusy is reset before navigating, so the cursor and commands are restored if
				// the user comes back to this page.
				IsBusy = false;
				Page.NavigationService.Navigate(new SelectDataAreasPage());
			}
			catch (Exception ex)
			{
				IsBusy = false;
				Logger.GetRewriteLinkUrlsLogger().Error("ログインできませんでした。", ex);
				ShowErrorMessageBox(ex.Message);
			}
		}

		/// <summary>
		/// [< 戻る] ボタンの Command
		/// </summary>
		public RelayCommand BackCommand { get; }

		/// <summary>
		/// [< 戻る] ボタン押下時
		/// </summary>
		void ExecuteBack()
		{
			ToContext();
			Page.NavigationService.GoBack();
			// Bindings on this page are cleared after going back, so the discarded page no longer
			// updates this view model.
			BindingOperations.ClearAllBindings(Page);
		}

		/// <summary>
		/// [キャンセル] ボタンの Command
		/// </summary>
		public RelayCommand CancelCommand { get; }

		/// <summary>
		/// [キャンセル] ボタン押下時
		/// </summary>
		void ExecuteCancel()
		{
			Messenger.Default.Send("close");
		}

		/// <summary>
		/// View の入力内容を CONTEXT に変更します。
		/// </summary>
		void ToContext()
		{
			Page.FindDefaultButton()?.Focus();

			var context = RewriteLinkUrlsContext.Instance;
			var key = context.SelectedApplication.AppIdWithAlias;
			// The user ID is trimmed but the password is stored exactly as typed.
			context.InputUserIds[key] = UserId?.Trim();
			context.InputPasswords[key] = PasswordBox.Password;
		}

		#endregion

		/// <summary>
		/// 製品のユーザー一覧を読み込みます。
		/// </summary>
		async Task LoadUsersAsync()
		{
			var context = RewriteLinkUrlsContext.Instance;

			try
			{
				IsBusy = true;
				using (var conn = context.CreateConnection())
				{
					// The list is replaced only after the query succeeds. On failure the previous
					// entries stay and an error is shown.
					var users = await conn.GetSysUsersAsync(context.SelectedApplication.AppId);
					Users.Clear();
					Users.AddRange(users);
				}
				IsBusy = false;
			}
			catch (Exception ex)
			{
				IsBusy = false;
				ShowErrorMessageBox(null, ex);
			}
		}
	}
}
