/*
 * Represents one Hub folder in a tree that loads lazily. WithLoading gives a node a placeholder
 * child, and the first expansion replaces that placeholder with the real subfolders fetched
 * through the shared ImportFilesContext client. Each loaded child gets its own placeholder and
 * repeats this one level deeper. The window is held weakly and used only as the owner of the error
 * dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Navigation;
using GalaSoft.MvvmLight;
using Ookii.Dialogs.Wpf;
using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポート先を選ぶ TORMETO Hub のフォルダー ツリーの項目です。子フォルダーは展開したときに取得します。
	/// </summary>
	public class HubFolderViewModel : ViewModelBase
	{
		/// <summary>
		/// Held weakly so that a tree item does not keep the window alive.
		/// </summary>
		private readonly WeakReference m_Window;
		private bool m_IsSelected;
		private bool m_IsExpanded;
		private bool m_IsLoading;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="node">TORMETO Hub のフォルダー。</param>
		/// <param name="window">エラー メッセージを表示するウィンドウ。</param>
		public HubFolderViewModel(ResponseNode node, NavigationWindow window) : this(node, window, 1)
		{
		}

		private HubFolderViewModel(ResponseNode node, NavigationWindow window, int level)
		{
			Model = node ?? throw new ArgumentNullException(nameof(node));
			// Placeholder items pass a null window here.
			m_Window = new WeakReference(window);
			Level = level;
		}

		/// <summary>
		/// TORMETO Hub のフォルダーを取得します。
		/// </summary>
		public ResponseNode Model { get; }

		/// <summary>
		/// テナントのルート フォルダーの子を 1 とする階層レベルを取得します。
		/// </summary>
		public int Level { get; }

		/// <summary>
		/// 子フォルダーの項目を取得します。
		/// </summary>
		public ObservableCollection<HubFolderViewModel> Children { get; } = new ObservableCollection<HubFolderViewModel>();

		/// <summary>
		/// 選択されているかどうかを取得または設定します。
		/// </summary>
		public bool IsSelected
		{
			get => m_IsSelected;
			set => Set(ref m_IsSelected, value, nameof(IsSelected));
		}

		/// <summary>
		/// 展開されているかどうかを取得または設定します。初めて展開したときに子フォルダーを取得します。
		/// </summary>
		public bool IsExpanded
		{
			get => m_IsExpanded;
			set
			{
				// Loads only when the node changes to expanded while a placeholder is pending;
				// collapsing, or expanding again after a load, does nothing.
				if (Set(ref m_IsExpanded, value, nameof(IsExpanded)) && value && m_IsLoading)
				{
					// Not awaited; LoadChildrenAsync catches and reports its own errors.
					_ = LoadChildrenAsync();
				}
			}
		}

		/// <summary>
		/// 子フォルダーを展開時に取得するため、「読み込み中」の仮の子を追加します。
		/// </summary>
		/// <returns>このインスタンス。</returns>
		public HubFolderViewModel WithLoading()
		{
			m_IsLoading = true;
			// The placeholder child lets the tree show an expander before any real children are
			// known.
			Children.Add(new HubFolderViewModel(new ResponseNode { name = "読み込み中..." }, null, Level + 1));
			return this;
		}

		private async Task LoadChildrenAsync()
		{
			// Cleared before the await, so expanding again during the request does not start a
			// second load.
			m_IsLoading = false;
			try
			{
				var folders = await ImportFilesContext.Instance.ConvertClient.GetChildrenAsync(Model.node_id, NodeType.folder, 1);
				Children.Clear();
				foreach (var folder in folders)
				{
					Children.Add(new HubFolderViewModel(folder, m_Window.Target as NavigationWindow, Level + 1).WithLoading());
				}
			}
			catch (Exception ex)
			{
				// Restored on failure so the next expansion retries. The placeholder is still
				// there, because Children is cleared only after a successful fetch.
				m_IsLoading = true;
				Logger.GetImportFilesLogger().Error(ex);
				var window = m_Window.Target as NavigationWindow;
				TaskDialogWrapper.ShowMessageBox(window, "フォルダの一覧を取得できませんでした。\n\n" + ex.Message, window?.Title, TaskDialogIcon.Error, null);
			}
		}
	}
}
