/*
 * Reads and writes string values in an INI file under the shared common-application-data
 * directory. The section name and the file name come from the same argument. Without a name, both
 * default to CloudService, giving section CloudService in CloudService.ini.
 */
namespace TORMETO.Services {
	using System;
	using System.IO;
	using TORMETO.BaseFramework;

	/// <summary>
	/// 共同設定ファイルを取得/設定するクラスを実装します。
	/// </summary>
	public class SharedIniFileSource : IniFileSource {
		internal const string CloudServiceName = "CloudService";
		private readonly string m_Section;

		/// <summary>
		/// 共同設定ファイルの保存先となるディレクトリのパスを取得します。
		/// </summary>
		public static string SharedDirectory { get { return Tool.GetCustomAppDataPath("Shared", Environment.SpecialFolder.CommonApplicationData); } }

		private static string MakeiFilePath(string name) {
			// A null or empty name falls back to CloudService, so "Tax" maps to Tax.ini and null
			// maps to CloudService.ini.
			if(string.IsNullOrEmpty(name)) { name = CloudServiceName; }
			return Path.Combine(SharedDirectory, name + ".ini");
		}

		/// <summary>
		/// 共通の共同設定を使用するインスタンスを初期化します。
		/// </summary>
		public SharedIniFileSource() : this(null) { }

		/// <summary>
		/// 指定するセクションを使用するインスタンスを初期化します。
		/// </summary>
		/// <param name="name">共同設定ファイル内で使用するセクション名を指定します。</param>
		public SharedIniFileSource(string name) : base(MakeiFilePath(name)) {
			// By this point the base constructor has already run with the CloudService.ini path,
			// since an empty name is only rejected here.
			if(name == string.Empty) { throw new ArgumentException(nameof(name)); }
			m_Section = name == null ? CloudServiceName : name;
		}
		/// <summary>
		/// アプリケーションが使用する認証URL区分（テスト、本番など）を取得/設定します。
		/// </summary>
		public virtual string CertUrlType {
			// A missing entry reads as an empty string rather than null.
			get { return GetString(m_Section, "CertUrlType", string.Empty); }
			set { SetString(m_Section, "CertUrlType", value); }
		}
		/// <summary>
		/// <paramref name="key"/>に一致する値を取得します。
		/// </summary>
		/// <param name="key">取得したい値のキーを指定します。</param>
		public string GetSharedValue(string key) {
			if(string.IsNullOrEmpty(key)) { throw new ArgumentNullException(nameof(key)); }
			return GetString(m_Section, key, string.Empty);
		}
		/// <summary>
		/// <paramref name="key"/>に保存したい<paramref name="value"/>を指定します。
		/// 保存されていた値がある場合は内容は上書きされます。
		/// </summary>
		public void SetSharedValue(string key, string value) {
			if(string.IsNullOrEmpty(key)) { throw new ArgumentNullException(nameof(key)); }
			SetString(m_Section, key, value);
		}
	}
}
