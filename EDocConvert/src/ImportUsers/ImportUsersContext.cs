using System.Collections.Generic;

namespace EDocConvert.ImportUsers
{
	/// <summary>
	/// ユーザー一括登録ウィザードのページ間で共有するコンテキストです。
	/// </summary>
	class ImportUsersContext
	{
		/// <summary>
		/// シングルトン インスタンスを取得します。
		/// </summary>
		public static ImportUsersContext Instance { get; } = new ImportUsersContext();

		/// <summary>
		/// シングルトン インスタンスのコンストラクター。
		/// </summary>
		private ImportUsersContext()
		{
		}

		/// <summary>
		/// 登録先の TORMETO Hub テナントの URL を取得または設定します。
		/// </summary>
		public string HubUrl { get; set; }

		/// <summary>
		/// 登録先の TORMETO Hub クライアントを取得または設定します。
		/// </summary>
		public EDocConvertClient ConvertClient { get; set; }

		/// <summary>
		/// ユーザー一覧 CSV ファイルのパスを取得または設定します。
		/// </summary>
		public string SourceFileName { get; set; }

		/// <summary>
		/// 登録するユーザーの一覧を取得します。
		/// </summary>
		public List<ImportUserRecord> Users { get; } = new List<ImportUserRecord>();

		/// <summary>
		/// ウィザードの開始に備えて、前回の実行状態を初期化します。テナントの URL は前回の入力を引き継ぎます。
		/// </summary>
		public void LoadAppConfigs()
		{
			// HubUrl is deliberately left alone, so the previous tenant URL is offered again.
			ConvertClient = null;
			SourceFileName = null;
			// The list is cleared in place because Users has no setter and ConfirmViewModel reads
			// this same instance.
			Users.Clear();
		}
	}
}
