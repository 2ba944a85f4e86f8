/*
 * Last page of the user import wizard, showing the result text passed in from registration.
 */
using System.Windows.Controls;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザー一括登録の結果を表示するページです。
	/// </summary>
	public partial class FinishPage : Page
	{
		public FinishPage(string message)
		{
			InitializeComponent();
			DataContext = new FinishViewModel(this, message);
		}
	}
}
