/*
 * Sets up the MVVM Light dispatcher helper when the application starts and closes every logger
 * when it exits.
 */
using System.Windows;

using GalaSoft.MvvmLight.Threading;

namespace EDocConvert
{
    /// <summary>
    /// アプリケーション。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// [起動] イベントが発生した時の処理
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Captures the dispatcher of the current (UI) thread, so it runs here before base
            // startup continues.
            DispatcherHelper.Initialize();
            base.OnStartup(e);
        }

        /// <summary>
        /// [終了] イベントが発生した時の処理
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Closes the logs before base exit finishes.
            Logger.CloseAll();
            base.OnExit(e);
        }
    }
}
