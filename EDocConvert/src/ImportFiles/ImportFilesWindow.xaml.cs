/*
 * Hosts the import wizard pages and closes in response to string messages the pages send: "close"
 * first asks the user to confirm, "finish" closes at once, and any other message throws. When the
 * window closes, it unregisters from the messenger, closes the import logger and clears the shared
 * ImportFilesContext, so the next run starts empty.
 */
using GalaSoft.MvvmLight.Messaging;
using Ookii.Dialogs.Wpf;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Navigation;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// ImportFilesWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class ImportFilesWindow : NavigationWindow
	{
		public ImportFilesWindow()
		{
			InitializeComponent();

			Messenger.Default.Register<string>(this, (token) =>
			{
				switch (token)
				{
					case "close":
						if (TaskDialogWrapper.ShowQuestion(this, "ウィザードを終了しますか？", Title))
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

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// The native handle exists only once the source is initialized, which is why the
			// maximize box is hidden here and not in the constructor.
			Tools.HideMaximizeBox(((HwndSource)PresentationSource.FromVisual(this)).Handle);
		}

		protected override void OnClosed(EventArgs args)
		{
			base.OnClosed(args);

			Messenger.Default.Unregister<string>(this);

			// ロガーを閉じる
			Logger.GetImportFilesLogger(createNew: false).Close();

			// 後始末
			ImportFilesContext.Instance.Clear();
		}
	}
}
