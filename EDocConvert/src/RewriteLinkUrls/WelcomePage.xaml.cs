using System.Windows.Controls;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// 挨拶ページです。
    /// </summary>
    public partial class WelcomePage : Page
    {
        /// <summary>
        /// <see cref="WelcomePage" /> クラスの新しいインスタンスを初期化します。
        /// </summary>
        public WelcomePage()
        {
            InitializeComponent();

            // The page's XAML bindings resolve against this view model, which receives the page
            // itself.
            this.DataContext = new WelcomeViewModel(this);
        }
    }
}
