/*
 * Main window. Its view model gets this window through the Window property, which is set right
 * after initialization.
 */
using System.Windows;

namespace EDocConvert
{
    /// <summary>
    /// メインウィンドウ。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel() { Window = this };
        }
    }
}
