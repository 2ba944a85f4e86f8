using System.Windows.Controls;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// 登録先の TORMETO Hub とユーザー一覧 CSV ファイルを選ぶページです。
	/// </summary>
	public partial class SelectSourcePage : Page
	{
		public SelectSourcePage()
		{
			InitializeComponent();
			// The view model receives this page and navigates from it to the next step.
			DataContext = new SelectSourceViewModel(this);
		}
	}
}
