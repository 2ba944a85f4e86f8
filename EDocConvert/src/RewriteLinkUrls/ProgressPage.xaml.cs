using System.Windows;
using System.Windows.Controls;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// リンク URL 書き換えウィザードの実行ページを表します。
    /// </summary>
    public partial class ProgressPage : Page
    {
        /// <summary>
        /// 新しい <see cref="ProgressPage"/> クラスのインスタンスを初期化します。
        /// </summary>
        public ProgressPage()
        {
            this.InitializeComponent();
            this.DataContext = new ProgressViewModel(this);
            this.Loaded += this.OnLoaded;
        }

        /// <summary>
        /// 読み込み時に書き換えを開始します。
        /// </summary>
        /// <param name="sender">イベントの送信元。</param>
        /// <param name="e">イベント データ。</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed first because Loaded can fire again when the page re-enters the tree,
            // which would start a second run.
            this.Loaded -= this.OnLoaded;
            // Not awaited. RewriteAsync catches every exception and reports it itself.
            _ = ((ProgressViewModel)this.DataContext).RewriteAsync();
        }
    }
}
