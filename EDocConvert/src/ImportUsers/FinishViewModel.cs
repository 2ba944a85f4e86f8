using System.Windows.Controls;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザー一括登録の結果を表示するページの ViewModel です。
	/// </summary>
	internal class FinishViewModel : PageViewModelBase
	{
		public FinishViewModel(Page page, string message) : base(page)
		{
			Message = message;
			// "finish" is sent here, while cancelling elsewhere sends "close". The receiver tells
			// the two apart only by this string.
			FinishCommand = new RelayCommand(() => Messenger.Default.Send("finish"));
		}

		/// <summary>
		/// 結果の文を取得します。
		/// </summary>
		public string Message { get; }

		/// <summary>
		/// [完了] ボタンの Command
		/// </summary>
		public RelayCommand FinishCommand { get; }
	}
}
