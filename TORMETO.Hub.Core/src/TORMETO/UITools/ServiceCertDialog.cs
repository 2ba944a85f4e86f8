/*
 * Asks for a service authentication ID and password in two labeled rows laid out by
 * ServiceDialogLayout. OK closes with DialogResult.OK without checking the input. Callers read Id
 * and Password afterwards and can call FocusFirst to put the user back on the ID field.
 */
using System.Windows.Forms;

namespace TORMETO.UITools
{
    /// <summary>
    /// サービス認証 ID とパスワードを入力するダイアログです。
    /// </summary>
    public class ServiceCertDialog : Form
    {
        private readonly TextBox m_IdTextBox = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox m_PasswordTextBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };

        /// <summary>
        /// ダイアログを初期化します。
        /// </summary>
        public ServiceCertDialog()
        {
            Text = "サービス認証";
            // The accept action only sets DialogResult, so empty fields are returned as they are.
            ServiceDialogLayout.Build(this, new[] { ("サービス認証ID", (Control)m_IdTextBox), ("パスワード", m_PasswordTextBox) },
                () => DialogResult = DialogResult.OK);
        }

        /// <summary>
        /// 入力されたサービス認証 ID を取得します。
        /// </summary>
        public string Id => m_IdTextBox.Text;

        /// <summary>
        /// 入力されたパスワードを取得します。
        /// </summary>
        public string Password => m_PasswordTextBox.Text;

        /// <summary>
        /// 最初の入力欄（ID）を選択し直します。
        /// </summary>
        public void FocusFirst()
        {
            m_IdTextBox.Focus();
            // Selecting all text makes typing replace the previous ID.
            m_IdTextBox.SelectAll();
        }
    }
}
