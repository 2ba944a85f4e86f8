using System.Windows.Controls;

namespace EDocConvert.RewriteLinkUrls
{
    /// <summary>
    /// 製品のユーザー ID とパスワードを入力するログインページです。
    /// </summary>
    public partial class LoginPage : Page
    {
        /// <summary>
        /// <see cref="LoginPage" /> クラスの新しいインスタンスを初期化します。
        /// </summary>
        public LoginPage()
        {
            InitializeComponent();

            // Must come after InitializeComponent: the view model looks up the password box by
            // name in its constructor.
            this.DataContext = new LoginViewModel(this);
        }
    }
}
