using System.Windows.Controls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// 領域ユーザーに TORMETO Hub ユーザーを割り当てるページです。
	/// </summary>
	public partial class UsersMappingPage : Page
	{
		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public UsersMappingPage()
		{
			InitializeComponent();
			var vm = new UsersMappingViewModel(this);
			DataContext = vm;
			// Loading waits for Loaded because a failed load navigates back, which needs the
			// page's NavigationService.
			Loaded += vm.OnLoaded;
		}
	}
}
