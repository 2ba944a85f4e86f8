using System;
using System.ComponentModel;

namespace TORMETO.Services {
    /// <summary>
    /// Monitoringイベントハンドラ引数です。
    /// </summary>
    public class CustomMonitoringEventArgs : CancelEventArgs {
        /// <summary>
        /// インスタンスを生成します。
        /// </summary>
        internal CustomMonitoringEventArgs() { }

        /// <summary>
        /// このイベントの状態を表すオブジェクトを取得します。
        /// </summary>
        public object State { get; internal set; }
        /// <summary>
        /// 自動ログアウトされるまでの残り時間を取得します。
        /// </summary>
        public TimeSpan CloseRemaining { get; internal set; }
        /// <summary>
        /// 強制終了待機中の場合、残り時間を取得します。
        /// </summary>
        public TimeSpan TerminationRemaining { get; internal set; }
        /// <summary>
        /// 自動終了待機中の場合、残り時間を取得します。
        /// </summary>
        public TimeSpan ForceExitRemaining { get; internal set; }
    }
}
