using System;
using System.Configuration;

namespace EDocConvert.Properties
{
    /// <summary>
    /// アプリケーション設定（App.config の applicationSettings/EDocConvert.Properties.Settings）
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// 既定のインスタンス
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// ファイルのインポートジョブの完了を待つ最大時間
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("01:00:00")]
        public TimeSpan MaxImportJobWaitTime => (TimeSpan)this[nameof(MaxImportJobWaitTime)];
    }
}
