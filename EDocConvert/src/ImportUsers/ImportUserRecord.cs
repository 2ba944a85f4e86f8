using System.Collections.Generic;
using System.Linq;
using CsvHelper.Configuration.Attributes;
using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザー一覧 CSV ファイルの 1 行を表します。
	/// </summary>
	public class ImportUserRecord
	{
		/// <summary>
		/// ログイン名を取得または設定します。
		/// </summary>
		[Index(0), Name("ログイン名")]
		public string LoginName { get; set; }

		/// <summary>
		/// 氏名 (姓と名を空白で区切ります) を取得または設定します。
		/// </summary>
		[Index(1), Name("氏名")]
		public string FullName { get; set; }

		/// <summary>
		/// メールアドレスを取得または設定します。
		/// </summary>
		[Index(2), Name("メールアドレス")]
		public string Email { get; set; }

		/// <summary>
		/// 所属グループのパス (「親/子」の形式、複数は「;」で区切ります) を取得または設定します。
		/// </summary>
		[Index(3), Name("グループ")]
		public string Groups { get; set; }

		/// <summary>
		/// CSV ファイルの行番号を取得または設定します。
		/// </summary>
		[Ignore]
		public int Row { get; set; }

		/// <summary>
		/// 所属グループのパスの配列を返します。
		/// </summary>
		/// <returns>所属グループのパスの配列。</returns>
		public string[] GetGroupPaths()
		{
			// For example, " A ; ;A/B" gives ["A", "A/B"]. A null or empty value gives an empty
			// array.
			return (Groups ?? string.Empty).Split(';').Select(g => g.Trim()).Where(g => g.Length > 0).ToArray();
		}

		/// <summary>
		/// TORMETO Hub のユーザーの登録・更新要求に変換します。
		/// </summary>
		/// <param name="groupIds">所属グループの ID。</param>
		/// <returns>ユーザーの登録・更新要求。</returns>
		public RequestHubCreateUpdateUser ToRequest(IEnumerable<string> groupIds)
		{
			// The first two parts are used as the family name and the given name.
			var names = FullName.SplitFullName();
			return new RequestHubCreateUpdateUser
			{
				login_name = LoginName,
				email = Email,
				family_name = names[0],
				given_name = names[1],
				preferred_username = FullName?.Trim(),
				group_ids = groupIds.ToArray(),
			};
		}
	}
}
