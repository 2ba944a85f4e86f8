using System.Windows.Forms;

namespace TORMETO.UITools
{
    /// <summary>
    /// TORMETO 製品で使うメッセージ ボックスです。
    /// </summary>
    public static class TormetoMessageBox
    {
        /// <summary>
        /// メッセージ ボックスを表示します。
        /// </summary>
        /// <param name="owner">オーナー ウィンドウ。null の場合はオーナー無し。</param>
        /// <param name="text">メッセージ。</param>
        /// <param name="caption">キャプション。</param>
        /// <param name="buttons">ボタン。</param>
        /// <param name="icon">アイコン。</param>
        /// <returns>押されたボタン。</returns>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
            => MessageBox.Show(owner, text, caption, buttons, icon);

        /// <summary>
        /// 警告のメッセージ ボックスを表示します。
        /// </summary>
        public static DialogResult ShowExclamation(IWin32Window owner, string text, string caption)
            => Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

        /// <summary>
        /// 情報のメッセージ ボックスを表示します。
        /// </summary>
        public static DialogResult ShowInformation(IWin32Window owner, string text, string caption)
            => Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
