/*
 * Tells the user the subscription has ended, with the end date in the message. The dialog has no
 * title-bar controls and is dismissed with the OK button. Subclasses can change the caption
 * through the protected constructor and change the text by overriding GetMessage, which OnLoad
 * calls once before the form appears.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TORMETO.BaseFramework;

namespace TORMETO.UITools
{
    /// <summary>
    /// 利用期間終了を通知するダイアログです。閉じるボタンは無く、[OK] ボタンでのみ閉じます。
    /// </summary>
    public class LicenseExpiredNotifyDialog : Form
    {
        /// <summary>
        /// A 400 width cap with zero height lets the auto-sized label wrap long text onto more
        /// lines instead of widening.
        /// </summary>
        private readonly Label m_MessageLabel = new Label { AutoSize = true, MaximumSize = new Size(400, 0), Location = new Point(16, 16) };

        /// <summary><see cref="LicenseExpiredNotifyDialog"/> クラスのインスタンスを初期化します。</summary>
        public LicenseExpiredNotifyDialog() : this("利用期間終了") { }

        /// <summary>指定したキャプションでインスタンスを初期化します。</summary>
        protected LicenseExpiredNotifyDialog(string caption)
        {
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(340, 120) };
            this.Text = caption;
            this.ClientSize = new Size(432, 156);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            // Removes the title-bar close box, so OK, also reachable with Enter through
            // AcceptButton, is the way to dismiss the dialog.
            this.ControlBox = false;
            this.AcceptButton = okButton;
            this.Controls.AddRange(new Control[] { m_MessageLabel, okButton });
        }

        /// <summary>利用期間の終了日を取得または設定します。</summary>
        public IntDate EndDate { get; set; }

        /// <inheritdoc/>
        protected override void OnLoad(EventArgs e)
        {
            // EndDate must be set before showing, since the text is built only here.
            m_MessageLabel.Text = this.GetMessage();
            base.OnLoad(e);
        }

        /// <summary>表示するメッセージを返します。</summary>
        protected virtual string GetMessage()
            => $"現在ご使用中の製品の利用期間が {(DateTime)this.EndDate:yyyy/MM/dd} で終了しました。" + Environment.NewLine
               + "引き続きご利用いただくには、サブスクリプションライセンスの更新の手続きをお願いします。";
    }
}
