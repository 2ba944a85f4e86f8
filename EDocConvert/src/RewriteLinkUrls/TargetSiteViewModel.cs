using GalaSoft.MvvmLight;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// 書き換え対象の eDocX サイトとデータ領域識別名の組み合わせを表します。
	/// </summary>
	public class TargetSiteViewModel : ViewModelBase
	{
		private bool m_IsChecked;

		/// <summary>
		/// eDocX サイトの URL
		/// </summary>
		public string SiteUrl { get; set; }

		/// <summary>
		/// eDocX のデータ領域の識別名
		/// </summary>
		public string IdentityName { get; set; }

		/// <summary>
		/// 書き換え対象の URL の件数
		/// </summary>
		public int Count { get; set; }

		/// <summary>
		/// 書き換え対象として選択されているかどうか
		/// </summary>
		public bool IsChecked
		{
			get => m_IsChecked;
			// Only IsChecked raises change notification; the other values are set when rows are
			// read from the grouped query.
			set => Set(ref m_IsChecked, value);
		}
	}
}
