using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace EDocConvert.RewriteLinkUrls
{
	/// <summary>
	/// TORMETO Hub にインポート済みの eDocX ドキュメントの版を表します。
	/// </summary>
	public class ImportedFile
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
		/// eDocX のドキュメントの版
		/// </summary>
		public int Version { get; set; }

		/// <summary>
		/// インポート先の TORMETO Hub の URL
		/// </summary>
		public string HubUrl { get; set; }

		/// <summary>
		/// 結果ファイルの 1 行からインポート済みファイルを作成します。インポートできていない行は作成しません。
		/// </summary>
		/// <param name="result">結果ファイルの 1 行。</param>
		/// <param name="item">作成したインポート済みファイル。</param>
		/// <returns>作成できた場合は true。</returns>
		public static bool TryCreate(ImportFileResult result, out ImportedFile item)
		{
			item = null;
			// Rejects null rows, empty identity names, IDs or versions below 1, and HubUrl values
			// that are not absolute URIs. Failed imports leave Version and HubUrl empty, so they
			// drop out here.
			if (string.IsNullOrEmpty(result?.IdentityName) || result.DocumentId < 1 || result.Version is not int version || version < 1
				|| !Uri.TryCreate(result.HubUrl, UriKind.Absolute, out _))
			{
				return false;
			}

			item = new ImportedFile() { IdentityName = result.IdentityName, DocumentId = result.DocumentId, Version = version, HubUrl = result.HubUrl };
			return true;
		}

		/// <summary>
		/// ファイルのインポートの結果ファイルからインポート済みファイルを読み込みます。重複した版は最初の行だけを返します。
		/// </summary>
		/// <param name="sourceFileName">ファイルのインポートの結果ファイル名。</param>
		/// <param name="cancellationToken">処理を中止する場合は、キャンセルトークンを指定してください。</param>
		public static IEnumerable<ImportedFile> ReadAll(string sourceFileName, CancellationToken cancellationToken)
		{
			// Iterator: the file is opened only when enumeration starts and closed when it ends or
			// the enumerator is disposed. ReadWrite sharing allows reading while another process
			// still has the file open for writing.
			using var fs = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			// Encoding is taken from a byte order mark when one is present.
			using var sr = new StreamReader(fs, true);
			var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
			{
				TrimOptions = CsvHelper.Configuration.TrimOptions.Trim | CsvHelper.Configuration.TrimOptions.InsideQuotes,
				WhiteSpaceChars = new char[] { ' ', '\u3000', '\t' },   // Trim 前に除去すべき文字
				IgnoreBlankLines = true
			};
			using var csv = new CsvHelper.CsvReader(sr, config);

			// ヘッダー部
			csv.Read();
			// Reading the header lets GetRecord map columns by name rather than by position.
			csv.ReadHeader();

			// Same key as the unique index on the SQLite ImportedFile table. Only the first row
			// for each key is yielded.
			var keys = new HashSet<(string, int, int)>();
			int count = 0;
			while (csv.Read())
			{
				// Cancellation is checked on records 0, 500, 1000 and so on, not on every record.
				if (count++ % 500 == 0)
				{
					cancellationToken.ThrowIfCancellationRequested();
				}

				// 1 レコードのインポート
				if (TryCreate(csv.GetRecord<ImportFileResult>(), out var item) && keys.Add((item.IdentityName, item.DocumentId, item.Version)))
				{
					yield return item;
				}
			}
		}
	}
}
