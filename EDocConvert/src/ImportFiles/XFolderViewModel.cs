/*
 * A node in the source folder tree with a three-state check box. Setting true or false pushes that
 * value down to every descendant. Each parent is then recomputed from its children, taking their
 * common value when they all agree and null otherwise, and this continues up to the root.
 * CreateTree builds the nodes from folders whose Parent links are already set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EDocConvert.Models;
using GalaSoft.MvvmLight;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// インポートする eDOCX フォルダーを選ぶツリーの項目です。
	/// </summary>
	public class XFolderViewModel : ViewModelBase
	{
		private bool? m_IsChecked = false;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="model">eDOCX フォルダー。</param>
		/// <param name="parent">親の項目。ルートの場合は NULL。</param>
		public XFolderViewModel(EDocXFolderTr model, XFolderViewModel parent)
		{
			Model = model ?? throw new ArgumentNullException(nameof(model));
			Parent = parent;
			Level = parent == null ? 0 : parent.Level + 1;
		}

		/// <summary>
		/// eDOCX フォルダーを取得します。
		/// </summary>
		public EDocXFolderTr Model { get; }

		/// <summary>
		/// 親の項目を取得します。
		/// </summary>
		public XFolderViewModel Parent { get; }

		/// <summary>
		/// ルートを 0 とする階層レベルを取得します。
		/// </summary>
		public int Level { get; }

		/// <summary>
		/// 子フォルダーの項目を取得します。
		/// </summary>
		public ObservableCollection<XFolderViewModel> Children { get; } = new ObservableCollection<XFolderViewModel>();

		/// <summary>
		/// チェック状態を取得または設定します。true はフォルダー内のドキュメントをインポート、NULL は一部の子フォルダーのみインポートします。
		/// </summary>
		public bool? IsChecked
		{
			get => m_IsChecked;
			set => SetIsChecked(value, true, true);
		}

		/// <summary>
		/// Returns early when the value is unchanged, which also stops the propagation at that
		/// node.
		/// </summary>
		private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
		{
			if (!Set(ref m_IsChecked, value, nameof(IsChecked)))
			{
				return;
			}
			// A null is never pushed down, so a partially checked node keeps its children's mixed
			// states.
			if (updateChildren && value.HasValue)
			{
				foreach (var child in Children)
				{
					// Children do not update their parent, because this node already holds the
					// value they are given.
					child.SetIsChecked(value, true, false);
				}
			}
			if (updateParent && Parent != null)
			{
				// For example, children true and false give two states, so the parent becomes
				// null, and all true makes the parent true. The parent is updated without touching
				// its children, and the recomputation continues upward.
				var states = Parent.Children.Select(c => c.IsChecked).Distinct().ToArray();
				Parent.SetIsChecked(states.Length == 1 ? states[0] : null, false, true);
			}
		}

		/// <summary>
		/// 親子関係を構築済みの eDOCX フォルダーからツリーを作成します。
		/// </summary>
		/// <param name="folders">eDOCX フォルダー。</param>
		/// <returns>ルート フォルダーの項目。</returns>
		public static IEnumerable<XFolderViewModel> CreateTree(IEnumerable<EDocXFolderTr> folders)
		{
			if (folders == null) throw new ArgumentNullException(nameof(folders));

			// The lookup is keyed by the parent object. A folder with no children yields an empty
			// group, which ends the recursion.
			var children = folders.Where(f => f.Parent != null).ToLookup(f => f.Parent);
			XFolderViewModel create(EDocXFolderTr model, XFolderViewModel parent)
			{
				var vm = new XFolderViewModel(model, parent);
				foreach (var child in children[model])
				{
					vm.Children.Add(create(child, vm));
				}
				return vm;
			}
			// ToArray builds the tree once instead of on every enumeration.
			return folders.Where(f => f.IsRoot).Select(f => create(f, null)).ToArray();
		}
	}
}
