using System;
using EDocConvert.Models;
using GalaSoft.MvvmLight;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// ユーザー グループと TORMETO Hub グループの割り当ての 1 行です。
	/// </summary>
	public class GroupMapViewModel : ViewModelBase
	{
		private ResponseHubGroup m_HubGroup;

		/// <summary>
		/// インスタンスを初期化します。
		/// </summary>
		/// <param name="model">ユーザー グループ。</param>
		public GroupMapViewModel(EDocXUserGroup model)
		{
			// A row always has a user group; only the Hub group may be unassigned (null).
			Model = model ?? throw new ArgumentNullException(nameof(model));
		}

		/// <summary>
		/// ユーザー グループを取得します。
		/// </summary>
		public EDocXUserGroup Model { get; }

		/// <summary>
		/// ユーザー グループ ID を取得します。
		/// </summary>
		public string XGroupId => Model.GroupId;

		/// <summary>
		/// ユーザー グループ名を取得します。
		/// </summary>
		public string XGroupName => Model.Name;

		/// <summary>
		/// 割り当てた TORMETO Hub グループを取得または設定します。
		/// </summary>
		public ResponseHubGroup HubGroup
		{
			get => m_HubGroup;
			// Set raises PropertyChanged only when the value actually changes.
			set => Set(ref m_HubGroup, value, nameof(HubGroup));
		}
	}
}
