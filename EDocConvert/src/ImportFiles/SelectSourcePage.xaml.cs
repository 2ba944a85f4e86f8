using System.Windows.Controls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポート元の eDOCX とインポート先の TORMETO Hub を指定するページです。
	/// </summary>
	public partial class SelectSourcePage : Page
	{
		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		public SelectSourcePage()
		{
			InitializeComponent();
			var vm = new SelectSourceViewModel(this);
			DataContext = vm;

			// PasswordBox.Password はバインドできないため、ここで受け渡す
			PasswordBox.Password = vm.Password ?? string.Empty;
			PasswordBox.PasswordChanged += (sender, e) => vm.Password = PasswordBox.Password;
		}
	}
}
