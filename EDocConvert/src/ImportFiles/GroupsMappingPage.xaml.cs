using System.Windows.Controls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// ユーザー グループに TORMETO Hub グループを割り当てるページです。
	/// </summary>
	public partial class GroupsMappingPage : Page
	{
		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public GroupsMappingPage()
		{
			InitializeComponent();
			// The view model gets the page to set its cursor and to navigate.
			DataContext = new GroupsMappingViewModel(this);
		}
	}
}
