/*
 * Hosts the wizard pages in a navigation window and ends the wizard when a page sends a message
 * through the MvvmLight default messenger. Closing the window removes the messenger registration,
 * closes the rewrite log and resets the shared wizard context.
 */
using System;
using System.Windows;

using GalaSoft.MvvmLight.Messaging;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// EDocConvertとして動作。
	/// 次世代 PDF 電子保存先のファイルの書き換えをいい感じにしてくれるやつ。
	/// </summary>
	public partial class RewriteLinkUrlWindow : System.Windows.Navigation.NavigationWindow
	{
		public RewriteLinkUrlWindow()
		{
			InitializeComponent();
			if (RewriteLinkUrlsContext.Instance.IsTestMode)
			{
				Title += " ★★テストモード実行中★★ 製品DBは更新しません。";
			}

			// Pages ask for an exit by string: "close" asks the user to confirm first, "finish"
			// closes at once, and any other string throws.
			Messenger.Default.Register<string>(this, (token) =>
			{
				switch (token)
				{
					case "close":
						if (Ookii.Dialogs.Wpf.TaskDialogWrapper.ShowQuestion(this, "ウィザードを終了しますか？", Title))
						{
							Close();
						}
						break;
					case "finish":
						Close();
						break;
					default:
						throw new NotImplementedException();
				}
			});
		}

		#region オーバーライド

		/// <summary>
		/// [ソース初期化] イベントが発生した時の処理
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// The window handle exists only after the source is initialized, so the maximize box
			// is hidden here and not in the constructor.
			Tools.HideMaximizeBox(((System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this)).Handle);
		}

		/// <summary>
		/// [Close] イベントが発生した時の処理
		/// </summary>
		protected override void OnClosed(EventArgs args)
		{
			base.OnClosed(args);
			Messenger.Default.Unregister<string>(this);
			Logger.GetRewriteLinkUrlsLogger().Close();
			RewriteLinkUrlsContext.Instance.Clear();
		}
		
		#endregion
	}
}
