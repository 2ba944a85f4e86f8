/*
 * Lists, in a fixed table, each product whose link rows can be rewritten. Each entry gives the
 * product's unit table, its link table, the column holding the stored file URL, and a function
 * that turns a data area into a period label. The constructor is private, so the entries of
 * Supported are the only instances.
 */
using System;

namespace EDocConvert.ValriVia
{
	/// <summary>
	/// 次世代 eDoc リンクテーブル情報
	/// </summary>
	public class EDocLinkInfo
	{
		/// <summary>
		/// サポートするアプリケーションとそのE連のリンクテーブル名
		/// </summary>
		public static readonly EDocLinkInfo[] Supported = new EDocLinkInfo[]
		{
			new EDocLinkInfo("Acc20", "Acc20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
			new EDocLinkInfo("SAcc20", "SAcc20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
			new EDocLinkInfo("Cad20", "Cad20Unit", "EDocLink", "URL", (area) => string.Empty),

			new EDocLinkInfo("Kon20", "Kon20Unit", "EDocLink", "URL", (area) => string.Empty),

			new EDocLinkInfo("Dep20", "Dep20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
			new EDocLinkInfo("SDep20", "SDep20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),

			new EDocLinkInfo("Ken20", "Ken20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
			new EDocLinkInfo("Kob20", "Kob20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
			new EDocLinkInfo("Mca20", "Mca20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),

			new EDocLinkInfo("Pay20", "Pay20Unit", "EDocLink", "URL", (area) => area.FormatKyuyoTerm()),
			new EDocLinkInfo("SPay20", "SPay20Unit", "EDocLink", "URL", (area) => area.FormatKyuyoTerm()),
			new EDocLinkInfo("Jk20", "Jk20Unit", "EDocLink", "LinkedDocumentUrl", (area) => string.Empty),
			new EDocLinkInfo("SJk20", "SJk20Unit", "EDocLink", "LinkedDocumentUrl", (area) => string.Empty),
			new EDocLinkInfo("Psc20", "Psc20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
			new EDocLinkInfo("Ssc20", "Ssc20Unit", "EDocLink", "URL", (area) => $"第{area.CompanyTerm}期 {area.FormatTermStart()}～{area.FormatTermEnd()}"),
		};

		/// <summary>
		/// アプリケーション ID
		/// </summary>
		public string AppId { get; }

		/// <summary>
		/// 単位数管理テーブル名。
		/// ロードしていない｜取得できなかった場合は　null がセットされる。
		/// </summary>
		public string UnitId { get; set; }

		/// <summary>
		/// リンクテーブルの名前
		/// </summary>
		public string LinkTableName { get; }

		/// <summary>
		/// リンクテーブル中、URL外部参照（現在保存されているファイル参照）欄の名前
		/// </summary>
		public string UrlColumnName { get; }

		/// <summary>
		/// 雛形明細書単位数管理に保存されている期間の表示用に文字列にフォーマットするFunc
		/// </summary>
		public Func<Models.TormetoDataAreaInfo, string> TermFormatter { get; }

		/// <summary>
		/// All fifteen entries use EDocLink as the link table and the product ID plus "Unit" as the
		/// unit table; Jk20 and SJk20 keep the URL in LinkedDocumentUrl, and the others keep it in
		/// URL.
		/// </summary>
		private EDocLinkInfo(string appId, string unitId, string linkTableName, string urlColumnName, Func<Models.TormetoDataAreaInfo, string> termFormatter)
		{
			AppId = appId;
			// UnitId has a public setter and the Supported entries are static, so a value set on
			// an entry is seen by every user of the table.
			UnitId = unitId;
			LinkTableName = linkTableName;
			UrlColumnName = urlColumnName;
			// Most formatters give the company term followed by the formatted start and end joined
			// by ～, so term 5 begins with 第5期. Pay20 and SPay20 use FormatKyuyoTerm, and Cad20,
			// Kon20, Jk20 and SJk20 return an empty string.
			TermFormatter = termFormatter;
		}
	}
}
