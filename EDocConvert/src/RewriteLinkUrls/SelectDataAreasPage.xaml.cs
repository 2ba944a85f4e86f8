using System.Windows.Controls;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// リンク URL 書き換えウィザードのデータ領域選択ページを表します。
    /// </summary>
    public partial class SelectDataAreasPage : Page
    {
        /// <summary>
        /// 新しい <see cref="SelectDataAreasPage"/> クラスのインスタンスを初期化します。
        /// </summary>
        public SelectDataAreasPage()
        {
            this.InitializeComponent();

            // 戻るで再表示したときもデータ領域のチェック変更を受け取れるよう、表示のたびに ViewModel を作る。
            this.Loaded += (sender, e) => this.DataContext = new SelectDataAreasViewModel(this);
            // Unregisters this showing's view model from the messenger; otherwise view models from
            // earlier showings would keep receiving check changes.
            this.Unloaded += (sender, e) => ((SelectDataAreasViewModel)this.DataContext).Dispose();
        }
    }
}
