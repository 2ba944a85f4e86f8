using System.Windows.Controls;

namespace EDocConvert.Controls
{
    /// <summary>
    /// ウィザードのページ下部の [戻る] [次へ] [キャンセル] ボタンです。
    /// ページの ViewModel の BackCommand、NextCommand、CancelCommand にバインドします。
    /// </summary>
    public partial class WizardFooter : UserControl
    {
        /// <summary>
        /// <see cref="WizardFooter" /> クラスの新しいインスタンスを初期化します。
        /// </summary>
        public WizardFooter()
        {
            // Sets no DataContext. The buttons bind to whatever page ViewModel is inherited from
            // the parent.
            InitializeComponent();
        }
    }
}
