/*
 * Shows a fixed-size dialog with the unread notice count, a link that opens the notice page, and a
 * Close button. Callers set UnReadMessagesCount and NotifyPageUrl before showing it, because the
 * label text is built at load time and the URL is read when the link is clicked.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TORMETO.UITools
{
    /// <summary>
    /// 通知ボードに未読のメッセージがあることを知らせ、通知メッセージページを開けるダイアログです。
    /// </summary>
    public class ConfirmNotifyMessageDialog : Form
    {
        /// <summary>
        /// Left empty here; OnLoad fills it from UnReadMessagesCount.
        /// </summary>
        private readonly Label m_MessageLabel = new Label { AutoSize = true, Location = new Point(16, 16) };

        /// <summary><see cref="ConfirmNotifyMessageDialog"/> クラスのインスタンスを初期化します。</summary>
        public ConfirmNotifyMessageDialog()
        {
            var linkLabel = new LinkLabel { Text = "お知らせを確認する", AutoSize = true, Location = new Point(16, 48) };
            // Opens the page in the default handler and then sets DialogResult to OK, which closes
            // a modal dialog. The caller can tell this apart from the Cancel result of the Close
            // button.
            linkLabel.LinkClicked += (sender, e) =>
            {
                Process.Start(this.NotifyPageUrl.AbsoluteUri);
                this.DialogResult = DialogResult.OK;
            };
            var closeButton = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Location = new Point(244, 84) };
            this.Text = "お知らせ";
            this.ClientSize = new Size(336, 120);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Makes Esc act like the Close button, returning Cancel.
            this.CancelButton = closeButton;
            this.Controls.AddRange(new Control[] { m_MessageLabel, linkLabel, closeButton });
        }

        /// <summary>未読メッセージ数を取得または設定します。</summary>
        public int UnReadMessagesCount { get; set; }

        /// <summary>通知メッセージページの URL を取得または設定します。</summary>
        public Uri NotifyPageUrl { get; set; }

        /// <inheritdoc/>
        protected override void OnLoad(EventArgs e)
        {
            // Built here rather than in the constructor, so the property set after construction is
            // shown. A count of 3 reads "未読のお知らせが 3 件あります。".
            m_MessageLabel.Text = $"未読のお知らせが {this.UnReadMessagesCount} 件あります。";
            base.OnLoad(e);
        }
    }
}
