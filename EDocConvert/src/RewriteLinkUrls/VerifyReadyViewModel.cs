/*
 * Drives the wizard page that gathers which linked document URLs will be rewritten.
 * StartPrepareAsync launches PrepareAsync, which copies the import result file into a working
 * SQLite database. It then scans the link table of each checked data area on the application
 * database and stores only the URLs whose area, document id and version match an imported file.
 * The grouped per-site counts fill the shared context's site list, which the page binds to through
 * EDocXSites. Back and Cancel stop a running preparation through the shared token source and task
 * before leaving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Dapper;
using EDocConvert.ImportFiles;
using EDocConvert.ValriVia;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Ookii.Dialogs.Wpf;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// 準備完了ページのバインド用データです。
    /// </summary>
    internal class VerifyReadyViewModel : PageViewModelBase
    {
        /// <summary>
        /// Backing fields for the bound properties below; each setter goes through Set, which
        /// raises change notification only when the value actually changes.
        /// </summary>
        private bool m_IsBusy;
        private bool m_InProgress;
        private int m_Maximum;
        private int m_ProgressValue;
        private string m_ProgressMessage;
        private bool m_IsProgressError;

        /// <summary>
        /// キャンセルトークン ソース (準備中のみ使用)
        /// </summary>
        private CancellationTokenSource? m_CancelTokenSource;

        /// <summary>
        /// 実行中のタスク (必要になったらポーリングではなくタスクの完了を待機できるように保持しておく)。
        /// </summary>
        private Task? m_Task;

        /// <summary>
        /// <see cref="VerifyReadyViewModel"/> クラスのインスタンスを初期化します。
        /// </summary>
        public VerifyReadyViewModel(Page page) : base(page)
        {
            // Back and Next stay disabled while either flag is set; Cancel depends only on IsBusy,
            // so it stays usable during preparation and can stop it.
            BackCommand = new RelayCommand(ExecuteBack, () => !IsBusy && !InProgress, false);
            NextCommand = new RelayCommand(ExecuteNext, () => !IsBusy && !InProgress, false);
            CancelCommand = new RelayCommand(ExecuteCancel, () => !IsBusy, false);

            // EDocXSites is the same collection object as the context's, so when PrepareAsync
            // clears and refills the context list, the bound view sees the change without any
            // reassignment.
            var rewriteLinkUrls = RewriteLinkUrlsContext.Instance;
            EDocXSites = rewriteLinkUrls.EDocXSites;
        }
        #region "プロパティ"

        /// <summary>
        /// 処理中かどうかを示す値を取得または設定します。
        /// </summary>
        public bool IsBusy
        {
            get { return m_IsBusy; }
            set
            {
                // Set returns true only on a real change, so the cursor switch and command
                // re-evaluation run once per transition; without RaiseCanExecuteChanged the
                // buttons would keep their old enabled state.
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
        /// InProgress プロパティ
        /// </summary>
        public bool InProgress
        {
            get { return m_InProgress; }
            set
            {
                // Cancel is not refreshed here because its CanExecute does not read InProgress.
                if (Set(ref m_InProgress, value))
                {
                    NextCommand.RaiseCanExecuteChanged();
                    BackCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Maximum プロパティ
        /// </summary>
        public int Maximum
        {
            get { return m_Maximum; }
            set { Set(ref m_Maximum, value); }
        }

        /// <summary>
        /// ProgressValue プロパティ
        /// </summary>
        public int ProgressValue
        {
            get { return m_ProgressValue; }
            set { Set(ref m_ProgressValue, value); }
        }

        /// <summary>
        /// ProgressMessage プロパティ
        /// </summary>
        public string ProgressMessage
        {
            get { return m_ProgressMessage; }
            set { Set(ref m_ProgressMessage, value); }
        }

        /// <summary>
        /// IsProgressError プロパティ
        /// </summary>
        public bool IsProgressError
        {
            get { return m_IsProgressError; }
            set { Set(ref m_IsProgressError, value); }
        }

        /// <summary>
        /// 書き換え対象サイトの URL と領域識別名の組み合わせを取得します。
        /// </summary>
        public ObservableCollection<TargetSiteViewModel> EDocXSites { get; }

        #endregion // プロパティ

        #region "Next コマンド"

        /// <summary>
        /// 次へ移動コマンドを取得します。
        /// </summary>
        public RelayCommand NextCommand { get; }

        /// <summary>
        /// <see cref="NextCommand"/> コマンドのハンドラーです。
        /// </summary>
        private void ExecuteNext()
        {
            // Moving focus to the default button makes a control that is still being edited push
            // its value to its binding before the checked states are read below.
            ToContext();

            var context = RewriteLinkUrlsContext.Instance;
            // At least one site row must be checked; otherwise the user is told and nothing else
            // happens.
            if (context.EDocXSites.Any(s => s.IsChecked) != true)
            {
                this.ShowInfomationMessageBox("一つ以上の行をチェックして下さい。");
                return;
            }

            var message = $"選択した {context.SelectedApplication?.AppNameWithEdition} のデータ領域のリンク済み TORMETO eDOCX ドキュメント URL を書き換えます。\n処理を行う前に必ずデータ領域のバックアップを行って下さい。\n\n処理を実行しますか？";
            // Declining leaves the user on this page with the list unchanged.
            if (!this.ShowQuestionMessageBox(message, null, false))
            {
                return;
            }

            var page = new ProgressPage();
            Page.NavigationService.Navigate(page);
        }

        #endregion // Next コマンド

        #region "Back コマンド"

        /// <summary>
        /// 戻るコマンドを取得します。
        /// </summary>
        public RelayCommand BackCommand { get; }

        /// <summary>
        /// <see cref="BackCommand"/> コマンドのハンドラーです。
        /// </summary>
        private async void ExecuteBack()
        {
            // The preparation is cancelled and awaited before leaving, so it cannot keep writing
            // to the context or navigating the page after the user has gone back; when it has
            // already finished, the await completes at once.
            m_CancelTokenSource?.Cancel();
            await m_Task!;

            ToContext();
            Page.NavigationService.GoBack();

            // 明示的に解除しないとメモリーリークが発生したためここで解除しています。
            BindingOperations.ClearAllBindings(Page);
        }

        #endregion // Back コマンド

        #region "Cancel コマンド"

        /// <summary>
        /// キャンセルコマンドを取得します。
        /// </summary>
        public RelayCommand CancelCommand { get; }

        /// <summary>
        /// <see cref="CancelCommand"/> コマンドのハンドラーです。
        /// </summary>
        private async void ExecuteCancel()
        {
            // Only a confirmed exit stops the preparation, waits for it to end and then sends the
            // string "finish" to recipients on the default messenger.
            if (TaskDialogWrapper.ShowQuestion(Window!, "ウィザードを終了しますか？", Title!, 1))
            {
                m_CancelTokenSource?.Cancel();
                await m_Task!;

                Messenger.Default.Send("finish");
            }
        }

        /// <summary>
        /// ウィザード終了時に未確定のコントロールから再確定させます。
        /// </summary>
        private void ToContext()
        {
            // Focus moves to the page's default button, if one is found, which takes focus away
            // from the control being edited.
            Page.FindDefaultButton()?.Focus();
        }

        #endregion // Cancel コマンド

        #region インポートの実行

        /// <summary>
        /// 書き換え対象の URL を取得する処理を開始します。
        /// </summary>
        public void StartPrepareAsync()
        {
            // Each run gets a fresh token source, and the task is kept so that Back and Cancel can
            // cancel it and await its end; PrepareAsync clears the source in its finally block.
            m_CancelTokenSource = new CancellationTokenSource();
            m_Task = PrepareAsync(m_CancelTokenSource.Token);
        }

        /// <summary>
        /// 書き換え対象の URL を取得する処理を実行します。
        /// </summary>
        /// <param name="cancellationToken">処理を中止する場合は、キャンセルトークンを指定してください。</param>
        private async Task PrepareAsync(CancellationToken cancellationToken)
        {
            var context = RewriteLinkUrlsContext.Instance;
            var app = context.SelectedApplication!;
            Debug.Assert(app.EDocLinkInfo != null);

            // This is a deferred query that is enumerated again by Count and by the loop, so both
            // see the same areas only as long as the check marks do not change in between.
            var targetAreas = context.DataAreas.Where(area => area.IsChecked);

            // 書き換え対象データが既にあれば終了する。
            if (context.EDocXSites.Any())
            {
                InProgress = false;
                return;
            }

            var logger = Logger.GetRewriteLinkUrlsLogger(false);
            logger.Info($"""
                書き換え対象のリンク済み URL を読み込みます。
                ファイルのインポート結果ファイル: {context.SourceFileName}
                対象製品: {app.AppNameWithEdition}
                データベースタイプ: {app.DisplayDatabaseServerType}
                サーバー: {app.DisplayServerName}
                ユーザーID: {context.UserId}
                """);

            try
            {
                IsProgressError = false;
                InProgress = true;
                // There is one step for the import result file plus one per checked area. With
                // three areas, Maximum is 4 and the file step brings ProgressValue to 1. The areas
                // then show 2 / 4, 3 / 4 and 4 / 4, because the value is raised before each area
                // is read.
                Maximum = 1 + targetAreas.Count();
                ProgressValue = 0;
                ProgressMessage = $"ファイルのインポートの結果ファイルを読み込んでいます。 ({ProgressValue} / {Maximum})";

                logger.Info("ファイルのインポートの結果ファイルの内容を作業用データベースに登録します。");
                // The application connection and the working SQLite connection are opened once and
                // shared by every step below.
                using var connApp = context.CreateConnection();
                using var connSqlite = context.CreateSqliteConnection(true);
                await connApp.OpenAsync();
                await connSqlite.OpenAsync();

                // The imported file is loaded before any area, because the area inserts filter
                // against the ImportedFile table.
                await InsertImportedFileAsync(connSqlite, context.SourceFileName!, cancellationToken);
                ++ProgressValue;

                {
                    foreach (var area in targetAreas)
                    {
                        // Cancellation is checked between areas; inside an area it is checked only
                        // before each batch write.
                        cancellationToken.ThrowIfCancellationRequested();

                        ++ProgressValue;
                        ProgressMessage = $"データ領域 {area.CompanyCode} {area.CompanyName} の読み込み中です。 ({ProgressValue} / {Maximum})";
                        logger.Info($"データ領域 {area.CompanyCode} {area.CompanyName} [{area.Name}] を読み込みます。");

                        await InsertEDocLinksAsync(connApp, app, area.Name!, connSqlite, cancellationToken);
                    }
                }

                // 表示する。
                const string SelectSql = """
                    SELECT SiteUrl, IdentityName, COUNT(*) AS Count FROM EDocLink
                    GROUP BY SiteUrl, IdentityName
                    ORDER BY SiteUrl, IdentityName;
                    """;

                // Dapper maps each grouped row to a TargetSiteViewModel by column name, giving one
                // row per site URL and identity name with its link count.
                var targetSites = connSqlite.Query<TargetSiteViewModel>(SelectSql);
                if (targetSites.Any() != true)
                {
                    // A cancelled run throws here, so the empty-result message and the navigation
                    // back are skipped.
                    cancellationToken.ThrowIfCancellationRequested();

                    const string NoText = "書き換え対象のリンク済み TORMETO eDOCX ドキュメント URL はありませんでした。";
                    logger.Info(NoText);
                    this.ShowInfomationMessageBox(NoText);

                    // With nothing to rewrite, the wizard returns to the previous page; InProgress
                    // is still reset by the finally block.
                    Page.NavigationService.GoBack();
                    return;
                }

                logger.Info("書き換え可能なリンク済み TORMETO eDOCX ドキュメント URL の件数を確認します。");
                foreach (var item in targetSites)
                {
                    logger.Info($"サイトURL: {item.SiteUrl}, 領域識別名: {item.IdentityName}, URL {item.Count:#,0} 件", "  ");
                }

                // Clearing first keeps stale rows out; the page's EDocXSites shows the new rows
                // because it is the same collection.
                context.EDocXSites.Clear();
                context.EDocXSites.AddRange(targetSites);

                this.FocusListView();

                const string OKText = "書き換え対象のリンク済み URL の読み込みは完了しました。";
                ProgressMessage = OKText;
                logger.Info(OKText);

                // InProgress is cleared at ApplicationIdle priority, after the dispatcher has
                // processed higher-priority pending work, so Back and Next come back only after
                // the filled list has been handled; the await waits for that queued action to run.
                await Page.Dispatcher.BeginInvoke(new Action(() => InProgress = false), DispatcherPriority.ApplicationIdle);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)  // あらゆる ThrowIfCancellationRequested 呼んでいる場合に対応します。
            {
                // Only cancellations carrying this run's token land here. They are logged without
                // an error flag or message box, while any other OperationCanceledException falls
                // to the general handler below.
                const string Text = "タスクはユーザーによってキャンセルされました。";
                ProgressMessage = Text;
                logger.Info(Text);
            }
            catch (Exception ex)
            {
                // Any other failure flags the progress as an error, logs it, shows it to the user
                // and returns to the previous page.
                IsProgressError = true;
                const string Text = "書き換え対象のリンク済み URL の確認中にエラーが発生しました。";
                ProgressMessage = Text;
                logger.Error(Text, ex);
                this.ShowErrorMessageBox(Text, ex);
                Page.NavigationService.GoBack();
            }
            finally
            {
                // This runs on every outcome; clearing the token source makes the handlers'
                // null-conditional Cancel do nothing for a finished run.
                InProgress = false;
                m_CancelTokenSource = null;
            }
        }

        /// <summary>
        /// ファイルのインポートの結果ファイルの内容を作業用データベースに登録します。
        /// </summary>
        /// <param name="connection"><see cref="SQLiteConnection"/> クラスのインスタンス。</param>
        /// <param name="sourceFileName">ファイルのインポートのエクスポートファイル名。</param>
        /// <param name="cancellationToken">処理を中止する場合は、キャンセルトークンを指定してください。</param>
        private async Task InsertImportedFileAsync(SQLiteConnection connection, string sourceFileName, CancellationToken cancellationToken)
        {
            // The connection must be non-null and already open; the caller opens it.
            if (connection is null) throw new ArgumentNullException(nameof(connection));
            if (connection.State != ConnectionState.Open) throw new InvalidOperationException($"{nameof(connection)} の接続は閉じられています。");

            // Awaiting a short delay with ConfigureAwait(false) moves the rest of the method,
            // including the synchronous reads and inserts, onto a thread pool thread instead of
            // the caller's context.
            await Task.Delay(1).ConfigureAwait(false);

            try
            {
                // All rows go into one transaction, so disposing it without reaching the Commit
                // below, as happens when an exception escapes, discards every row of this file.
                using var tran = connection.BeginTransaction();

                foreach (var item in ImportedFile.ReadAll(sourceFileName, cancellationToken))
                {
                    try
                    {
                        const string InsertSql = "INSERT INTO ImportedFile (IdentityName, DocumentId, Version, HubUrl) VALUES (@IdentityName, @DocumentId, @Version, @HubUrl);";
                        // A row that breaks a constraint, such as a duplicate entry in the file,
                        // is skipped, so only the first occurrence of a unique key is kept; any
                        // other error ends the whole import.
                        connection.Execute(InsertSql, item, transaction: tran);
                    }
                    catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Constraint)
                    {
                        // UNIQUE 制約の重複違反はスキップする。
                    }
                    catch
                    {
                        // 既に記録している場合を除く制約エラーが発生するなどした場合
                        throw;
                    }
                }

                // コミット
                tran.Commit();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// EDocLink テーブルとデータを作成します。
        /// </summary>
        /// <param name="connApp"><see cref="DbConnection"/> クラスのインスタンス。</param>
        /// <param name="app">アプリケーションクラスのインスタンス。</param>
        /// <param name="databaseName">対象のデータベース名。</param>
        /// <param name="connSqlite"><see cref="SQLiteConnection"/> クラスのインスタンス。</param>
        /// <param name="cancellationToken">処理を中止する場合は、キャンセルトークンを指定してください。</param>
        private async Task InsertEDocLinksAsync(DbConnection connApp, LinkApplication app, string databaseName, SQLiteConnection connSqlite, CancellationToken cancellationToken)
        {
            // Both connections must be non-null and open, and databaseName must be non-empty.
            if (connApp is null) throw new ArgumentNullException(nameof(connApp));
            if (app is null) throw new ArgumentNullException(nameof(app));
            if (connSqlite is null) throw new ArgumentNullException(nameof(connSqlite));
            if (string.IsNullOrEmpty(databaseName)) throw new ArgumentException($"{nameof(databaseName)} を NULL または空にすることはできません。", nameof(databaseName));
            if (connApp.State != ConnectionState.Open) throw new InvalidOperationException($"{nameof(connApp)} の接続は閉じられています。");
            if (connSqlite.State != ConnectionState.Open) throw new InvalidOperationException($"{nameof(connSqlite)} の接続は閉じられています。");

            // As in InsertImportedFileAsync, the synchronous reading and inserting below run on a
            // thread pool thread.
            await Task.Delay(1).ConfigureAwait(false);

            try
            {
                using var tran = connSqlite.BeginTransaction();

                // The single application connection is pointed at this area's database, so
                // successive calls read different areas over the same connection.
                connApp.ChangeDatabase(databaseName);

                // A link is inserted only when ImportedFile has a row with the same identity name
                // and document id and, when the link carries a version, the same version; a link
                // without ver therefore matches any imported version of that document.
                const string InsertSql = """
                    INSERT INTO EDocLink (DatabaseName, Url, SiteUrl, IdentityName, DocumentId, Version)
                    SELECT * FROM
                    (SELECT @DatabaseName AS DatabaseName, @Url AS Url, @SiteUrl AS SiteUrl, @IdentityName AS IdentityName, @DocumentId AS DocumentId, @Version AS Version) AS Source
                    WHERE EXISTS (SELECT 1 FROM ImportedFile AS f WHERE f.IdentityName = Source.IdentityName AND f.DocumentId = Source.DocumentId AND (Source.Version IS NULL OR f.Version = Source.Version));
                    """;

                var edocLinkInfo = app.EDocLinkInfo!;
                var links = new List<EDocLink>();
                {
                    const string DumpSqlFormat = """
                        SELECT DISTINCT {0} FROM {1}
                        WHERE UPPER({0}) LIKE UPPER('%/Download.ashx%')
                        ORDER BY {0};
                        """;
                    // Column and table names come from the application's link info and are placed
                    // into the text, which selects each distinct URL that contains /Download.ashx
                    // in any letter case.
                    var dumpSql = string.Format(DumpSqlFormat, edocLinkInfo.UrlColumnName, edocLinkInfo.LinkTableName);

                    using var cmdApp = connApp.CreateCommand();

                    cmdApp.CommandText = dumpSql;

                    using var reader = cmdApp.ExecuteReader();

                    while (reader.Read())
                    {
                        var url = reader.GetStringTrimEnd(0);
                        // Values that are not absolute URIs are skipped without notice.
                        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                        {
                            // The pattern captures the scheme and host, including any port, in
                            // front of /edoc/Download.ash with an optional final x as siteurl;
                            // matching ignores case, and only named groups capture.
                            var schemaANdAuthorityPattern = @"^(?<siteurl>https?://[^/]+)/edoc/Download\.ashx?";
                            var match = Regex.Match(url, schemaANdAuthorityPattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

                            var query = HttpUtility.ParseQueryString(uri.Query);
                            var identityName = query["area"]?.Trim();
                            // A missing or non-numeric docid becomes -1, and a missing ver becomes
                            // null. For area=X and docid=12 with no ver, the link is kept with
                            // DocumentId 12 and Version null, while docid=0 or a missing area
                            // drops it.
                            int documentId = int.TryParse(query["docid"], out int parsedDocumentId) ? parsedDocumentId : -1;
                            var version = int.TryParse(query["ver"], out var parsedVersion) ? parsedVersion : (int?)null;

                            // NOTE: eDOC の URL ではデータ領域の識別名が省略されると *多分* 新データ領域を使うが、この作業用データベースでは無条件で *旧* データ領域それぞれと URL を照合してしまうため、omitIdentityName プロパティは使わない。

                            if (match.Success && !string.IsNullOrEmpty(identityName) && documentId >= 1)
                            {
                                links.Add(new EDocLink()
                                {
                                    DatabaseName = databaseName,
                                    Url = url,
                                    SiteUrl = match.Groups["siteurl"].Value,
                                    IdentityName = identityName,
                                    DocumentId = documentId,
                                    Version = version
                                });

                                // Links are flushed in batches of 100. Dapper runs the insert once
                                // per element, all inside the same SQLite transaction, and
                                // cancellation is checked before each flush.
                                if (links.Count >= 100)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    connSqlite.Execute(InsertSql, links, transaction: tran);
                                    links.Clear();
                                }
                            }
                        }
                    }

                    // The last partial batch is written here before the commit; for example, 237
                    // matches leave 37 links after two full batches.
                    if (links.Any())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        connSqlite.Execute(InsertSql, links, transaction: tran);
                        links.Clear();
                    }

                    // コミット
                    tran.Commit();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 一覧にフォーカスを移動します。
        /// </summary>
        private void FocusListView()
        {
            // A missing list view is not an error; focus is simply left where it is.
            if (Page.FindName("ListViewTargetSite") is not ListView lv)
            {
                return;
            }

            lv.FocusListViewItemAsync();
        }

        #endregion // インポートの実行
    }
}
