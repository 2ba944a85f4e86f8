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

            var viewModel = new SelectDataAreasViewModel(this);
            this.DataContext = viewModel;
            this.Unloaded += (sender, e) => viewModel.Dispose();
        }
    }
}
