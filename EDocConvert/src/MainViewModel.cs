/*
 * Backs the main window: the constructor wires one RelayCommand per menu action, and each import
 * or rewrite command prepares its singleton context and logger before opening its tool window as a
 * modal dialog owned by the main window. The window is assigned from outside and held only through
 * a weak reference, so the view model never keeps it alive.
 */
using EDocConvert.ImportFiles;
using EDocConvert.ImportUsers;
using EDocConvert.RewriteLinkUrls;
using EDocConvert.Version;
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace EDocConvert
{
    /// <summary>
    /// メインウィンドウの ViewModel。
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// メインウインドウオブジェクトへの弱参照。
        /// </summary>
        private WeakReference m_Window;
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public MainViewModel()
        {
            ImportUsersCommand = new RelayCommand(ExecuteImportUsers);

            ImportFilesCommand = new RelayCommand(ExecuteImportFiles);

            RewriteLinkUrlsCommand = new RelayCommand(ExecuteRewriteLinkUrls);

            VersionCommand = new RelayCommand(ExecuteVersion);

            // Close is skipped when the window was never assigned or has already been collected.
            ExitCommand = new RelayCommand(() => { Window?.Close(); });
        }

        /// <summary>
        /// MainWindow を取得または設定します。
        /// </summary>
        public MainWindow Window
        {
            // Yields null once the target is collected or if it is not a MainWindow; assigning
            // null drops the reference.
            get => m_Window?.Target as MainWindow;
            set => m_Window = value == null ? null : new WeakReference(value);
        }

        /// <summary>
        /// ユーザー一括登録コマンドを取得します。
        /// </summary>
        public RelayCommand ImportUsersCommand { get; }
        /// <summary>
        /// ユーザー一括登録コマンド。
        /// </summary>
        private void ExecuteImportUsers()
        {
            // 設定情報の読み込み
            ImportUsersContext.Instance.LoadAppConfigs();

            // ログを削除する
            Logger.GetImportUsersLogger(true);

            // ユーザー一括登録ウィンドウを表示する
            var win = new ImportUsersWindow();
            // An owned dialog stays above the main window; if Window is null the dialog simply has
            // no owner.
            win.Owner = Window;
            // ShowDialog blocks this command until the import window closes.
            win.ShowDialog();
        }

        /// <summary>
        /// ファイル一括登録コマンドを取得します。
        /// </summary>
        public RelayCommand ImportFilesCommand { get; }
        /// <summary>
        /// ファイル一括登録コマンド。
        /// </summary>
        private void ExecuteImportFiles()
        {
            // 設定情報の読み込み
            ImportFilesContext.Instance.LoadAppConfigs();

            // ログを削除する
            Logger.GetImportFilesLogger(true);

            // ファイル一括登録ウィンドウを表示する
            var win = new ImportFilesWindow();
            // The same owner and modal pattern as the user import, so only one tool window is open
            // at a time.
            win.Owner = Window;
            win.ShowDialog();
        }

        /// <summary>
        /// リンク URL の変換コマンドを取得します。
        /// </summary>
        public RelayCommand RewriteLinkUrlsCommand { get; }
        /// <summary>
        /// リンク URL の変換コマンド。
        /// </summary>
        private void ExecuteRewriteLinkUrls()
        {
            // 設定情報のクリア
            RewriteLinkUrlsContext.Instance.Clear();

            // ログを削除する
            Logger.GetRewriteLinkUrlsLogger(true);

            // 表示する
            var win = new RewriteLinkUrlWindow();
            // The context was cleared above rather than loaded from configuration, so this dialog
            // starts with empty settings.
            win.Owner = Window;
            win.ShowDialog();
        }

        /// <summary>
        /// バージョン情報のコマンドを取得します。
        /// </summary>
        public RelayCommand VersionCommand { get; }
        /// <summary>
        /// バージョン情報のコマンド。
        /// </summary>
        private void ExecuteVersion()
        {
            // バージョン情報ウィンドウの表示
            new VersionWindow() { Owner = Window }.ShowDialog();
        }

        /// <summary>
        /// アプリケーションの終了コマンドを取得します。
        /// </summary>
        public RelayCommand ExitCommand { get; }
    }
}
