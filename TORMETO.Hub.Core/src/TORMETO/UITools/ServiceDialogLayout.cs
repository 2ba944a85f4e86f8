/*
 * Lays out a form as a two-column table of caption labels and input controls, with OK and Cancel
 * buttons along the bottom. It also sets the form's border, position and size. OK calls the
 * caller's accept action instead of closing by itself, so the caller decides when to set
 * DialogResult. The labels are returned in row order so callers can reach individual ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TORMETO.UITools
{
    /// <summary>
    /// サービス認証のダイアログ（ラベルと入力欄の行、OK とキャンセル）を組み立てます。
    /// </summary>
    internal static class ServiceDialogLayout
    {
        /// <summary>
        /// フォームに入力欄の行と OK / キャンセル ボタンを配置します。
        /// </summary>
        /// <param name="form">フォーム。</param>
        /// <param name="rows">ラベルの文字列と入力欄の組。</param>
        /// <param name="accept">OK ボタンが押されたときの処理。</param>
        /// <returns>作成したラベル（行の順）。</returns>
        public static List<Label> Build(Form form, (string Caption, Control Input)[] rows, Action accept)
        {
            // Two columns make each added label and input pair fill one row, left then right.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10), AutoSize = true };
            // The first column fits the widest caption; the second takes all remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var labels = new List<Label>();
            foreach (var row in rows)
            {
                var label = new Label { Text = row.Caption, AutoSize = true, Anchor = AnchorStyles.Left };
                labels.Add(label);
                table.Controls.Add(label);
                table.Controls.Add(row.Input);
            }

            // OK has no DialogResult, so clicking it doesn't close the form; only accept can.
            var ok = new Button { Text = "OK" };
            ok.Click += (sender, e) => accept();
            var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel };
            // With right-to-left flow, cancel, added first, sits at the far right and OK to its
            // left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(10) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            // The table is added before the bottom-docked panel, so the buttons take the bottom
            // edge and the table fills the rest.
            form.Controls.Add(table);
            form.Controls.Add(buttons);
            // Enter triggers OK's Click and therefore accept; Esc returns Cancel.
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MaximizeBox = form.MinimizeBox = false;
            // Height grows by 30 per row over a base of 70. Two rows give 130 and three give 160.
            form.ClientSize = new Size(400, 70 + 30 * rows.Length);
            return labels;
        }
    }
}
