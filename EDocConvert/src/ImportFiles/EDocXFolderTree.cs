/*
 * Links eDOCX folder records into a parent tree, attaches each folder's sorted access entries, and
 * marks folders whose entries repeat their parent's; it also maps a folder to a path relative to
 * the Hub import target. BuildFolderTrTree sets Parent, Acls and InheritAcl in place on the given
 * objects. GetHubPath reads only FullPath, Trashed and OriginalName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDocConvert.Models;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// eDOCX フォルダーとアクセス権の関係を構築します。
	/// </summary>
	public static class EDocXFolderTree
	{
		/// <summary>
		/// フォルダーとアクセス権の関係を構築します。
		/// </summary>
		/// <param name="source">フォルダー コレクション。</param>
		/// <param name="acls">アクセス権 コレクション。</param>
		public static void BuildFolderTrTree(IEnumerable<EDocXFolderTr> source, IEnumerable<EDocXAcl> acls)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (acls == null) throw new ArgumentNullException(nameof(acls));

			// Duplicate folder IDs make ToDictionary throw ArgumentException.
			var dictionary = source.ToDictionary(f => f.Id, f => f);
			foreach (var folder in source)
			{
				if (!folder.IsRoot && dictionary.TryGetValue(folder.ParentId, out var parentFolderTr))
				{
					folder.Parent = parentFolderTr;
				}
				// Sorting by type and then by ID gives parent and child lists the same order,
				// which the element-by-element comparison below depends on.
				folder.Acls = acls.Where(acl => acl.FolderId == folder.Id).OrderBy(acl => acl.UserOrGroupType).ThenBy(acl => acl.UserOrGroupId).ToArray();
			}
			// This is a second pass, so every parent's Acls is already set before it is compared.
			foreach (var folder in source)
			{
				// 親と子それぞれのアクセス権における ID 以外が同じものを InheritAcl にしています。
				folder.InheritAcl = (folder.Parent != null) && folder.Parent.Acls.SequenceEqual(folder.Acls, EDocXAclComparer.WidthoutId);
			}
		}

		/// <summary>
		/// フォルダーのインポート先となる TORMETO Hub のフォルダーのパスを返します。ごみ箱のフォルダーは「ごみ箱」の下になります。
		/// </summary>
		/// <param name="folder">eDOCX フォルダー。</param>
		/// <returns>インポート先フォルダーからの相対パスの名前の配列。ルート フォルダーは空の配列。</returns>
		public static string[] GetHubPath(EDocXFolderTr folder)
		{
			if (folder == null) throw new ArgumentNullException(nameof(folder));

			// Example: "/A/B/" trims to "/A/B" and splits to ["", "A", "B"], so a non-trashed
			// folder gives ["A", "B"]. A root "/" gives [""], which becomes an empty array.
			var values = (folder.FullPath ?? string.Empty).TrimEnd('/').Split('/');
			if (!folder.Trashed)
			{
				return values.Skip(1).ToArray();
			}
			// For a trashed folder the first element is replaced rather than dropped, so ["", "A",
			// "B"] becomes ["ごみ箱", "A", OriginalName or "B"].
			values[0] = "ごみ箱";
			if (values.Length > 1) values[values.Length - 1] = folder.OriginalName ?? values[values.Length - 1];
			return values;
		}
	}
}
