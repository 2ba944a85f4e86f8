/*
 * Registration progress page that starts the view model's registration the first time the page
 * loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザーを登録するページです。
	/// </summary>
	public partial class RegisterPage : Page
	{
		public RegisterPage()
		{
			InitializeComponent();
			DataContext = new RegisterViewModel(this);
			Loaded += OnLoaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribed first, so a later Loaded event cannot start the registration a second
			// time.
			Loaded -= OnLoaded;
			((RegisterViewModel)DataContext).Start();
		}
	}
}
