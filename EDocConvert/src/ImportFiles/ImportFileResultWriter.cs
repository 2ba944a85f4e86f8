/*
 * Creates a UTF-8 CSV with a byte-order mark and writes the ImportFileResult header. It then
 * appends one row per imported document version and flushes after each write, so rows already
 * written reach the file even if the import stops later. CreateFileName builds timestamped paths
 * under the common application data folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using CsvHelper;
using EDocConvert.RewriteLinkUrls;

namespace EDocConvert.ImportFiles
{
	/// <summary>
	/// ファイルのインポートの結果ファイル (CSV) を書き込みます。リンク URL の書き換えが読み込みます。
	/// </summary>
	public sealed class ImportFileResultWriter : IDisposable
	{
		private readonly CsvWriter m_Csv;

		/// <summary>
		/// 結果ファイルの既定のフォルダーを取得します。
		/// </summary>
		public static string DefaultFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMETO", "EDocConvert", "ImportFilesResult");

		/// <summary>
		/// 結果ファイルを作成し、ヘッダーを書き込みます。
		/// </summary>
		/// <param name="fileName">結果ファイルのパス。</param>
		public ImportFileResultWriter(string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) throw new ArgumentException($"{nameof(fileName)} を NULL または空にすることはできません。", nameof(fileName));

			// Creates the folder first, because StreamWriter does not create missing directories.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
			FileName = fileName;
			// Passing false overwrites an existing file. UTF8Encoding(true) writes a BOM. The
			// invariant culture keeps number and date formats the same on every machine locale.
			m_Csv = new CsvWriter(new StreamWriter(fileName, false, new UTF8Encoding(true)), CultureInfo.InvariantCulture);
			m_Csv.WriteHeader<ImportFileResult>();
			m_Csv.NextRecord();
			m_Csv.Flush();
		}

		/// <summary>
		/// 結果ファイルのパスを取得します。
		/// </summary>
		public string FileName { get; }

		/// <summary>
		/// 既定のフォルダーに置く新しい結果ファイルのパスを返します。
		/// </summary>
		/// <param name="identityName">データ領域の識別名。</param>
		/// <returns>結果ファイルのパス。</returns>
		public static string CreateFileName(string identityName)
			=> Path.Combine(DefaultFolder, $"ImportFiles-{identityName}-{DateTime.Now:yyyyMMdd_HHmmss}.csv");

		/// <summary>
		/// インポートしたドキュメントのバージョンを 1 行書き込みます。
		/// </summary>
		/// <param name="result">インポート結果。</param>
		public void Write(ImportFileResult result)
		{
			m_Csv.WriteRecord(result);
			m_Csv.NextRecord();
			m_Csv.Flush();
		}

		/// <summary>
		/// 結果ファイルを閉じます。
		/// </summary>
		public void Dispose()
		{
			// Disposing the CsvWriter also closes the StreamWriter it wraps.
			m_Csv.Dispose();
		}
	}
}
