using System.Windows.Controls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポートの確認と実行のページです。
	/// </summary>
	public partial class ImportPage : Page
	{
		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public ImportPage()
		{
			InitializeComponent();
			// The view model gets the page so it can use the page's navigation service.
			DataContext = new ImportViewModel(this);
		}
	}
}
