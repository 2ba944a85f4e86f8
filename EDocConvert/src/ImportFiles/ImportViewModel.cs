/*
 * Runs the last wizard step. It creates the checked eDOCX folders on the Hub and applies their
 * access lists. It then uploads every version whose ContentState is not 0 for each document in the
 * #ImportDocument temp table, writing one CSV row per version. Created paths are cached, so each
 * folder is made once with its parents first, and trashed items go under a trash folder. Progress,
 * cancellation and the button states are kept in step through InProgress, IsFinished and a
 * cancellation source that is set while ImportAsync runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using Dapper;
using EDocConvert.Models;
using EDocConvert.RewriteLinkUrls;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using TORMETO.Hub;
using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポートの確認と実行のページの ViewModel です。
	/// </summary>
	public class ImportViewModel : PageViewModelBase
	{
		private bool m_InProgress;
		private bool m_IsFinished;
		private int m_Maximum = 1;
		private int m_ProgressValue;
		private string m_ProgressMessage = "[インポート開始] を押すと、インポートを開始します。";
		private string m_ResultFileName;
		/// <summary>
		/// Set at the start of ImportAsync and cleared at its end; ExecuteCancel uses it to request
		/// a stop.
		/// </summary>
		private CancellationTokenSource m_CancelTokenSource;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="page">ページ。</param>
		public ImportViewModel(Page page) : base(page)
		{
			// After finishing, Next (now labelled 完了) is the only one of the three that stays
			// enabled. During the import only Cancel stays enabled, so the run can be stopped.
			NextCommand = new RelayCommand(ExecuteNext, () => !InProgress);
			BackCommand = new RelayCommand(ExecuteBack, () => !InProgress && !IsFinished);
			CancelCommand = new RelayCommand(ExecuteCancel, () => !IsFinished);
		}

		/// <summary>
		/// インポート中かどうかを取得または設定します。
		/// </summary>
		public bool InProgress
		{
			get => m_InProgress;
			set
			{
				if (Set(ref m_InProgress, value))
				{
					NextCommand.RaiseCanExecuteChanged();
					BackCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// インポートが終わったかどうかを取得または設定します。
		/// </summary>
		public bool IsFinished
		{
			get => m_IsFinished;
			set
			{
				if (Set(ref m_IsFinished, value))
				{
					// NextText is derived from IsFinished, so its change is raised here.
					RaisePropertyChanged(nameof(NextText));
					BackCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// 次へボタンの表示を取得します。
		/// </summary>
		public string NextText => IsFinished ? "完了" : "インポート開始";

		/// <summary>
		/// インポート元のデータ領域名を取得します。
		/// </summary>
		public string DataAreaName => ImportFilesContext.Instance.SelectedDataArea?.Name;

		/// <summary>
		/// インポート先の TORMETO Hub の URL を取得します。
		/// </summary>
		public string HubUrl => ImportFilesContext.Instance.HubUrl;

		/// <summary>
		/// インポートするフォルダー数を取得します。
		/// </summary>
		public int ImportFolderCount => ImportFilesContext.Instance.ImportFolderCount;

		/// <summary>
		/// インポートするドキュメントのバージョン数を取得します。
		/// </summary>
		public int ImportContentCount => ImportFilesContext.Instance.ImportContentCount;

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
		/// 進捗のメッセージを取得または設定します。
		/// </summary>
		public string ProgressMessage
		{
			get => m_ProgressMessage;
			set => Set(ref m_ProgressMessage, value);
		}

		/// <summary>
		/// 結果ファイルのパスを取得または設定します。
		/// </summary>
		public string ResultFileName
		{
			get => m_ResultFileName;
			set => Set(ref m_ResultFileName, value);
		}

		/// <summary>
		/// インポートの開始、または終了後にウィザードを閉じるコマンドを取得します。
		/// </summary>
		public RelayCommand NextCommand { get; }
		private async void ExecuteNext()
		{
			// After a run, the same button sends "finish" instead of importing again.
			if (IsFinished)
			{
				Messenger.Default.Send("finish");
				return;
			}
			if (!ShowQuestionMessageBox("eDOCX のフォルダとドキュメントを TORMETO Hub にインポートします。\nよろしいですか？", null, false))
			{
				return;
			}
			await ImportAsync();
		}

		/// <summary>
		/// 戻るコマンドを取得します。
		/// </summary>
		public RelayCommand BackCommand { get; }
		private void ExecuteBack()
		{
			Page.NavigationService.GoBack();
			BindingOperations.ClearAllBindings(Page);
		}

		/// <summary>
		/// インポートの中止、またはウィザードを閉じるコマンドを取得します。
		/// </summary>
		public RelayCommand CancelCommand { get; }
		private void ExecuteCancel()
		{
			// Before the import starts, this closes the wizard. During the import it only requests
			// cancellation after confirmation, and ImportAsync reacts at its next token check.
			if (!InProgress)
			{
				Messenger.Default.Send("close");
			}
			else if (ShowQuestionMessageBox("インポートを中止しますか？", null, false))
			{
				m_CancelTokenSource?.Cancel();
			}
		}

		/// <summary>
		/// チェックしたフォルダー、そのアクセス権とドキュメントを TORMETO Hub にインポートし、結果ファイルを書き込みます。
		/// </summary>
		private async Task ImportAsync()
		{
			var context = ImportFilesContext.Instance;
			var client = context.ConvertClient;
			var identityName = context.SelectedDataArea.Name;
			var logger = Logger.GetImportFilesLogger();
			// Requires every row to have an assignment (the group page enforces this for groups);
			// duplicate model IDs would make ToDictionary throw.
			var users = context.UserMaps.ToDictionary(map => map.Model.Id, map => map.HubUser.user_id);
			var groups = context.GroupMaps.ToDictionary(map => map.Model.Id, map => map.HubGroup.id);
			// IsChecked != false keeps folders that are true and those that are null
			// (indeterminate).
			var folders = context.XFoldersAll.Where(f => f.IsChecked != false).ToArray();
			var folderNodeIds = new Dictionary<int, string>();
			// The entry for the path with no elements is the import target itself and ends the
			// recursion in ensureFolderAsync.
			var pathNodeIds = new Dictionary<string, string> { [string.Empty] = context.ImportToFolderNodeId };
			var errorCount = 0;
			var token = (m_CancelTokenSource = new CancellationTokenSource()).Token;

			// インポート先のパスのフォルダーを (無ければ親から順に) 作る
			async Task<string> ensureFolderAsync(string[] path)
			{
				var key = string.Join("/", path);
				if (!pathNodeIds.TryGetValue(key, out var nodeId))
				{
					// Example: for ["A", "B"] the key is "A/B". If it is missing, the method
					// recurses to ["A"] and then to [], which hits the preset target entry. It
					// then creates A and B under it and caches both keys.
					var parentId = await ensureFolderAsync(path.Take(path.Length - 1).ToArray());
					nodeId = pathNodeIds[key] = await client.CreateFolderAsync(parentId, path.Last(), token);
					logger.Info($"フォルダ {key} を作成しました。");
				}
				return nodeId;
			}

			// eDOCX のアクセス権を割り当てた TORMETO Hub のユーザー・グループのアクセス権にする
			object toHubAcl(EDocXAcl acl)
			{
				var isUser = acl.UserOrGroupType == UserOrGroupType.User;
				// An entry whose user or group has no mapping returns null, and the caller filters
				// it out.
				var found = (isUser ? users : groups).TryGetValue(acl.UserOrGroupId, out var id);
				return found ? new { user_or_group_type = isUser ? "user" : "group", user_or_group_id = id, access_level = ToAccessLevel(acl.Level).ToString() } : null;
			}

			InProgress = true;
			// One step per folder plus one per document version. Example: 3 folders and 10
			// versions give 13. Math.Max keeps the value at 1 when there is nothing to import.
			Maximum = Math.Max(1, folders.Length + context.ImportContentCount);
			ProgressValue = 0;
			// The result file is created before any Hub call and closed after the try, even on
			// cancellation or failure.
			using (var writer = new ImportFileResultWriter(ImportFileResultWriter.CreateFileName(identityName)))
			{
				ResultFileName = writer.FileName;
				logger.Info($"インポートを開始します。インポート元: {context.ServerName} {identityName}、インポート先: {context.HubUrl} ({context.ImportToFolderNodeId})、フォルダ {context.ImportFolderCount} 件、バージョン {context.ImportContentCount} 件、結果ファイル: {writer.FileName}");
				try
				{
					foreach (var folder in folders)
					{
						// Cancellation is checked between folders; the exception goes to the outer
						// OperationCanceledException handler and ends the whole run.
						token.ThrowIfCancellationRequested();
						ProgressMessage = $"フォルダ {folder.FullPath} を作成しています。 ({ProgressValue} / {Maximum})";
						try
						{
							var nodeId = await ensureFolderAsync(EDocXFolderTree.GetHubPath(folder));
							// 親と同じアクセス権は継承する。インポート先直下とごみ箱のフォルダーには明示する
							var inherit = folder.InheritAcl && !folder.Trashed && folder.Parent != null && !folder.Parent.IsRoot;
							// The root folder itself never receives access entries.
							if (!folder.IsRoot && !inherit)
							{
								await client.UpdateAclAsync(nodeId, false, folder.Acls.Select(toHubAcl).Where(acl => acl != null).ToArray(), token);
							}
							// Only folders that were created are recorded, so documents in a
							// failed folder fail later with "インポート先のフォルダがありません。".
							folderNodeIds[folder.Id] = nodeId;
						}
						catch (Exception ex) when (!token.IsCancellationRequested)
						{
							// The error is counted and the loop goes on. When cancellation has
							// been requested, the filter lets the exception reach the outer
							// handlers instead.
							errorCount++;
							logger.Error($"フォルダ {folder.FullPath} をインポートできませんでした。", ex);
						}
						ProgressValue++;
					}

					// Reads the #ImportDocument temp table through the shared connection; temp
					// tables belong to the session that created them. Trashed = 0 sorts first, so
					// non-trashed documents come first.
					var documents = (await context.Connection.QueryAsync<EDocXDocument>("SELECT * FROM #ImportDocument ORDER BY Trashed, FullPath;")).ToArray();
					var folderById = context.XFoldersAll.ToDictionary(f => f.Id);
					foreach (var document in documents)
					{
						token.ThrowIfCancellationRequested();
						// Ordering by Version lets the first version create the file that the
						// later versions are added to.
						var contents = (await context.Connection.QueryAsync<EDocXContentLink>("SELECT * FROM ContentLink WHERE DocumentId = @Id AND ContentState <> 0 ORDER BY Version;", new { document.Id })).ToArray();
						// Progress is set to this end value even when the document fails part way,
						// so the bar stays in line with the planned count.
						var progressEnd = ProgressValue + contents.Length;
						try
						{
							if (!folderNodeIds.TryGetValue(document.FolderId, out var nodeId))
							{
								throw new InvalidOperationException("インポート先のフォルダがありません。");
							}
							// A trashed document in a folder that is not trashed goes to the same
							// path under the trash folder; for example, folder ["A", "B"] becomes
							// ["ごみ箱", "A", "B"].
							if (document.Trashed && !folderById[document.FolderId].Trashed)
							{
								nodeId = await ensureFolderAsync(new[] { "ごみ箱" }.Concat(EDocXFolderTree.GetHubPath(folderById[document.FolderId])).ToArray());
							}
							await ImportDocumentAsync(client, writer, identityName, document, contents, nodeId, users, token);
							logger.Info($"ドキュメント {document.DisplayFullpath} (ID: {document.Id}) の {contents.Length} 版をインポートしました。");
						}
						catch (Exception ex) when (!token.IsCancellationRequested)
						{
							errorCount++;
							logger.Error($"ドキュメント {document.DisplayFullpath} (ID: {document.Id}) をインポートできませんでした。", ex);
						}
						ProgressValue = progressEnd;
					}

					ProgressMessage = errorCount == 0 ? "インポートが完了しました。" : $"インポートが完了しましたが、{errorCount} 件のエラーがありました。";
					logger.Info(ProgressMessage);
					// The log file is named only when there were errors.
					ShowInfomationMessageBox($"{ProgressMessage}\n\n結果ファイル: {writer.FileName}" + (errorCount == 0 ? string.Empty : $"\nログ ファイル: {logger.FileName}"));
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
					// Reached only when cancellation was requested. The finally block still marks
					// the page finished, so a stopped import cannot be started again from this
					// page.
					ProgressMessage = "インポートを中止しました。";
					logger.Info(ProgressMessage);
				}
				catch (Exception ex)
				{
					// Any other error, such as the document query failing, abandons all remaining
					// items.
					ProgressMessage = "インポート中にエラーが発生しました。";
					logger.Error(ProgressMessage, ex);
					ShowErrorMessageBox(ProgressMessage, ex);
				}
				finally
				{
					// Runs on every outcome; afterwards Next shows 完了 and sends "finish".
					InProgress = false;
					IsFinished = true;
					m_CancelTokenSource = null;
				}
			}
		}

		/// <summary>
		/// ドキュメントの各バージョンとタイム スタンプをインポートし、結果ファイルに書き込みます。
		/// </summary>
		private async Task ImportDocumentAsync(EDocConvertClient client, ImportFileResultWriter writer, string identityName, EDocXDocument document, EDocXContentLink[] contents, string folderNodeId, Dictionary<int, string> users, CancellationToken token)
		{
			// Starts as the folder node. After the first version it becomes the created file's
			// node, so later versions are imported into that file.
			var nodeId = folderNodeId;
			// A trashed document uses its original name when one is set.
			var fileName = document.Trashed ? document.OriginalName ?? document.Name : document.Name;
			var blobs = new List<BlobData>();
			// Signature-info files of time-stamped versions are gathered into an in-memory ZIP and
			// sent in one call after all versions.
			using (var zip = new MemoryStream())
			{
				// leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing
				// the archive writes the ZIP directory.
				using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
				{
					foreach (var content in contents)
					{
						token.ThrowIfCancellationRequested();
						ProgressMessage = $"{document.DisplayFullpath} (バージョン {content.Version}) をインポートしています。 ({ProgressValue} / {Maximum})";
						ResponseFile file;
						using (var stream = await OpenStorageAsync(content.Url, token))
						{
							// 2 版目以降は、1 版目で作成したファイルにインポートする
							file = await client.ImportFileAsync(nodeId, fileName, content.Version, document.CreationTime, users.ValueOrDefault(document.CreationUserId), content.CreationTime, users.ValueOrDefault(content.CreationUserId), content.PaperStandard, content.Hash, stream, null, token);
						}
						nodeId = file.node_id;
						// Writes one CSV row per version, with a link built from the Hub endpoint
						// and the file's node id.
						writer.Write(new ImportFileResult { IdentityName = identityName, DocumentId = document.Id, Version = content.Version, HubUrl = Url.Combine(client.HubClient.Endpoint, $"/d/{file.node_id}") });
						ProgressValue++;

						// Only versions that have both a time-stamp id and a signature-info
						// location add an entry. The content id in the entry name keeps names
						// unique.
						if (content.TimeStampId.HasValue && !string.IsNullOrEmpty(content.SigInfoUrl))
						{
							var entryName = $"{content.Id}.siginfo";
							using (var sigInfo = await OpenStorageAsync(content.SigInfoUrl, token))
							using (var entry = archive.CreateEntry(entryName).Open())
							{
								await sigInfo.CopyToAsync(entry);
							}
							blobs.Add(new BlobData(file.global_blob_id, document.Id, content.Id, entryName));
						}
					}
				}
				// No request is sent when no version had a time stamp.
				if (blobs.Any())
				{
					// Rewound because writing the archive left the position at the end.
					zip.Position = 0;
					await client.ImportTimeStampAsync(blobs, zip, token);
				}
			}
		}

		/// <summary>
		/// ストレージ上のファイルを開きます。HTTP の URL は一時ファイルに取得します。
		/// </summary>
		private static async Task<Stream> OpenStorageAsync(string url, CancellationToken token)
		{
			// Non-absolute strings and file URIs are opened directly. When TryCreate fails, uri is
			// null and the raw string is used as the path.
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
			{
				return new FileStream(uri?.LocalPath ?? url, FileMode.Open, FileAccess.Read, FileShare.Read);
			}

			// DeleteOnClose removes the temporary file when the returned stream is disposed, so
			// the caller's using statement cleans it up.
			var temp = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
			try
			{
				// ResponseHeadersRead streams the body into the temporary file instead of
				// buffering all of it in memory first.
				using (var response = await HttpClientService.Create(url).GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
				{
					// A non-success status throws HttpRequestException, and the catch below then
					// deletes the temporary file.
					response.EnsureSuccessStatusCode();
					await response.Content.CopyToAsync(temp);
				}
				// Rewound so the caller reads the downloaded data from the start.
				temp.Position = 0;
				return temp;
			}
			catch
			{
				temp.Dispose();
				throw;
			}
		}

		/// <summary>
		/// eDOCX のアクセス レベルを TORMETO Hub のアクセス レベルに変換します。
		/// </summary>
		private static AccessLevelType ToAccessLevel(AccessControlLevel level)
		{
			// Matches by member name, ignoring case. A level with no Hub member of the same name
			// makes Enum.Parse throw ArgumentException, which fails that folder's import.
			return (AccessLevelType)Enum.Parse(typeof(AccessLevelType), level.ToString(), true);
		}
	}
}
