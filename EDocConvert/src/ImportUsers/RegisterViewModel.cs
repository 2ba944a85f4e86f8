/*
 * Runs the bulk registration. It fetches the hub's users keyed by login name, ignoring case. For
 * each CSV record it then resolves the group paths, and either updates the existing user or
 * creates and invites a new one. Progress is reported through bound properties and outcomes are
 * counted. One token source serves both the cancel button and page unload. RegisterAsync turns
 * every outcome into a summary message, which Start passes to FinishPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using GalaSoft.MvvmLight.CommandWpf;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザーを登録するページの ViewModel です。
	/// </summary>
	internal class RegisterViewModel : PageViewModelBase
	{
		/// <summary>
		/// Never replaced, so once it is cancelled, every later check sees cancellation.
		/// </summary>
		private readonly CancellationTokenSource m_CancelTokenSource = new CancellationTokenSource();
		private int m_Maximum;
		private int m_ProgressValue;
		private string m_ProgressMessage;

		public RegisterViewModel(Page page) : base(page)
		{
			CancelCommand = new RelayCommand(ExecuteCancel);

			// ウィンドウが閉じられたら登録を中止する
			page.Unloaded += (s, e) => m_CancelTokenSource.Cancel();
		}

		/// <summary>
		/// 進捗の最大値を取得または設定します。
		/// </summary>
		public int Maximum
		{
			get => m_Maximum;
			set => Set(ref m_Maximum, value);
		}

		/// <summary>
		/// 進捗の値を取得または設定します。
		/// </summary>
		public int ProgressValue
		{
			get => m_ProgressValue;
			set => Set(ref m_ProgressValue, value);
		}

		/// <summary>
		/// 進捗の文を取得または設定します。
		/// </summary>
		public string ProgressMessage
		{
			get => m_ProgressMessage;
			set => Set(ref m_ProgressMessage, value);
		}

		/// <summary>
		/// [中止] ボタンの Command
		/// </summary>
		public RelayCommand CancelCommand { get; }

		private void ExecuteCancel()
		{
			if (ShowQuestionMessageBox("ユーザーの登録を中止しますか？", null, false))
			{
				m_CancelTokenSource.Cancel();
			}
		}

		/// <summary>
		/// 登録を開始します。
		/// </summary>
		public async void Start()
		{
			// RegisterAsync catches its exceptions and always returns a message, so this await
			// completes normally.
			var message = await RegisterAsync(m_CancelTokenSource.Token);
			// After an unload the page may no longer have a navigation service, hence the null
			// checks.
			Page?.NavigationService?.Navigate(new FinishPage(message + $"\n\nログ ファイル: {Logger.GetImportUsersLogger().FileName}"));
		}

		/// <summary>
		/// CSV ファイルの各行のユーザーを TORMETO Hub に登録または更新します。
		/// </summary>
		/// <param name="cancellationToken">処理を中止する場合は、キャンセルトークンを指定してください。</param>
		/// <returns>結果の文。</returns>
		private async Task<string> RegisterAsync(CancellationToken cancellationToken)
		{
			var context = ImportUsersContext.Instance;
			var client = context.ConvertClient;
			var logger = Logger.GetImportUsersLogger();
			logger.Info($"ユーザーの一括登録を開始します。\nTORMETO Hub: {context.HubUrl}\nCSV ファイル: {context.SourceFileName}");

			int created = 0, updated = 0, failed = 0;
			string message;
			try
			{
				// Maximum is the record count, and ProgressValue counts processed rows, so their
				// difference is the number left unprocessed.
				Maximum = context.Users.Count;
				ProgressMessage = "TORMETO Hub のユーザーの一覧を取得しています。";
				client.HubClient.ResetAuthorizeCanceled();
				// Duplicate login names among hub users, ignoring case, make ToDictionary throw.
				// That goes to the general catch before any user is processed.
				var hubUsers = (await client.GetUsersAsync(cancellationToken, true)).ToDictionary(u => u.login_name, StringComparer.OrdinalIgnoreCase);

				foreach (var user in context.Users)
				{
					// Checked before each user. The resulting OperationCanceledException ends the
					// loop through the outer catch.
					cancellationToken.ThrowIfCancellationRequested();
					ProgressMessage = $"{user.LoginName} を登録しています。 ({ProgressValue + 1} / {Maximum})";
					try
					{
						var groupIds = new List<string>();
						foreach (var path in user.GetGroupPaths())
						{
							// A group path that fails here marks only this user as failed.
							groupIds.Add((await client.CreateHubGroupPathAsync(path, cancellationToken)).id);
						}

						var request = user.ToRequest(groupIds);
						if (hubUsers.TryGetValue(user.LoginName, out var hubUser))
						{
							await client.UpdateHubUserAsync(hubUser.user_id, request, cancellationToken);
							updated++;
							logger.Info($"{user.Row}行目: {user.LoginName} を更新しました。");
						}
						else
						{
							hubUser = await client.CreateUserAsync(request, cancellationToken);
							// Recording the new user means a later CSV row with the same login
							// name is updated instead of created again.
							hubUsers[user.LoginName] = hubUser;
							// If the invitation fails, the user stays created but is counted as
							// failed.
							await client.InviteUserAsync(hubUser.user_id, cancellationToken);
							created++;
							logger.Info($"{user.Row}行目: {user.LoginName} を登録し、招待メールを送信しました。");
						}
					}
					catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
					{
						failed++;
						logger.Error($"{user.Row}行目: {user.LoginName} を登録できませんでした。", ex);
					}
					// Incremented for failures too, so ProgressValue counts every row handled.
					ProgressValue++;
				}
				message = "ユーザーの一括登録が完了しました。";
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				message = "ユーザーの一括登録を中止しました。";
			}
			catch (Exception ex)
			{
				logger.Error("ユーザーの一括登録を続行できませんでした。", ex);
				message = "ユーザーの一括登録を続行できませんでした。\n" + ex.Message;
			}

			// For example, 10 users cancelled after 4 rows, with 3 created and 1 failed, give
			// created 3, updated 0, errors 1 and unprocessed 10 - 4 = 6.
			message += $"\n\n新規登録: {created} 人\n更新: {updated} 人\nエラー: {failed} 人\n未処理: {Maximum - ProgressValue} 人";
			logger.Info(message);
			return message;
		}
	}
}
