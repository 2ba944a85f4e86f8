namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// ファイルのインポートの結果ファイル (CSV) の 1 行を表します。列はヘッダー名で対応付けます。
	/// </summary>
	public class ImportFileResult
	{
		/// <summary>
		/// eDocX のデータ領域の識別名
		/// </summary>
		public string IdentityName { get; set; }

		/// <summary>
		/// eDocX のドキュメント ID
		/// </summary>
		public int DocumentId { get; set; }

		/// <summary>
		/// eDocX のドキュメントの版 (インポートできなかった場合は空)
		/// </summary>
		public int? Version { get; set; }

		/// <summary>
		/// インポート先の TORMETO Hub の URL (インポートできなかった場合は空)
		/// </summary>
		public string HubUrl { get; set; }
	}
}
