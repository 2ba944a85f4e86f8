using EDocConvert.Controls;
using System.Windows;
using System.Windows.Controls;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// リンク URL 書き換えウィザードの確認ページを表します。
    /// </summary>
    public partial class VerifyReadyPage : Page
    {
        /// <summary>
        /// 新しい <see cref="VerifyReadyPage"/> クラスのインスタンスを初期化します。
        /// </summary>
        public VerifyReadyPage()
        {
            this.InitializeComponent();
            this.DataContext = new VerifyReadyViewModel(this);
            this.Loaded += this.OnLoaded;
        }

        /// <summary>
        /// 読み込み時に非同期初期化を行います。
        /// </summary>
        /// <param name="sender">イベントの送信元。</param>
        /// <param name="e">イベント データ。</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detached on first use so the preparation starts only once per page instance, even if
            // the page is loaded again.
            this.Loaded -= this.OnLoaded;
            var viewModel = (VerifyReadyViewModel)this.DataContext;

            // Not awaited here; the view model keeps the task so Back and Cancel can wait for it.
            viewModel.StartPrepareAsync();
        }
    }
}
