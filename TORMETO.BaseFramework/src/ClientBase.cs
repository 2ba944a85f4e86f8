/*
 * Base form that, once loaded, sets its client height so the chosen bottom control plus the form's
 * bottom padding just fits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// クライアント画面の基底フォームです。表示時に <see cref="BottomControl"/> の下端までフォームの高さを合わせます。
    /// </summary>
    public class ClientBase : Form
    {
        /// <summary>
        /// フォームの高さを合わせる最下部のコントロールを取得または設定します。
        /// </summary>
        public Control BottomControl { get; set; }

        /// <summary>
        /// 表示前に、フォームのクライアント領域の高さを最下部のコントロールの下端と余白に合わせます。
        /// </summary>
        /// <param name="e">イベントのデータ。</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (BottomControl != null)
            {
                // Converting through screen coordinates measures a control nested in panels
                // against the form's client area. For example, a bottom edge at 300 with padding
                // 12 gives a client height of 312, with the width unchanged.
                var bottom = RectangleToClient(BottomControl.RectangleToScreen(BottomControl.ClientRectangle)).Bottom;
                ClientSize = new Size(ClientSize.Width, bottom + Padding.Bottom);
            }
        }
    }
}
