using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using EDocConvert.Models;
using EDocConvert.ValriVia;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// 選択できる製品のデータ領域を表します。
	/// </summary>
	public class DataAreaViewModel : ViewModelBase
	{
		private bool m_IsChecked;

		/// <summary>
		/// <see cref="DataAreaViewModel"/> クラスのインスタンスを初期化します。
		/// </summary>
		/// <param name="area">データ領域情報。</param>
		/// <param name="linkInfo">製品のリンクテーブル情報。</param>
		public DataAreaViewModel(TormetoDataAreaInfo area, EDocLinkInfo linkInfo)
		{
			Name = area.Name;
			CompanyCode = area.CompanyCode;
			CompanyName = area.CompanyName;
			// The term text is formatted by the product's link information, so its form depends on
			// the product.
			Term = linkInfo.TermFormatter(area);
		}

		/// <summary>
		/// データ領域のデータベース名
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// データ領域コード
		/// </summary>
		public string CompanyCode { get; }

		/// <summary>
		/// データ領域名
		/// </summary>
		public string CompanyName { get; }

		/// <summary>
		/// 期間の表示文字列
		/// </summary>
		public string Term { get; }

		/// <summary>
		/// 選択されているかどうか (変更を <see cref="Messenger"/> で通知します)
		/// </summary>
		public bool IsChecked
		{
			get => m_IsChecked;
			set
			{
				// Set returns false when the value is unchanged, so reassigning the same value
				// sends nothing. The message is this view model itself.
				if (Set(ref m_IsChecked, value))
				{
					Messenger.Default.Send(this);
				}
			}
		}
	}
}
