/*
 * Runs the Windows Forms version of the TORMETO Hub browser-login dialog. A click on the login
 * button starts HubClient.AuthorizationCodeAsync and sets IsWaiting, which through data binding
 * disables the login button and check box and changes the button caption. The continuation runs
 * back on the UI thread: it stores the resulting TokenInfo and closes the dialog with OK, shows
 * authorization errors and keeps the dialog open, or closes with Cancel on any other failure.
 * While waiting, Cancel only signals the cancellation token, and the dialog closes once the login
 * task finishes. When not waiting, Cancel can first save a persistent-cancel TokenInfo for this
 * client and endpoint.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Windows.Forms;

namespace TORMETO.Hub
{
    /// <summary>
    /// OAuth2 認証ダイアログ.
    /// </summary>
    internal class AuthorizeDialog : BindableForm
    {
        // フィールド変数
        //----------
        private bool m_IsPersistentCancel;
        /// <summary>
        /// Backing field for IsWaiting; it guards against a second login and routes Cancel to token
        /// cancellation instead of closing.
        /// </summary>
        private bool m_IsWaiting;
        /// <summary>
        /// Replaced on every login attempt, so Cancel always targets the attempt that is currently
        /// running.
        /// </summary>
        private System.Threading.CancellationTokenSource m_CancelSource;
        private System.ComponentModel.IContainer components;


        // コンストラクター/デストラクタ
        //----------

        /// <summary>
        /// インスタンスを初期化します.
        /// </summary>
        /// <param name="hubClient">使用する Hub クライアントのインスタンス.</param>
        /// <param name="persistentCancelVisible">「このテナントを常にキャンセル」チェックボックスの表示状態を示す値.</param>
        public AuthorizeDialog(TORMETOHubClient hubClient, bool persistentCancelVisible)
        {
            // The null check runs before InitializeComponent, so no controls are built for a
            // missing client.
            HubClient = hubClient ?? throw new ArgumentNullException(nameof(hubClient));

            InitializeComponent();

            // データバインド
            TextBoxEndpoint.DataBindings.Add(nameof(TextBoxEndpoint.Text), HubClient, nameof(TORMETOHubClient.Endpoint));
            // ButtonCaption has no setter; the binding refreshes only because the IsWaiting setter
            // raises PropertyChanged for ButtonCaption.
            ButtonLogin.DataBindings.Add(nameof(ButtonLogin.Text), this, nameof(ButtonCaption));
            CheckBoxPersistentCancel.DataBindings.Add(nameof(CheckBoxPersistentCancel.Checked), this, nameof(IsPersistentCancel), false, DataSourceUpdateMode.OnPropertyChanged);
            // formattingEnabled is true so that the Format handler runs; it inverts the value, so
            // the button is enabled only while IsWaiting is false, and Never keeps the control
            // from writing back.
            ButtonLogin.DataBindings.Add(nameof(ButtonLogin.Enabled), this, nameof(IsWaiting), true, DataSourceUpdateMode.Never).Format += (s, e) => e.Value = !(bool)e.Value;
            CheckBoxPersistentCancel.DataBindings.Add(nameof(CheckBoxPersistentCancel.Enabled), this, nameof(IsWaiting), true, DataSourceUpdateMode.Never).Format += (s, e) => e.Value = !(bool)e.Value;

            CheckBoxPersistentCancel.Visible = persistentCancelVisible;
        }


        // プロパティ
        //----------

        /// <summary>
        /// 使用する Hub クライアントを取得します.
        /// </summary>
        /// <value>使用する Hub クライアント.</value>
        private TORMETOHubClient HubClient { get; }

        /// <summary>
        /// 「ブラウザからログイン」ボタンのキャプションを取得します.
        /// </summary>
        /// <value>ボタンのキャプション.</value>
        public string ButtonCaption
        {
            get { return IsWaiting ? "ブラウザでログイン処理を行ってください。" : "ブラウザからログイン(&L)"; }
        }

        /// <summary>
        /// 「このテナントを常にキャンセル」の値を取得します.
        /// </summary>
        /// <value>「このテナントを常にキャンセル」の値.</value>
        public bool IsPersistentCancel
        {
            get { return m_IsPersistentCancel; }
            set { this.Set(ref m_IsPersistentCancel, value, nameof(IsPersistentCancel)); }
        }

        /// <summary>
        /// ブラウザからのログイン処理中であることを示す値を取得または設定します.
        /// </summary>
        /// <value>ブラウザからのログイン処理中である場合 true, 中ではない場合は false.</value>
        public bool IsWaiting
        {
            get { return m_IsWaiting; }
            set
            {
                // Set's bool result gates a second notification for ButtonCaption, whose text is
                // derived from IsWaiting.
                if (this.Set(ref m_IsWaiting, value, nameof(IsWaiting)))
                    RaisePropertyChanged(nameof(ButtonCaption));
            }
        }

        /// <summary>
        /// 代理ログイン処理の結果を取得します.
        /// </summary>
        /// <value>代理ログイン処理の結果.</value>
        public TokenInfo TokenInfo { get; private set; }


        // イベントメソッド
        //----------

        /// <summary>
        /// イベント OnLoad の処理を行います.
        /// </summary>
        /// <param name="e"><see cref="EventArgs"/> <para>イベントのデータ.</para></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            ActiveControl = ButtonLogin;

            // サイズを調整する.
            var ownerFont = Owner?.Font;
            if (ownerFont is not null)
            {
                // Caps the inherited size at 10 points: an owner font of 12pt gives 10pt, while
                // 9pt stays 9pt; the family, style and unit are copied as they are.
                var fontSize = Math.Min(ownerFont.Size, 10F);
                Font = new System.Drawing.Font(ownerFont.FontFamily, fontSize, ownerFont.Style, ownerFont.Unit, ownerFont.GdiCharSet, ownerFont.GdiVerticalFont);
            }
        }

        /// <summary>
        /// ボタン「ブラウザからログイン」クリックイベントハンドラ.
        /// </summary>
        /// <param name="sender"><see cref="object"/> <para>イベント発生オブジェクト.</para></param>
        /// <param name="e"><see cref="EventArgs"/> <para>イベントのデータ.</para></param>
        private void ButtonLogin_Click(object sender, EventArgs e)
        {
            if (IsWaiting)
                return;
            IsWaiting = true;

            // Cleared first so that a failed or cancelled attempt never leaves an older token
            // behind.
            TokenInfo = null;
            m_CancelSource = new System.Threading.CancellationTokenSource();
            // The continuation is scheduled on the captured UI synchronization context, so the
            // property sets, MessageBox and DialogResult below all run on the UI thread.
            HubClient.AuthorizationCodeAsync(m_CancelSource.Token).ContinueWith(t =>
            {
                try
                {
                    IsWaiting = false; // 先にこのプロパティを戻しておかないとボタンが押せなくなる.

                    // GetResult rethrows the task's own exception rather than an
                    // AggregateException, so the typed catch below can match; a cancelled task
                    // throws here and falls through to the general catch.
                    TokenInfo = t.GetAwaiter().GetResult();
                    DialogResult = DialogResult.OK; // ダイアログを閉じるのは最後.
                }
                catch (TormetoHubAuthorizationException exception)
                {
                    // 認証エラーの場合は、認証エラーの種別とエラー理由を表示する.
                    MessageBox.Show(this, exception.ExpandMessage(1, "\n"), "認証エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception)
                {
                    // Any failure that is not an authorization error, cancellation included,
                    // closes the dialog with Cancel and TokenInfo still null.
                    DialogResult = DialogResult.Cancel; // ダイアログを閉じるのは最後.
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// ボタン「キャンセル」クリックイベントハンドラ.
        /// </summary>
        /// <param name="sender"><see cref="object"/> <para>イベント発生オブジェクト.</para></param>
        /// <param name="e"><see cref="EventArgs"/> <para>イベントのデータ.</para></param>
        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            if (IsWaiting)
            {
                // The designer gives ButtonCancel a DialogResult of Cancel, which would close the
                // form after this click; resetting it to None keeps the form open until the
                // continuation decides.
                DialogResult = DialogResult.None; // ボタンの DialogResult で閉じずに、ログイン処理の終了を待つ.
                m_CancelSource.Cancel();
                return;
            }
            if (IsPersistentCancel)
            {
                try
                {
                    var tokenInfo = TORMETO.Hub.TokenInfo.CreatePersistentCancelTokenInfo(HubClient.ClientId, HubClient.Endpoint);
                    // TokenInfo is assigned before Save, so the caller still receives the
                    // persistent-cancel token if saving throws; any exception here is ignored and
                    // the dialog still closes.
                    TokenInfo = tokenInfo;
                    tokenInfo.Save();
                }
                catch (Exception)
                {
                }
            }

            // Reached when not waiting, whether or not the check box was set.
            DialogResult = DialogResult.Cancel;
        }


        // メソッド
        //----------

        /// <summary>
        /// アンマネージリソースを開放します.
        /// </summary>
        /// <param name="disposing"><c>true</c> の場合はマネージ リソースとアンマネージ リソースの両方を解放します. <c>false</c> の場合はアンマネージ リソースだけを解放します.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region デザイナ

        #region コンポーネント デザイナによって生成されたコード

        /// <summary>
        /// デザイナサポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            CheckBoxPersistentCancel = new System.Windows.Forms.CheckBox();
            ButtonCancel = new System.Windows.Forms.Button();
            LabelServiceUrl = new System.Windows.Forms.Label();
            LabelMain = new System.Windows.Forms.Label();
            ButtonLogin = new System.Windows.Forms.Button();
            TableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            TextBoxEndpoint = new System.Windows.Forms.TextBox();
            TableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            PanelButtonLogin = new System.Windows.Forms.Panel();
            PanelMain = new System.Windows.Forms.Panel();
            LabelBottom = new System.Windows.Forms.Label();
            TableLayoutPanel1.SuspendLayout();
            TableLayoutPanel2.SuspendLayout();
            PanelButtonLogin.SuspendLayout();
            PanelMain.SuspendLayout();
            this.SuspendLayout();
            //
            // CheckBoxPersistentCancel
            //
            this.CheckBoxPersistentCancel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.CheckBoxPersistentCancel.AutoSize = true;
            this.CheckBoxPersistentCancel.Location = new System.Drawing.Point(3, 11);
            this.CheckBoxPersistentCancel.Name = "CheckBoxPersistentCancel";
            this.CheckBoxPersistentCancel.Size = new System.Drawing.Size(171, 16);
            this.CheckBoxPersistentCancel.TabIndex = 0;
            this.CheckBoxPersistentCancel.Text = "このテナントは常にキャンセル(&P)";
            this.CheckBoxPersistentCancel.UseVisualStyleBackColor = true;
            //
            // ButtonCancel
            //
            this.ButtonCancel.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(364, 3);
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.Size = new System.Drawing.Size(90, 32);
            this.ButtonCancel.TabIndex = 1;
            this.ButtonCancel.Text = "キャンセル";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            this.ButtonCancel.Click += new System.EventHandler(this.ButtonCancel_Click);
            //
            // LabelServiceUrl
            //
            this.LabelServiceUrl.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.LabelServiceUrl.AutoSize = true;
            this.LabelServiceUrl.Location = new System.Drawing.Point(3, 6);
            this.LabelServiceUrl.Name = "LabelServiceUrl";
            this.LabelServiceUrl.Size = new System.Drawing.Size(68, 12);
            this.LabelServiceUrl.TabIndex = 0;
            this.LabelServiceUrl.Text = "サービス URL";
            //
            // LabelMain
            //
            this.LabelMain.AutoSize = true;
            this.LabelMain.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.LabelMain.Location = new System.Drawing.Point(3, 0);
            this.LabelMain.Margin = new System.Windows.Forms.Padding(3, 0, 3, 9);
            this.LabelMain.Name = "LabelMain";
            this.LabelMain.Size = new System.Drawing.Size(228, 24);
            this.LabelMain.TabIndex = 0;
            this.LabelMain.Text = "TORMETO Hub にログインします。";
            //
            // ButtonLogin
            //
            this.ButtonLogin.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ButtonLogin.Location = new System.Drawing.Point(0, 0);
            this.ButtonLogin.Margin = new System.Windows.Forms.Padding(0, 18, 0, 0);
            this.ButtonLogin.Name = "ButtonLogin";
            this.ButtonLogin.Size = new System.Drawing.Size(454, 38);
            this.ButtonLogin.TabIndex = 0;
            this.ButtonLogin.Text = "ブラウザからログイン(&L)";
            this.ButtonLogin.UseVisualStyleBackColor = true;
            this.ButtonLogin.Click += new System.EventHandler(this.ButtonLogin_Click);
            //
            // TableLayoutPanel1
            //
            this.TableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TableLayoutPanel1.AutoSize = true;
            this.TableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.TableLayoutPanel1.ColumnCount = 2;
            this.TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.TableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.TableLayoutPanel1.Controls.Add(this.LabelServiceUrl, 0, 0);
            this.TableLayoutPanel1.Controls.Add(this.TextBoxEndpoint, 1, 0);
            this.TableLayoutPanel1.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.TableLayoutPanel1.Location = new System.Drawing.Point(7, 36);
            this.TableLayoutPanel1.Name = "TableLayoutPanel1";
            this.TableLayoutPanel1.RowCount = 1;
            this.TableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TableLayoutPanel1.Size = new System.Drawing.Size(454, 25);
            this.TableLayoutPanel1.TabIndex = 1;
            //
            // TextBoxEndpoint
            //
            this.TextBoxEndpoint.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TextBoxEndpoint.Location = new System.Drawing.Point(77, 3);
            this.TextBoxEndpoint.Name = "TextBoxEndpoint";
            this.TextBoxEndpoint.ReadOnly = true;
            this.TextBoxEndpoint.Size = new System.Drawing.Size(374, 19);
            this.TextBoxEndpoint.TabIndex = 1;
            //
            // TableLayoutPanel2
            //
            this.TableLayoutPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TableLayoutPanel2.AutoSize = true;
            this.TableLayoutPanel2.ColumnCount = 2;
            this.TableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.TableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.TableLayoutPanel2.Controls.Add(this.CheckBoxPersistentCancel, 0, 0);
            this.TableLayoutPanel2.Controls.Add(this.ButtonCancel, 1, 0);
            this.TableLayoutPanel2.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.TableLayoutPanel2.Location = new System.Drawing.Point(7, 137);
            this.TableLayoutPanel2.Margin = new System.Windows.Forms.Padding(3, 16, 3, 3);
            this.TableLayoutPanel2.Name = "TableLayoutPanel2";
            this.TableLayoutPanel2.RowCount = 1;
            this.TableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TableLayoutPanel2.Size = new System.Drawing.Size(457, 38);
            this.TableLayoutPanel2.TabIndex = 3;
            //
            // PanelButtonLogin
            //
            this.PanelButtonLogin.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.PanelButtonLogin.Controls.Add(this.ButtonLogin);
            this.PanelButtonLogin.Location = new System.Drawing.Point(7, 80);
            this.PanelButtonLogin.Margin = new System.Windows.Forms.Padding(3, 16, 3, 3);
            this.PanelButtonLogin.Name = "PanelButtonLogin";
            this.PanelButtonLogin.Size = new System.Drawing.Size(454, 38);
            this.PanelButtonLogin.TabIndex = 2;
            //
            // PanelMain
            //
            this.PanelMain.Controls.Add(this.LabelMain);
            this.PanelMain.Controls.Add(this.TableLayoutPanel1);
            this.PanelMain.Controls.Add(this.PanelButtonLogin);
            this.PanelMain.Controls.Add(this.TableLayoutPanel2);
            this.PanelMain.Controls.Add(this.LabelBottom);
            this.PanelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PanelMain.Location = new System.Drawing.Point(10, 11);
            this.PanelMain.Name = "PanelMain";
            this.PanelMain.Size = new System.Drawing.Size(464, 179);
            this.PanelMain.TabIndex = 0;
            //
            // LabelBottom
            //
            this.LabelBottom.Location = new System.Drawing.Point(12, 182);
            this.LabelBottom.Name = "LabelBottom";
            this.LabelBottom.Size = new System.Drawing.Size(80, 8);
            this.LabelBottom.TabIndex = 4;
            //
            // AuthorizeDialog
            //
            this.AcceptButton = this.ButtonLogin;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BottomControl = this.LabelBottom;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(484, 201);
            this.ControlBox = false;
            this.Controls.Add(this.PanelMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "AuthorizeDialog";
            this.Padding = new System.Windows.Forms.Padding(10, 11, 10, 11);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "TORMETO Hub セキュリティ";
            this.TableLayoutPanel1.ResumeLayout(false);
            this.TableLayoutPanel1.PerformLayout();
            this.TableLayoutPanel2.ResumeLayout(false);
            this.TableLayoutPanel2.PerformLayout();
            this.PanelButtonLogin.ResumeLayout(false);
            this.PanelMain.ResumeLayout(false);
            this.PanelMain.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        #region Windows フォーム コントロール

        /// <summary>
        /// Controls built by InitializeComponent; the constructor binds TextBoxEndpoint,
        /// ButtonLogin and CheckBoxPersistentCancel, and ButtonCancel is also the form's
        /// CancelButton, so Esc takes the same path as a click.
        /// </summary>
        private System.Windows.Forms.CheckBox CheckBoxPersistentCancel;
        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.Button ButtonLogin;
        private System.Windows.Forms.Label LabelMain;
        private System.Windows.Forms.Label LabelServiceUrl;
        private System.Windows.Forms.Panel PanelButtonLogin;
        private System.Windows.Forms.Panel PanelMain;
        private System.Windows.Forms.Label LabelBottom;
        private System.Windows.Forms.TableLayoutPanel TableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel TableLayoutPanel2;
        private System.Windows.Forms.TextBox TextBoxEndpoint;

        #endregion

        #endregion
    }
}
