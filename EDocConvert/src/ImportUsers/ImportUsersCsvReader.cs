/*
 * Reads a user list CSV file with a header row into records, trimming each field. Row problems are
 * collected into errors rather than thrown, so the caller gets both the usable rows and the
 * messages.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザー一覧 CSV ファイルを読み込みます。
	/// </summary>
	public static class ImportUsersCsvReader
	{
		/// <summary>
		/// ユーザー一覧 CSV ファイルを読み込みます。読み込めない行は、行番号付きのメッセージを errors に追加します。
		/// </summary>
		/// <param name="fileName">CSV ファイルのパス。</param>
		/// <param name="errors">エラー メッセージの追加先。</param>
		/// <returns>読み込めた行の一覧。</returns>
		public static List<ImportUserRecord> Read(string fileName, ICollection<string> errors)
		{
			var records = new List<ImportUserRecord>();
			// FileShare.ReadWrite lets the file be read while another program holds it open for
			// writing. The StreamReader flag detects the encoding from a byte order mark.
			using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var sr = new StreamReader(fs, true))
			using (var csv = new CsvReader(sr, new CsvConfiguration(CultureInfo.InvariantCulture) { TrimOptions = TrimOptions.Trim }))
			{
				try
				{
					// The first Read and ReadHeader consume the header row, so data rows start at
					// the second row.
					csv.Read();
					csv.ReadHeader();
					while (csv.Read())
					{
						try
						{
							var record = csv.GetRecord<ImportUserRecord>();
							record.Row = csv.Parser.Row;
							// A row without a login name or email is skipped with a message. Empty
							// name or group fields are accepted.
							if (string.IsNullOrEmpty(record.LoginName) || string.IsNullOrEmpty(record.Email))
							{
								errors.Add($"ログイン名とメールアドレスは省略できません。 ({record.Row}行目)");
								continue;
							}
							records.Add(record);
						}
						catch (MissingFieldException ex)
						{
							// A missing field skips only this row, and reading continues.
							errors.Add(ex.TranslateMessage() + ex.RowInfo());
						}
					}
				}
				catch (CsvHelperException ex)
				{
					// Any other CsvHelper error stops reading the rest of the file, but the
					// records read so far are still returned.
					errors.Add("CSV ファイルの形式が正しくありません。" + ex.RowInfo());
				}
			}
			return records;
		}
	}
}
