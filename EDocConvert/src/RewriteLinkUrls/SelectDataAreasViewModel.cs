/*
 * Backs the wizard page where the user checks data areas and picks the CSV result file written by
 * the file import step. The constructor creates commands that stay disabled while busy and takes
 * its area list and starting path from the shared RewriteLinkUrlsContext, falling back to the
 * saved user setting. It listens for DataAreaViewModel messages and starts loading the areas in
 * the background. Changing the path or a checked state clears the context's EDocXSites. The Next
 * command checks the input, stores the path in the context and in the user settings, and then
 * opens VerifyReadyPage. Dispose ends the message subscription.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using EDocConvert.ImportFiles;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// リンク URL 書き換えウィザードのデータ領域選択ページ ViewModel を表します。
    /// </summary>
    class SelectDataAreasViewModel : PageViewModelBase, IDisposable
    {
        /// <summary>
        /// 処理中かどうかを示す値を表します。
        /// </summary>
        private bool m_IsBusy;

        /// <summary>
        /// インポート元ファイルパスを表します。
        /// </summary>
        private string m_SourceFileName = null;

        /// <summary>
        /// 新しい <see cref="SelectDataAreasViewModel"/> クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="page">この ViewModel の関連付け先ページ。</param>
        public SelectDataAreasViewModel(Page page) : base(page)
        {
            // All five commands report they cannot run while IsBusy is true, and the IsBusy setter
            // raises CanExecuteChanged so the buttons refresh.
            BackCommand = new RelayCommand(ExecuteBack, () => !this.IsBusy);
            NextCommand = new RelayCommand(this.ExecuteNext, () => !this.IsBusy);
            CancelCommand = new RelayCommand(this.ExecuteCancel, () => !this.IsBusy);
            OpenFileDialogCommand = new RelayCommand(this.ExecuteOpenFileDialog, () => !this.IsBusy);
            OpenResultFolderCommand = new RelayCommand(this.ExecuteOpenResultFolder, () => !this.IsBusy);

            var context = RewriteLinkUrlsContext.Instance;
            // This is the same collection object the context holds, so areas added by RefreshAsync
            // stay in the context after the page is left, and the guard in RefreshAsync sees them
            // on a later visit.
            this.DataAreas = context.DataAreas;
            // 前回インポート時
            this.SourceFileName = context.SourceFileName ?? UserSettings.Load().RewriteUrlSourceFileName;

            // Every DataAreaViewModel sent through the default messenger reaches OnChangeChecked
            // until Dispose removes the registration.
            Messenger.Default.Register<DataAreaViewModel>(this, this.OnChangeChecked);
            // The task is not awaited, and RefreshAsync catches its own exceptions and shows them
            // in a message box.
            _ = this.RefreshAsync();
        }

        /// <summary>
        /// 処理中かどうかを示す値を取得します。
        /// </summary>
        public bool IsBusy
        {
            get => this.m_IsBusy;
            set
            {
                // Set returns true only when the value actually changes, so the cursor and command
                // states update only on a real switch between idle and busy.
                if (this.Set(ref this.m_IsBusy, value))
                {
                    this.Page.Cursor = (value == true) ? Cursors.Wait : Cursors.Arrow;
                    this.NextCommand.RaiseCanExecuteChanged();
                    this.BackCommand.RaiseCanExecuteChanged();
                    this.CancelCommand.RaiseCanExecuteChanged();
                    this.OpenFileDialogCommand.RaiseCanExecuteChanged();
                    this.OpenResultFolderCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// データ領域のコレクションを取得します。
        /// </summary>
        public ObservableCollection<DataAreaViewModel> DataAreas
        {
            get;
        }

        /// <summary>
        /// インポート元ファイルパスを取得または設定します。
        /// </summary>
        public string SourceFileName
        {
            get => this.m_SourceFileName;
            set
            {
                // HACK: 対象 e-文書ファイルが別のデータ領域の場合に、
                //       別のサイトコレクションを選択してしまうことを回避するため。
                if (this.Set(ref this.m_SourceFileName, value?.Trim()))
                {
                    // This runs only when the trimmed path differs from the stored one. Picking
                    // the same file again in a dialog keeps the sites, and so does adding spaces
                    // around the path.
                    RewriteLinkUrlsContext.Instance.EDocXSites.Clear();
                }
            }
        }

        #region ボタン押下時の動作定義

        /// <summary>
        /// 「次へ」ボタンの動作を取得します。
        /// </summary>
        public RelayCommand NextCommand { get; }
        /// <summary>
        /// 「次へ」ボタンが押下された時の動作を定義します。
        /// </summary>
        private void ExecuteNext()
        {
            // The path goes into the context first, so it is kept even when one of the checks
            // below fails and returns.
            this.ToContext();

            // チェック状態のデータ領域が一つ以上あること。
            if (!this.DataAreas.Where(area => area.IsChecked).Any())
            {
                ShowInfomationMessageBox("一つ以上のデータ領域をチェックして下さい。");
                this.FocusListView();

                return;
            }
            var textBox = this.Page.FindName("TextBoxSourceFileName") as TextBox;

            // The checks run in order: at least one checked area, then a path that is not empty,
            // then a file that exists on disk. The first one that fails stops the method.
            if (string.IsNullOrEmpty(this.SourceFileName))
            {
                ShowInfomationMessageBox("「ファイルのインポート」の結果ファイルを指定してください。");
                textBox.Focus();

                return;
            }

            if (!File.Exists(this.SourceFileName))
            {
                ShowInfomationMessageBox("「ファイルのインポート」の結果ファイルが見つかりません。");
                textBox.Focus();

                return;
            }

            // The path is saved only after every check passes, and a later constructor reads this
            // saved value only when the context has no path.
            var settings = UserSettings.Load();
            settings.RewriteUrlSourceFileName = this.SourceFileName;
            settings.Save();

            var nextPage = new VerifyReadyPage();
            this.Page.NavigationService.Navigate(nextPage);
        }

        /// <summary>
        /// 「戻る」ボタンの動作を取得します。
        /// </summary>
        public RelayCommand BackCommand { get; }
        /// <summary>
        /// 「戻る」ボタンが押下された時の動作を定義します。
        /// </summary>
        private void ExecuteBack()
        {
            // The path is stored before going back, so it is still there if the user comes forward
            // to this page again.
            ToContext();

            this.Page.NavigationService.GoBack();
            // Bindings are cleared only after navigation has left this page.
            BindingOperations.ClearAllBindings(this.Page);
        }

        /// <summary>
        /// 「取消」ボタンの動作を取得します。
        /// </summary>
        public RelayCommand CancelCommand { get; }
        /// <summary>
        /// 「取消」ボタンが押下された時の動作を定義します。
        /// </summary>
        private void ExecuteCancel()
        {
            // Only a "close" string is sent; nothing is copied to the context on cancel.
            Messenger.Default.Send("close");
        }

        /// <summary>
        /// ファイル参照ダイアログを開くのボタンの動作を取得します。
        /// </summary>
        public RelayCommand OpenFileDialogCommand { get; }
        /// <summary>
        /// ファイル参照ダイアログを開く ボタンが押下された時の動作を定義します。
        /// </summary>
        private void ExecuteOpenFileDialog()
        {
            var dialog = new OpenFileDialog()
            {
                Filter = "CSV ファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*",
                FileName = this.SourceFileName,
            };

            // ShowDialog returns a nullable bool, so a cancel or a null result leaves the path
            // unchanged.
            if (dialog.ShowDialog(this.Window) != true)
                return;

            this.SourceFileName = dialog.FileName;
        }

        /// <summary>
        /// 結果用フォルダーから一覧を表示するボタンの動作を取得します。
        /// </summary>
        public RelayCommand OpenResultFolderCommand { get; }
        /// <summary>
        /// 結果用フォルダーから一覧を表示する ボタンが押下された時の動作を定義します。
        /// </summary>
        private void ExecuteOpenResultFolder()
        {
            // Unlike the browse dialog, this one opens in the import result folder instead of
            // starting from the current path.
            var dialog = new OpenFileDialog()
            {
                Filter = "CSV ファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*",
                InitialDirectory = ImportFileResultWriter.DefaultFolder,
            };

            if (dialog.ShowDialog(this.Window) != true)
                return;

            this.SourceFileName = dialog.FileName;
        }
        #endregion

        /// <summary>
        /// 設定をビューからコンテキストへ格納します。
        /// </summary>
        private void ToContext()
        {
            // Focus moves to the default button before the path is read, which takes focus away
            // from any input that is still being edited.
            this.Page.FindDefaultButton()?.Focus();

            var context = RewriteLinkUrlsContext.Instance;
            context.SourceFileName = this.SourceFileName;
        }

        /// <summary>
        /// データを非同期的に更新します。
        /// </summary>
        /// <returns><see cref="Task"/> を返す非同期操作。</returns>
        private async Task RefreshAsync()
        {
            var context = RewriteLinkUrlsContext.Instance;
            var app = context.SelectedApplication;

            // Areas loaded on an earlier visit are reused without a new query, so their checked
            // states survive back-and-forth navigation.
            if (context.DataAreas.Any()) return;

            try
            {
                this.IsBusy = true;

                using (var conn = context.CreateConnection())
                {
                    var systemInfo = await TormetoAppUtility.GetSystemInfoAsync(conn, app.AppId);
                    // The user code depends on how the application authenticates. RDBMS
                    // authentication uses the context's UserId and OS authentication uses the
                    // current OS user. Any other type throws NotSupportedException, which the
                    // catch below shows as an error.
                    var userCode = systemInfo.AppCertify switch
                    {
                        TORMETO.BaseFramework.ApplicationCertifyType.RDBMSAuth => context.UserId,
                        TORMETO.BaseFramework.ApplicationCertifyType.OSAuth => TormetoAppUtility.GetCurrentOSUserId(),
                        _ => throw new NotSupportedException(),
                    };
                    var areas = (await TormetoAppUtility.GetAvailavleDataAreasAsync(conn, app.AppId, app.EDocLinkInfo.UnitId, userCode)).Select(area =>
                    {
                        // Each area is wrapped together with the selected application's
                        // EDocLinkInfo.
                        return new DataAreaViewModel(area, app.EDocLinkInfo);
                    });
                    this.DataAreas.AddRange(areas);

                    // When the query returns no areas, a message is shown and the wizard goes back
                    // to the previous page.
                    if (!areas.Any())
                    {
                        ShowInfomationMessageBox("利用可能なデータ領域がありません。");

                        this.Page.NavigationService.GoBack();
                        return;
                    }
                    this.FocusListView();
                    this.IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                // A failed query or an unsupported auth type clears the busy state and shows the
                // error, and the page stays open.
                this.IsBusy = false;
                ShowErrorMessageBox(null, exception: ex);
            }
        }

        /// <summary>
        /// データエリアの選択変更時に呼び出されます。
        /// </summary>
        /// <param name="area">選択が変更されたデータ領域。</param>
        private void OnChangeChecked(DataAreaViewModel area)
        {
            // The site list is cleared whichever area sent the message.
            RewriteLinkUrlsContext.Instance.EDocXSites.Clear();
        }

        /// <summary>
        /// リストビューにフォーカスをセットします。
        /// </summary>
        private void FocusListView()
        {
            // The method does nothing when no element named ListViewDataArea is a ListView.
            if (!(this.Page.FindName("ListViewDataArea") is ListView listView))
                return;
            listView.FocusListViewItemAsync();
        }

        public void Dispose()
        {
            // This undoes the registration made in the constructor, so this instance stops
            // receiving DataAreaViewModel messages.
            Messenger.Default.Unregister<DataAreaViewModel>(this);
        }
    }
}
