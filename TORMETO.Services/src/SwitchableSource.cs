/*
 * Describes one contract-user directory by the GUID and contract name read from the Common section
 * of its optional SaaSwitch.ini. A directory without that file, or with a malformed GUID or an
 * empty name, still constructs. Such a directory fails Validate, which ServiceUserSelector uses to
 * filter candidates.
 */
namespace TORMETO.Services {
	using System;
	using System.Diagnostics;
	using System.IO;
	using TORMETO.BaseFramework;

	/// <summary>
	/// クラウドサービスの認証ユーザー情報を格納しているディレクトリ情報を提供します。
	/// </summary>
	[DebuggerDisplay("Name={Name} Guid={Guid} Directory={Directory}")]
	public class SwitchableSource {

		#region セッション情報で使用する概念

		/// <summary>
		/// クラウドサービスの認証ユーザーディレクトリ内にあるGUIDの記載部分を指す名称。
		/// 必須箇所で、記載がないと認証ユーザーの読込みが失敗する
		/// </summary>
		public const string SwitchGuid = "SwitchGuid";
		/// <summary>
		/// 認証ユーザーの補助情報を格納するファイル名。こちらは任意項目
		/// </summary>
		public const string ConfigName = "SaaSwitch.ini";

		#endregion

		/// <summary>
		/// クラウドサービスの認証ユーザーを格納している保存先のディレクトリのパスを取得します。
		/// </summary>
		public string Directory { get; }
		/// <summary>
		/// クラウドサービスの認証ユーザーのGUIDを取得します。
		/// </summary>
		public Guid Guid { get; }
		/// <summary>
		/// クラウドサービスの認証ユーザーの契約名称を格納します。
		/// </summary>
		public string Name { get; }
		/// <summary>
		/// 他の認証ユーザーとの優先度を判別します。
		/// </summary>
		public virtual bool IsDefault { get; internal set; }

		/// <summary>
		/// 指定したフォルダから認証ユーザー情報を取得するようにインスタンスを初期化します。
		/// </summary>
		/// <param name="directory">フォルダのパス</param>
		public SwitchableSource(string directory) {
			// The directory itself is not checked for existence, so only the ini lookup below
			// depends on it.
			if(string.IsNullOrEmpty(directory)) { throw new ArgumentNullException(nameof(directory)); }
			Directory = directory;
			var optional = Path.Combine(directory, ConfigName);
			if(File.Exists(optional)) {
				var ini = new IniFileSource(optional);
				Guid guid;
				// An absent or malformed GUID leaves Guid as Guid.Empty without an error.
				if(Guid.TryParse(ini.GetString("Common", "GUID", null), out guid)) {
					Guid = guid;
				}
				// Name stays null when the file or its entry is missing, and that alone makes
				// Validate return false.
				Name = ini.GetString("Common", "Name", null);
			}
		}

		/// <summary>
		/// インスタンスが認証ユーザーの情報を初期化済みなのかを判別する条件を提供します。
		/// </summary>
		/// <returns>認証ユーザーの情報を取得できれば<c>true</c>が返ります。</returns>
		public bool Validate() { return Guid != Guid.Empty && !string.IsNullOrEmpty(Name); }
	}
}
