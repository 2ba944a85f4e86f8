/*
 * Runs the link-URL rewrite. It reads the imported files and the checked sites' links from the
 * SQLite work database, groups the links by product database name, and calls EDocLink.RewriteAsync
 * once per data area with its own connection. Maximum is the number of areas, and ProgressValue
 * goes up after each area finishes. InProgress enables Finish only when idle and Cancel only while
 * a run is active. Cancel fires m_CancelTokenSource, which exists only during a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

using Dapper;

using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// 実行ページのバインド用データです。チェックしたサイトのリンク済み URL を Hub の URL に書き換えます。
	/// </summary>
	internal class ProgressViewModel : PageViewModelBase
	{
		bool m_InProgress;
		int m_Maximum;
		int m_ProgressValue;
		string m_ProgressMessage;
		bool m_IsProgressError;

		/// <summary>
		/// キャンセルトークン ソース (実行中のみ使用)
		/// </summary>
		CancellationTokenSource m_CancelTokenSource;

		/// <summary>
		/// <see cref="ProgressViewModel"/> クラスのインスタンスを初期化します。
		/// </summary>
		public ProgressViewModel(Page page) : base(page)
		{
			// Finish is available only once no run is in progress.
			NextCommand = new RelayCommand(() => Messenger.Default.Send("finish"), () => !InProgress);
			CancelCommand = new RelayCommand(ExecuteCancel, () => InProgress);
		}

		#region バインド用プロパティ

		/// <summary>
		/// 実行中かどうか
		/// </summary>
		public bool InProgress
		{
			get => m_InProgress;
			set
			{
				if (Set(ref m_InProgress, value))
				{
					NextCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// 進捗の最大値
		/// </summary>
		public int Maximum
		{
			get => m_Maximum;
			set => Set(ref m_Maximum, value);
		}

		/// <summary>
		/// 進捗の値
		/// </summary>
		public int ProgressValue
		{
			get => m_ProgressValue;
			set => Set(ref m_ProgressValue, value);
		}

		/// <summary>
		/// 進捗のメッセージ
		/// </summary>
		public string ProgressMessage
		{
			get => m_ProgressMessage;
			set => Set(ref m_ProgressMessage, value);
		}

		/// <summary>
		/// エラーが発生したかどうか
		/// </summary>
		public bool IsProgressError
		{
			get => m_IsProgressError;
			set => Set(ref m_IsProgressError, value);
		}

		#endregion

		#region コマンド

		/// <summary>
		/// [完了] ボタンの Command (ウィンドウを閉じます)
		/// </summary>
		public RelayCommand NextCommand { get; }

		/// <summary>
		/// [キャンセル] ボタンの Command
		/// </summary>
		public RelayCommand CancelCommand { get; }

		/// <summary>
		/// [キャンセル] ボタン押下時: 確認の上、書き換えを中止します。
		/// </summary>
		void ExecuteCancel()
		{
			if (ShowQuestionMessageBox("リンク済み URL の書き換えを中止しますか？", null, false))
			{
				// The null check covers a Cancel that arrives after the run's finally block has
				// cleared the source.
				m_CancelTokenSource?.Cancel();
			}
		}

		#endregion

		/// <summary>
		/// チェックしたサイトのリンク済み URL を、データ領域ごとにインポート済みファイルの Hub URL に書き換えます。
		/// テストモードでは製品 DB を更新しません。
		/// </summary>
		public async Task RewriteAsync()
		{
			var context = RewriteLinkUrlsContext.Instance;
			var app = context.SelectedApplication;
			var logger = Logger.GetRewriteLinkUrlsLogger();
			// Each run gets a fresh token source, so an earlier cancellation does not affect a new
			// run.
			m_CancelTokenSource = new CancellationTokenSource();
			var cancellationToken = m_CancelTokenSource.Token;

			try
			{
				InProgress = true;
				IsProgressError = false;
				logger.Info(context.IsTestMode ? "テストモードでリンク済み URL を確認します。製品DBは更新しません。" : "リンク済み URL を書き換えます。");

				// 作業用データベースから、チェックしたサイトのリンク済み URL とインポート済みファイルを読み込む。
				List<ImportedFile> files;
				var links = new List<EDocLink>();
				using (var connSqlite = context.CreateSqliteConnection())
				{
					// Every imported file is loaded regardless of site. Each link is matched to a
					// file later by IdentityName and DocumentId.
					files = connSqlite.Query<ImportedFile>("SELECT IdentityName, DocumentId, Version, HubUrl FROM ImportedFile;").ToList();
					foreach (var site in context.EDocXSites.Where(s => s.IsChecked))
					{
						logger.Info($"サイトURL: {site.SiteUrl}, 領域識別名: {site.IdentityName}", "  ");
						links.AddRange(connSqlite.Query<EDocLink>("SELECT DatabaseName, Url, SiteUrl, IdentityName, DocumentId, Version FROM EDocLink WHERE SiteUrl = @SiteUrl AND IdentityName = @IdentityName;", new { site.SiteUrl, site.IdentityName }));
					}
				}

				// Links are grouped by product database. For example, 3 links in database A and 2
				// in B give 2 groups, Maximum = 2, and messages "(1 / 2)" then "(2 / 2)".
				var areas = links.GroupBy(link => link.DatabaseName).ToList();
				Maximum = areas.Count;
				ProgressValue = 0;
				var total = 0;
				foreach (var area in areas)
				{
					// Cancellation is checked between areas here, and between links inside
					// EDocLink.RewriteAsync.
					cancellationToken.ThrowIfCancellationRequested();
					ProgressMessage = $"データ領域 [{area.Key}] のリンク済み URL を書き換えています。 ({ProgressValue + 1} / {Maximum})";

					// Each data area is opened by its database name and closed before the next
					// area starts.
					using (var conn = context.CreateConnection(area.Key))
					{
						var count = await EDocLink.RewriteAsync(conn, app.EDocLinkInfo, area, files, context.IsTestMode, cancellationToken);
						logger.Info($"データ領域 [{area.Key}]: {(context.IsTestMode ? "書き換え対象" : "書き換え済み")} URL {count:#,0} 件", "  ");
						total += count;
					}
					++ProgressValue;
				}

				var text = context.IsTestMode
					? $"テストモードのため製品DBは更新していません。書き換え対象のリンク済み URL は {total:#,0} 件です。"
					: $"リンク済み URL の書き換えは完了しました。 ({total:#,0} 件)";
				ProgressMessage = text;
				logger.Info(text);
			}
			catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
			{
				const string Text = "タスクはユーザーによってキャンセルされました。";
				ProgressMessage = Text;
				logger.Info(Text);
			}
			catch (Exception ex)
			{
				// The error flag is set only for real failures. A user cancel leaves it false.
				IsProgressError = true;
				const string Text = "リンク済み URL の書き換え中にエラーが発生しました。";
				ProgressMessage = Text;
				logger.Error(Text, ex);
				ShowErrorMessageBox(Text, ex);
			}
			finally
			{
				// In every outcome the run ends here: Finish is re-enabled, Cancel is disabled,
				// and the token source is dropped.
				InProgress = false;
				m_CancelTokenSource = null;
			}
		}
	}
}
