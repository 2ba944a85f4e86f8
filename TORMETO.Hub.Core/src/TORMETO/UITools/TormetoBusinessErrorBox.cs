/*
 * Shows a BusinessResult's error message, with its error code appended when one exists, in a
 * single OK message box. The icon is Error for an exception status and Exclamation for anything
 * else.
 */
using System.Windows.Forms;
using TORMETO.BaseFramework;

namespace TORMETO.UITools
{
    /// <summary>
    /// 業務処理の結果（<see cref="BusinessResult"/>）のエラーを表示するメッセージ ボックスです。
    /// </summary>
    public static class TormetoBusinessErrorBox
    {
        /// <summary>
        /// 業務処理のエラー メッセージとエラー コードを表示します。想定外の例外はエラー、業務上のエラーは警告のアイコンで表示します。
        /// </summary>
        /// <param name="owner">オーナー ウィンドウ。</param>
        /// <param name="result">業務処理の結果。</param>
        /// <param name="caption">キャプション。</param>
        public static DialogResult Show(IWin32Window owner, BusinessResult result, string caption)
        {
            var text = result.ErrorMessage;
            if (!string.IsNullOrEmpty(result.ErrorCode))
            {
                // A non-empty code is placed after a blank line, e.g. the message followed by
                // "エラーコード: " and the code. A null or empty code leaves the message alone.
                text += System.Environment.NewLine + System.Environment.NewLine + "エラーコード: " + result.ErrorCode;
            }
            var icon = result.Status == BusinessStatus.Exception ? MessageBoxIcon.Error : MessageBoxIcon.Exclamation;
            return TormetoMessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon);
        }
    }
}
