// GalaSoft MvvmLight（MvvmLightLibs）の Threading.DispatcherHelper の代替品。
// パッケージが手に入らないため、EDocConvert が呼ぶ Initialize と CheckBeginInvokeOnUI だけを WPF の Dispatcher で実装する。
using System;
using System.Windows.Threading;

namespace GalaSoft.MvvmLight.Threading
{
    /// <summary>
    /// UI スレッドでの処理の実行を助けます。
    /// </summary>
    public static class DispatcherHelper
    {
        private static Dispatcher s_UIDispatcher;

        /// <summary>
        /// 呼び出したスレッド（UI スレッド）の Dispatcher を記憶します。
        /// </summary>
        public static void Initialize()
        {
            if (s_UIDispatcher != null && s_UIDispatcher.Thread.IsAlive)
            {
                return;
            }

            s_UIDispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// UI スレッドならその場で、そうでなければ UI スレッドへ非同期に action を実行します。
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (s_UIDispatcher == null)
            {
                throw new InvalidOperationException("DispatcherHelper が初期化されていません。UI スレッドで Initialize を呼び出してください。");
            }

            if (s_UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                s_UIDispatcher.BeginInvoke(action);
            }
        }
    }
}
