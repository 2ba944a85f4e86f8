/*
 * Fills the version window's two text fields from the running assembly: the product name from its
 * product attribute, and the version number from its assembly name.
 */
using System.Reflection;
using System.Windows;

namespace EDocConvert.Version
{
    /// <summary>
    /// バージョン情報ウィンドウ。
    /// </summary>
    public partial class VersionWindow : Window
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public VersionWindow()
        {
            InitializeComponent();
            var assembly = Assembly.GetExecutingAssembly();
            TextProductName.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            TextVersion.Text = "バージョン " + assembly.GetName().Version;
        }
    }
}
