/*
 * Warns that few days of the usage period remain, showing RemainDays in the message. Unlike the
 * expired-notice dialog, it keeps the title-bar close box, so closing it that way yields Cancel
 * while OK yields OK. Caption and text can be changed by subclasses through the protected
 * constructor and the virtual GetMessage, which OnLoad reads once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TORMETO.UITools
{
    /// <summary>
    /// 利用期間の残りわずかを通知するダイアログです。[OK] で確認すると <see cref="DialogResult.OK"/>、確認せずに閉じると <see cref="DialogResult.Cancel"/> を返します。
    /// </summary>
    public class LicenseRemainDaysNotifyDialog : Form
    {
        /// <summary>
        /// The 400 width cap with no height limit makes the auto-sized label wrap.
        /// </summary>
        private readonly Label m_MessageLabel = new Label { AutoSize = true, MaximumSize = new Size(400, 0), Location = new Point(16, 16) };

        /// <summary><see cref="LicenseRemainDaysNotifyDialog"/> クラスのインスタンスを初期化します。</summary>
        public LicenseRemainDaysNotifyDialog() : this("利用期間残りわずか") { }

        /// <summary>指定したキャプションでインスタンスを初期化します。</summary>
        protected LicenseRemainDaysNotifyDialog(string caption)
        {
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(340, 120) };
            this.Text = caption;
            this.ClientSize = new Size(432, 156);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            // Only maximize and minimize are removed; the close box stays, giving the Cancel path.
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = okButton;
            this.Controls.AddRange(new Control[] { m_MessageLabel, okButton });
        }

        /// <summary>利用期間の残り日数を取得または設定します。</summary>
        public int RemainDays { get; set; }

        /// <inheritdoc/>
        protected override void OnLoad(EventArgs e)
        {
            // Read at load time, so RemainDays must be set first. A value of 5 shows "［残り5日間］".
            m_MessageLabel.Text = this.GetMessage();
            base.OnLoad(e);
        }

        /// <summary>表示するメッセージを返します。</summary>
        protected virtual string GetMessage()
            => $"現在ご使用中の製品の利用期間は残りわずかです。［残り{this.RemainDays}日間］" + Environment.NewLine
               + "終了後は利用できなくなります。速やかに契約更新の手続きをお願いします。";
    }
}
