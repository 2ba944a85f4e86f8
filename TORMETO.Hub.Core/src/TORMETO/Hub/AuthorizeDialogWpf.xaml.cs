namespace TORMETO.Hub
{
    /// <summary>
    /// TORMETO Hub の OAuth2 認証ダイアログ (WPF) です。
    /// </summary>
    internal partial class AuthorizeDialogWpf
    {
        private readonly AuthorizeDialogWpfViewModel m_ViewModel;

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="hubClient">使用する Hub クライアント。</param>
        /// <param name="persistentCancelVisible">「このテナントは常にキャンセル」を表示するかどうか。</param>
        public AuthorizeDialogWpf(TORMETOHubClient hubClient, bool persistentCancelVisible)
        {
            InitializeComponent();

            // The view model holds this window only through a weak reference, so it can set
            // DialogResult without keeping the dialog alive.
            m_ViewModel = new AuthorizeDialogWpfViewModel(hubClient, persistentCancelVisible) { Window = this };
            DataContext = m_ViewModel;
        }

        /// <summary>
        /// ログインまたは「常にキャンセル」の結果のトークン情報を取得します。
        /// </summary>
        public TokenInfo TokenInfo => m_ViewModel.TokenInfo;
    }
}
