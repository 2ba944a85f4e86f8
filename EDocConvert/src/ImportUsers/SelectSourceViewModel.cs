/*
 * Collects the destination Hub tenant URL and the user-list CSV path, checks them when Next is
 * pressed, and passes the parsed users to the confirmation page through the shared
 * ImportUsersContext singleton. The constructor fills the fields from that context, so values
 * entered earlier show again when the page is revisited. ExecuteNext writes them back to the
 * context only after every check has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// 登録先の TORMETO Hub とユーザー一覧 CSV ファイルを選ぶページの ViewModel です。
	/// </summary>
	internal class SelectSourceViewModel : PageViewModelBase
	{
		private string m_HubUrl;
		private string m_SourceFileName;

		public SelectSourceViewModel(Page page) : base(page)
		{
			NextCommand = new RelayCommand(ExecuteNext);
			CancelCommand = new RelayCommand(() => Messenger.Default.Send("close"));
			OpenFileDialogCommand = new RelayCommand(ExecuteOpenFileDialog);

			// The page starts from whatever the shared context holds, which may be null on the
			// first visit.
			var context = ImportUsersContext.Instance;
			m_HubUrl = context.HubUrl;
			m_SourceFileName = context.SourceFileName;
		}

		/// <summary>
		/// TORMETO Hub テナントの URL を取得または設定します。
		/// </summary>
		public string HubUrl
		{
			get => m_HubUrl;
			set => Set(ref m_HubUrl, value);
		}

		/// <summary>
		/// ユーザー一覧 CSV ファイルのパスを取得または設定します。
		/// </summary>
		public string SourceFileName
		{
			get => m_SourceFileName;
			set => Set(ref m_SourceFileName, value);
		}

		/// <summary>
		/// [参照...] ボタンの Command
		/// </summary>
		public RelayCommand OpenFileDialogCommand { get; }

		private void ExecuteOpenFileDialog()
		{
			var dialog = new OpenFileDialog { Filter = "CSV ファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*" };
			if (dialog.ShowDialog(Window) == true)
			{
				SourceFileName = dialog.FileName;
			}
		}

		/// <summary>
		/// [キャンセル] ボタンの Command
		/// </summary>
		public RelayCommand CancelCommand { get; }

		/// <summary>
		/// [次へ > ] ボタンの Command
		/// </summary>
		public RelayCommand NextCommand { get; }

		private void ExecuteNext()
		{
			// Focus leaves the input fields before their values are read.
			Page.FindDefaultButton()?.Focus();
			var logger = Logger.GetImportUsersLogger();

			// The trimmed URL must give a client. The same client is stored in the context later,
			// so the next page reuses it.
			if (!EDocConvertClient.TryCreate(HubUrl?.Trim(), Window, out var client))
			{
				ShowErrorMessageBox("TORMETO Hub テナントの URL が正しくありません。");
				return;
			}
			// File.Exists is false for a null or empty path, so an empty field also ends here.
			if (!File.Exists(SourceFileName))
			{
				ShowErrorMessageBox("ユーザー一覧の CSV ファイルが見つかりません。");
				return;
			}

			List<ImportUserRecord> users;
			var errors = new List<string>();
			try
			{
				// The header check and the read share one try block, so an I/O failure in either
				// one is logged and reported the same way.
				if (!Tools.HasCsvHeader<ImportUserRecord>(SourceFileName))
				{
					ShowErrorMessageBox("CSV ファイルの見出し行が正しくありません。\n\n見出し行は「ログイン名,氏名,メールアドレス,グループ」としてください。");
					return;
				}
				users = ImportUsersCsvReader.Read(SourceFileName, errors);
			}
			catch (Exception ex)
			{
				logger.Error("CSV ファイルを読み込めませんでした。", ex);
				ShowErrorMessageBox("CSV ファイルを読み込めませんでした。", ex);
				return;
			}

			if (errors.Any())
			{
				logger.Error($"CSV ファイル {SourceFileName} に誤りがあります。\n" + string.Join("\n", errors));
				// The log gets every error, but the dialog shows at most 10. For example, 25
				// errors show the first 10 followed by "その他 計 25 件".
				ShowErrorMessageBox("CSV ファイルに誤りがあります。\n\n" + string.Join("\n", errors.Take(10)) + (errors.Count > 10 ? $"\nその他 計 {errors.Count} 件" : string.Empty));
				return;
			}
			if (!users.Any())
			{
				ShowInfomationMessageBox("登録するユーザーがありません。");
				return;
			}

			var context = ImportUsersContext.Instance;
			context.HubUrl = HubUrl.Trim();
			context.ConvertClient = client;
			context.SourceFileName = SourceFileName;
			// The list is cleared before it is filled, so pressing Next again after going back
			// does not add the users twice.
			context.Users.Clear();
			context.Users.AddRange(users);

			Page.NavigationService.Navigate(new ConfirmPage());
		}
	}
}
