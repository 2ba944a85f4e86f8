/*
 * Collects a new service authentication password, plus the current one when CurrentPasswordVisible
 * is true, in three rows built by ServiceDialogLayout. Pressing OK runs Accept. Accept closes with
 * OK only after its checks pass; otherwise it shows a warning and refocuses the first visible
 * field, leaving the dialog open.
 */
using System.Windows.Forms;

namespace TORMETO.UITools
{
    /// <summary>
    /// サービス認証パスワードを変更するダイアログです。
    /// </summary>
    public class ServiceCertPasswordChangeDialog : Form
    {
        private readonly TextBox m_CurrentTextBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        private readonly TextBox m_NewTextBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        private readonly TextBox m_ConfirmTextBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        private readonly Label m_CurrentLabel;

        /// <summary>
        /// ダイアログを初期化します。
        /// </summary>
        public ServiceCertPasswordChangeDialog()
        {
            Text = "サービス認証パスワードの変更";
            // Build returns labels in row order, so index 0 is the "現在のパスワード" label. It is kept so
            // that CurrentPasswordVisible can hide the label together with its text box.
            m_CurrentLabel = ServiceDialogLayout.Build(this,
                new[] { ("現在のパスワード", (Control)m_CurrentTextBox), ("新しいパスワード", m_NewTextBox), ("新しいパスワード（確認）", m_ConfirmTextBox) },
                Accept)[0];
        }

        /// <summary>
        /// 現在のパスワードの入力欄を表示するかどうかを取得または設定します。
        /// </summary>
        public bool CurrentPasswordVisible
        {
            get => m_CurrentTextBox.Visible;
            // The chained assignment sets both controls to the same value, hiding the whole row.
            set => m_CurrentLabel.Visible = m_CurrentTextBox.Visible = value;
        }

        /// <summary>
        /// 現在のパスワードを取得または設定します。
        /// </summary>
        public string CurrentPassword
        {
            get => m_CurrentTextBox.Text;
            set => m_CurrentTextBox.Text = value;
        }

        /// <summary>
        /// 新しいパスワードを取得します。
        /// </summary>
        public string NewPassword => m_NewTextBox.Text;

        /// <summary>
        /// 最初の表示されている入力欄を選択し直します。
        /// </summary>
        public void FocusFirstControl()
        {
            // When the current-password row is hidden, focus goes to the new-password field
            // instead.
            var first = CurrentPasswordVisible ? m_CurrentTextBox : m_NewTextBox;
            first.Focus();
            first.SelectAll();
        }

        private void Accept()
        {
            string message = null;
            // Checks run in order and the first failure wins. A visible, empty current password is
            // reported even when the new passwords also mismatch. An empty current password passes
            // when its row is hidden.
            if (CurrentPasswordVisible && string.IsNullOrEmpty(CurrentPassword))
                message = "現在のパスワードを入力してください。";
            else if (string.IsNullOrEmpty(NewPassword))
                message = "新しいパスワードを入力してください。";
            else if (NewPassword != m_ConfirmTextBox.Text)
                message = "新しいパスワードと確認のパスワードが一致しません。";

            // Returning without setting DialogResult keeps the modal dialog open for correction.
            if (message != null)
            {
                TormetoMessageBox.ShowExclamation(this, message, Text);
                FocusFirstControl();
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
