/*
 * Drives the wizard's first page. It lists the installed products, lets the user pick one and, on
 * Next, connects to that product to learn how it authenticates before moving to the login page or
 * the data-area page. Product discovery starts in the constructor without being awaited, and its
 * results and pre-filled user IDs go into the shared context, so a return to the page reuses them.
 * IsBusy disables both commands and shows a wait cursor while either step runs. Cancel, an empty
 * product list and discovery errors end the wizard through messenger strings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using EDocConvert.Models;
using EDocConvert.ValriVia;

using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.RewriteLinkUrls
{
	internal class WelcomeViewModel : PageViewModelBase
	{
		public WelcomeViewModel(Page page) : base(page)
		{
			NextCommand = new RelayCommand(ExecuteNext, () => !IsBusy);
			CancelCommand = new RelayCommand(ExecuteCancel, () => !IsBusy);
			
			var context = RewriteLinkUrlsContext.Instance;
			var settings = UserSettings.Load();
			Applications = context.Applications;
			// The field is set directly, bypassing the setter, so returning to this page does not
			// clear the context's data areas. The choice falls back from the context's selection
			// to the last saved product and alias, then to the first product, or to null while the
			// list is empty.
			m_SelectedApplication = context.SelectedApplication ?? Applications?.FirstOrDefault(app => app.AppId == settings.LastSelectAppId && app.AppAlias == settings.LastSelectAppAlias) ?? Applications?.FirstOrDefault();
			
			// Not awaited: the constructor returns at once and the task fills the list and the
			// selection later; its exceptions are caught inside.
			FindApplicationsAsync();
		}

		#region バインド用プロパティ

		bool m_IsBusy;

		/// <summary>
		/// ビジー状態
		/// </summary>
		public bool IsBusy
		{
			get
			{
				return m_IsBusy;
			}

			set
			{
				if (Set(ref m_IsBusy, value, nameof(IsBusy)))
				{
					Page.Cursor = value ? Cursors.Wait : Cursors.Arrow;
					NextCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// インストール済 TORMETO 製品の一覧
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<LinkApplication> Applications { get; }

		LinkApplication m_SelectedApplication;

		/// <summary>
		/// 選択中の TORMETO 製品
		/// </summary>
		public LinkApplication SelectedApplication
		{
			get
			{
				return m_SelectedApplication;
			}

			set
			{
				if (Set(ref m_SelectedApplication, value, nameof(SelectedApplication)))
				{
					// Data areas were loaded for the previous product, so they are dropped
					// whenever the selection changes.
					RewriteLinkUrlsContext.Instance.DataAreas.Clear();
					NextCommand.RaiseCanExecuteChanged();
					RaisePropertyChanged(nameof(DatabaseServerType));
					RaisePropertyChanged(nameof(ServerName));
				}
			}
		}

		/// <summary>
		/// 選択中のデータベースサーバー種類
		/// </summary>
		public string DatabaseServerType
		{
			get
			{
				return SelectedApplication?.DisplayDatabaseServerType;
			}
		}

		/// <summary>
		/// 選択中のデータベースサーバー名
		/// </summary>
		public string ServerName
		{
			get
			{
				return SelectedApplication?.DisplayServerName;
			}
		}

		#endregion

		#region コマンド

		/// <summary>
		/// [次へ > ] ボタンの Command
		/// </summary>
		public RelayCommand NextCommand { get; }

		/// <summary>
		/// [次へ > ] ボタン押下時
		/// </summary>
		async void ExecuteNext()
		{
			// The page's choice is copied into the context first because CreateConnection reads
			// the context's selection.
			ToContext();

			var context = RewriteLinkUrlsContext.Instance;
			var app = context.SelectedApplication;

			try
			{
				IsBusy = true;

				using (var conn = context.CreateConnection(null))
				{
					var systemInfo = await TormetoAppUtility.GetSystemInfoAsync(conn, app.AppId);

					// Products with their own database login go to the login page.
					// OS-authenticated products are checked with no user or password and go
					// straight to data-area selection. Any other mode throws and ends in the error
					// box below.
					switch (systemInfo.AppCertify)
					{
						// 個別認証
						case TORMETO.BaseFramework.ApplicationCertifyType.RDBMSAuth:
							Page.NavigationService.Navigate(new LoginPage());
							break;

						// 共通認証
						case TORMETO.BaseFramework.ApplicationCertifyType.OSAuth:
							await TormetoAppUtility.ValidateSystemUserAsync(conn, app.AppId, null, null);
							Page.NavigationService.Navigate(new SelectDataAreasPage());
							break;

						default:
							throw new NotSupportedException();
					}

					// ユーザー設定を保存
					var settings = UserSettings.Load();
					settings.LastSelectAppId = app.AppId;
					settings.LastSelectAppAlias = app.AppAlias;
					settings.Save();
				}

				IsBusy = false;

			}
			catch (Exception ex)
			{
				IsBusy = false;
				ShowErrorMessageBox(null, ex);
			}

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
			Messenger.Default.Send<string>("close");
		}

		/// <summary>
		/// View の入力内容を CONTEXT に変更します。
		/// </summary>
		void ToContext()
		{
			Page.FindDefaultButton()?.Focus();
			RewriteLinkUrlsContext.Instance.SelectedApplication = SelectedApplication;
		}

		#endregion

		async Task FindApplicationsAsync()
		{
			// The list lives in the shared context, so once it is filled, revisiting the page does
			// not search again.
			if (Applications.Any())
			{
				return;
			}

			try
			{
				IsBusy = true;
				var context = RewriteLinkUrlsContext.Instance;

				var found = await new EDocLinkApplicationFinder().FindAsync();
				var settings = UserSettings.Load();
				
				// 前回ログインしたユーザー ID をセット
				foreach (var app in found)
				{
					// Last-used user IDs are trimmed and copied into the context for each found
					// product that has one.
					if (settings.LastLogOnUserId.TryGetValue(app.AppIdWithAlias, out var value))
					{
						context.InputUserIds[app.AppIdWithAlias] = value?.Trim();
					}
				}

				IsBusy = false;

				// With no products, a notice is shown and "finish" is sent, which closes the
				// window without the confirmation that "close" asks for.
				if (found.Any())
				{
					Applications.AddRange(found);
					var selectedApp = context.SelectedApplication ?? Applications?.FirstOrDefault(app => app.AppId == settings.LastSelectAppId && app.AppAlias == settings.LastSelectAppAlias) ?? Applications?.FirstOrDefault();

					SelectedApplication = selectedApp;
				}
				else
				{
					ShowInfomationMessageBox("選択可能な TORMETO 製品がインストールされていません。終了します。");
					Messenger.Default.Send<string>("finish");
				}
			}
			catch (Exception ex)
			{
				IsBusy = false;
				ShowErrorMessageBox(ex.Message);
				Messenger.Default.Send<string>("finish");
			}
		}
	}
}
