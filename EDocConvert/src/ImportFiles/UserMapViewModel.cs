using System;
using System.Text.RegularExpressions;
using EDocConvert.Models;
using GalaSoft.MvvmLight;
using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// 領域ユーザーと TORMETO Hub ユーザーの割り当ての 1 行です。
	/// </summary>
	public class UserMapViewModel : ViewModelBase
	{
		private ResponseUser m_HubUser;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="model">領域ユーザー。</param>
		public UserMapViewModel(EDocXAreaUser model)
		{
			Model = model ?? throw new ArgumentNullException(nameof(model));
		}

		/// <summary>
		/// 領域ユーザーを取得します。
		/// </summary>
		public EDocXAreaUser Model { get; }

		/// <summary>
		/// 領域ユーザー ID を取得します。
		/// </summary>
		public string XUserId => Model.UserId;

		/// <summary>
		/// 領域ユーザー名を取得します。
		/// </summary>
		public string XUserName => Model.NameCache;

		/// <summary>
		/// 割り当てた TORMETO Hub ユーザーを取得または設定します。
		/// </summary>
		public ResponseUser HubUser
		{
			get => m_HubUser;
			set => Set(ref m_HubUser, value, nameof(HubUser));
		}

		/// <summary>
		/// 自動割り当てで比較する、領域ユーザー側と TORMETO Hub ユーザー側の名前を返します。
		/// </summary>
		/// <param name="user">TORMETO Hub ユーザー。</param>
		/// <param name="mappingType">割り当ての種類。</param>
		/// <param name="inputName">領域ユーザー側の名前。</param>
		/// <param name="targetName">TORMETO Hub ユーザー側の名前。</param>
		public void GetMatchNames(ResponseUser user, UserMappingType mappingType, out string inputName, out string targetName)
		{
			// The Hub user is required, but a null XUserId is compared as an empty string.
			if (user == null) throw new ArgumentNullException(nameof(user));

			// ドメイン付きのユーザー ID はドメインを除いて比較する
			var xUserId = XUserId ?? string.Empty;
			// Because ".*" is greedy, only the part after the last separator is kept. For example
			// "CORP\taro" gives "taro" and "a/b\c" gives "c". An ID with no separator is left as
			// it is.
			var match = Regex.Match(xUserId, @"^(.*)[\\/]([^\\/]+)", RegexOptions.Compiled);
			if (match.Success)
			{
				xUserId = match.Groups[2].Value;
			}

			switch (mappingType)
			{
				case UserMappingType.login_name:
					inputName = xUserId;
					targetName = user.login_name;
					break;
				case UserMappingType.preferred_username:
					// The display-name and full-name modes compare the cached area user name, not
					// the ID.
					inputName = XUserName;
					targetName = user.preferred_username;
					break;
				case UserMappingType.family_given_name:
					inputName = XUserName;
					// Family and given names are joined with no separator, for example "A" + "B"
					// gives "AB".
					targetName = user.family_name + user.given_name;
					break;
				default:
					// A mapping type with no case here throws, and so does an undefined numeric
					// value.
					throw new NotSupportedException();
			}
		}
	}
}
