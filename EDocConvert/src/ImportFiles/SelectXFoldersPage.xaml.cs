using System.Windows.Controls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポートする eDOCX フォルダーを選ぶページです。
	/// </summary>
	public partial class SelectXFoldersPage : Page
	{
		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public SelectXFoldersPage()
		{
			InitializeComponent();
			var vm = new SelectXFoldersViewModel(this);
			DataContext = vm;
			// Loading waits for Loaded because a failed load navigates back, which needs the
			// page's NavigationService.
			Loaded += vm.OnLoaded;
		}
	}
}
