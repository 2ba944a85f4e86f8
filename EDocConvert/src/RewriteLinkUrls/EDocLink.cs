using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using EDocConvert.ValriVia;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// 製品 DB のリンクテーブルに保存されている eDocX ドキュメントの URL を表します。
	/// </summary>
	public class EDocLink
	{
		/// <summary>
		/// データ領域のデータベース名
		/// </summary>
		public string DatabaseName { get; set; }

		/// <summary>
		/// リンク済み URL
		/// </summary>
		public string Url { get; set; }

		/// <summary>
		/// eDocX サイトの URL (スキームとホスト)
		/// </summary>
		public string SiteUrl { get; set; }

		/// <summary>
		/// eDocX のデータ領域の識別名
		/// </summary>
		public string IdentityName { get; set; }

		/// <summary>
		/// eDocX のドキュメント ID
		/// </summary>
		public int DocumentId { get; set; }

		/// <summary>
		/// eDocX のドキュメントの版 (URL に版が無い場合は null)
		/// </summary>
		public int? Version { get; set; }

		/// <summary>
		/// 1 データ領域のリンク済み URL を、識別名・ドキュメント ID・版が同じインポート済みファイルの Hub URL に書き換えます。
		/// 版の無い URL は最新の版に書き換えます。テストモードでは書き換えずに対象の行数だけを数えます。
		/// </summary>
		/// <param name="connection">データ領域の製品 DB への接続。</param>
		/// <param name="linkInfo">リンクテーブル情報。</param>
		/// <param name="links">データ領域のリンク済み URL。</param>
		/// <param name="files">インポート済みファイル。</param>
		/// <param name="isTestMode">テストモードの場合は true。</param>
		/// <param name="cancellationToken">処理を中止する場合は、キャンセルトークンを指定してください。</param>
		/// <returns>書き換えた (テストモードでは書き換え対象の) 行数。</returns>
		public static async Task<int> RewriteAsync(DbConnection connection, EDocLinkInfo linkInfo, IEnumerable<EDocLink> links, IEnumerable<ImportedFile> files, bool isTestMode, CancellationToken cancellationToken)
		{
			if (connection is null) throw new ArgumentNullException(nameof(connection));
			if (linkInfo is null) throw new ArgumentNullException(nameof(linkInfo));

			// Moves the rest of the method off the caller's context, so the lookup and the
			// synchronous ExecuteScalar do not run on the UI thread.
			await Task.Delay(1).ConfigureAwait(false);

			// A key that is not present gives an empty sequence, not an exception.
			var filesByDocument = files.ToLookup(f => (f.IdentityName, f.DocumentId));
			var count = 0;
			foreach (var link in links)
			{
				cancellationToken.ThrowIfCancellationRequested();

				// With versions 1, 2 and 3 imported, a link without a version takes 3, a link to
				// version 2 takes 2, and a link to version 4 finds nothing and is skipped.
				var file = filesByDocument[(link.IdentityName, link.DocumentId)]
					.Where(f => link.Version == null || f.Version == link.Version)
					.OrderByDescending(f => f.Version)
					.FirstOrDefault();
				if (file == null)
				{
					continue;
				}

				if (isTestMode)
				{
					// Uses the same WHERE as the UPDATE, so the count shows how many rows would
					// change. Table and column names come from linkInfo; only the URL is a
					// parameter.
					using var cmd = connection.BuildCommand($"SELECT COUNT(*) FROM {linkInfo.LinkTableName} WHERE {linkInfo.UrlColumnName} = @Url;", new { link.Url });
					count += Convert.ToInt32(cmd.ExecuteScalar());
				}
				else
				{
					// Adds the number of rows the UPDATE reports as affected.
					count += await connection.ExecuteNonQueryAsync($"UPDATE {linkInfo.LinkTableName} SET {linkInfo.UrlColumnName} = @HubUrl WHERE {linkInfo.UrlColumnName} = @Url;", new { file.HubUrl, link.Url }).ConfigureAwait(false);
				}
			}

			return count;
		}
	}
}
