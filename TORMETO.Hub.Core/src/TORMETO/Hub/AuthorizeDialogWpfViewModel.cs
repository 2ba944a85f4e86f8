/*
 * Drives the WPF version of the TORMETO Hub browser-login dialog as a view model exposing
 * LoginCommand and CancelCommand. ExecuteLogin sets IsWaiting and starts
 * HubClient.AuthorizationCodeAsync. OnLoginTaskFinish then runs on the UI thread and stores
 * TokenInfo before closing the window with true, shows an authorization error and leaves the
 * window open, or closes it with false. The view must set Window before any result can close it.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace TORMETO.Hub;

/// <summary>
/// OAuth2 認証ダイアログ用 ViewModel クラス.
/// </summary>
internal class AuthorizeDialogWpfViewModel : ViewModelBase
{
    /// <summary>
    /// Held weakly so the view model does not keep a closed window alive; the Window getter returns
    /// null once the target is collected or was never set.
    /// </summary>
    private WeakReference m_Window;
    private bool m_IsWaiting;
    private bool m_IsPersistentCancel;
    private System.Threading.CancellationTokenSource m_CancelSource;


    // コンストラクター/デストラクタ
    //----------

    /// <summary>
    /// インスタンスを初期化します.
    /// </summary>
    /// <param name="hubClient">使用する Hub クライアントのインスタンス.</param>
    /// <param name="persistentCancelVisible">「このテナントを常にキャンセル」チェックボックスの表示状態を示す値.</param>
    public AuthorizeDialogWpfViewModel(TORMETOHubClient hubClient, bool persistentCancelVisible)
    {
        if (hubClient is null)
            throw new ArgumentNullException(nameof(hubClient));

        HubClient = hubClient;
        // Collapsed rather than Hidden, so the hidden check box takes up no layout space.
        PersistentCancelVisible = persistentCancelVisible ? Visibility.Visible : Visibility.Collapsed;

        LoginCommand = new BindableCommand(ExecuteLogin, CanExecuteLogin);
        CancelCommand = new BindableCommand(ExecuteCancel);
    }


    // プロパティ
    //----------

    /// <summary>
    /// 認証ダイアログウィンドウを取得または設定します.
    /// </summary>
    /// <value>認証ダイアログウィンドウ.</value>
    public Window Window
    {
        get { return m_Window?.Target as Window; }
        set { m_Window = (value is null) ? null : new WeakReference(value); }
    }

    /// <summary>
    /// 使用する Hub クライアントを取得します.
    /// </summary>
    /// <value>使用する Hub クライアント.</value>
    private TORMETOHubClient HubClient { get; }

    /// <summary>
    /// サービス URL を取得します.
    /// </summary>
    /// <value>サービス URL.</value>
    public string ServiceUrl => HubClient.Endpoint;

    /// <summary>
    /// 「このテナントを常にキャンセル」チェックボックスの表示状態を取得します.
    /// </summary>
    /// <value>「このテナントを常にキャンセル」チェックボックスの表示状態.</value>
    public Visibility PersistentCancelVisible { get; }

    /// <summary>
    /// ブラウザからのログイン処理中であることを示す値を取得または設定します.
    /// </summary>
    /// <value>ブラウザからのログイン処理中である場合 true, 中ではない場合は false.</value>
    public bool IsWaiting
    {
        get { return m_IsWaiting; }
        set { this.Set(ref m_IsWaiting, value, nameof(IsWaiting)); }
    }

    /// <summary>
    /// 「このテナントを常にキャンセル」の値を取得または設定します.
    /// </summary>
    /// <value>「このテナントを常にキャンセル」の値.</value>
    public bool IsPersistentCancel
    {
        get { return m_IsPersistentCancel; }
        set { this.Set(ref m_IsPersistentCancel, value, nameof(IsPersistentCancel)); }
    }

    /// <summary>
    /// 代理ログイン処理の結果を取得します.
    /// </summary>
    /// <value>代理ログイン処理の結果.</value>
    public TokenInfo TokenInfo { get; private set; }

    /// <summary>
    /// 認証ダイアログのダイアログ結果を取得または設定します.
    /// </summary>
    /// <value>認証ダイアログのダイアログ結果.</value>
    public bool? DialogResult
    {
        // Null when no window is attached, and a set without a window is ignored; on a window
        // shown with ShowDialog, setting a value closes it.
        get => Window?.DialogResult;
        set
        {
            var window = Window;
            if (window is not null)
                window.DialogResult = value;
        }
    }


    // ログインコマンド
    //----------

    /// <summary>
    /// ログインコマンドを取得します.
    /// </summary>
    /// <value>ログインコマンド.</value>
    public BindableCommand LoginCommand { get; private set; }

    /// <summary>
    /// ログインコマンドを実行します.
    /// </summary>
    private void ExecuteLogin()
    {
        if (IsWaiting)
            return;
        IsWaiting = true;

        TokenInfo = null;
        m_CancelSource = new System.Threading.CancellationTokenSource();

        // The continuation runs on the UI synchronization context captured here, so
        // OnLoginTaskFinish can update bound properties and show a MessageBox.
        HubClient.AuthorizationCodeAsync(m_CancelSource.Token).ContinueWith(OnLoginTaskFinish, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// ログインコマンドが実行可能かを判定します.
    /// </summary>
    /// <returns>ログインコマンド実行可能である場合は true, そうでない場合は false.</returns>
    private bool CanExecuteLogin()
    {
        // Login is offered only while no attempt is running, matching the guard at the top of
        // ExecuteLogin.
        return (!IsWaiting);
    }


    // キャンセルコマンド
    //----------

    /// <summary>
    /// キャンセルコマンドを取得します.
    /// </summary>
    /// <value>キャンセルコマンド.</value>
    public BindableCommand CancelCommand { get; private set; }

    /// <summary>
    /// キャンセルコマンドを実行します.
    /// </summary>
    private void ExecuteCancel()
    {
        if (IsWaiting)
        {
            // Only signals cancellation; the window is closed later by OnLoginTaskFinish once the
            // task ends.
            m_CancelSource.Cancel();
            return;
        }
        if (IsPersistentCancel)
        {
            try
            {
                var tokenInfo = TORMETO.Hub.TokenInfo.CreatePersistentCancelTokenInfo(HubClient.ClientId, HubClient.Endpoint);
                // Assigned before Save, so the token reaches the caller even if saving throws;
                // such exceptions are ignored and the window still closes with false.
                TokenInfo = tokenInfo;
                tokenInfo.Save();
            }
            catch (Exception)
            {
            }
        }

        DialogResult = false;
    }


    // コールバック
    //----------

    private void OnLoginTaskFinish(System.Threading.Tasks.Task<TokenInfo> task)
    {
        try
        {
            // Cleared first so that after an authorization error the user can start another login
            // from the still-open window.
            IsWaiting = false; // 先にこのプロパティを戻しておかないとボタンが押せなくなる.

            // Rethrows the task's own exception unwrapped, so cancellation and other failures
            // reach the matching catch below.
            TokenInfo = task.GetAwaiter().GetResult();

            DialogResult = true; // ダイアログを閉じるのは最後.
        }
        catch (TormetoHubAuthorizationException exception)
        {
            // 認証エラーの場合は、認証エラーの種別とエラー理由を表示する.
            System.Windows.MessageBox.Show(Window, exception.ExpandMessage(1, "\n"), "認証エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception)
        {
            // Cancellation and any other non-authorization failure close the window with false and
            // leave TokenInfo null.
            DialogResult = false; // ダイアログを閉じるのは最後.
        }
    }
}
