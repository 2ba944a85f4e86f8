/*
 * Confirmation page of the user import wizard, bound to a new ConfirmViewModel.
 */
using System.Windows.Controls;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// 登録するユーザーを確認するページです。
	/// </summary>
	public partial class ConfirmPage : Page
	{
		public ConfirmPage()
		{
			InitializeComponent();
			DataContext = new ConfirmViewModel(this);
		}
	}
}
