/*
 * Sets fixed-dialog window defaults in its constructor. A derived constructor runs afterwards and
 * can still change any of them.
 */
using System.Windows.Forms;
using TORMETO.BaseFramework;

namespace TORMETO.UITools
{
    /// <summary>
    /// TORMETO のダイアログの基底フォームです（固定枠、親の中央に表示、タスクバーに出さない）。
    /// </summary>
    public class TormetoDialog : ClientBase
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public TormetoDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
