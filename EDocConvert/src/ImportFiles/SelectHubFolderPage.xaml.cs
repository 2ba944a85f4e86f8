using System.Windows.Controls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポート先の TORMETO Hub フォルダーを選ぶページです。
	/// </summary>
	public partial class SelectHubFolderPage : Page
	{
		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public SelectHubFolderPage()
		{
			InitializeComponent();
			var vm = new SelectHubFolderViewModel(this);
			DataContext = vm;
			// Folders load on Loaded, so the page is already shown while the list is fetched.
			Loaded += vm.OnLoaded;
		}
	}
}
