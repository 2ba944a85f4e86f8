using System.Windows.Forms;

namespace TORMETO.Services
{
    /// <summary>
    /// サービスのメッセージ ループを動かし、メッセージ ボックスのオーナーとなる非表示のフォームです。
    /// </summary>
    internal class HiddenForm : Form
    {
    }
}
