/*
 * Chooses which contract-user directory the application authenticates with and exposes it as a
 * CertClientSession. On first use of Instance, the constructor reads the application ID and loads
 * candidates from the primary SaaS folder and from GUID-named subfolders of a SaaSwitch folder.
 * Both folders sit under the parent of PrimarySessionDirectory. It then picks a session: the
 * application-specific choice from AppSwitchIndicator when that is valid, otherwise the default
 * candidate. Candidates are loaded only during construction, and ChangeCertClientSession later
 * selects from that same list.
 */
namespace TORMETO.Services {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using TORMETO.BaseFramework;

	/// <summary>
	/// アプリケーションに適用する認証ユーザーを選択するクラスを実装します。
	/// </summary>
	public class ServiceUserSelector {
		private static ServiceUserSelector s_Singleton;
		private static readonly object s_SyncLock = new object();

		/// <summary>
		/// PCAソフトのアプリケーションに適用するクラウドサービス認証ユーザーを選択するオブジェクトを取得します。
		/// </summary>
		public static ServiceUserSelector Instance {
			// This is double-checked locking. The outer test skips the lock once the instance
			// exists, and the inner test stops two threads that both saw null from each
			// constructing one.
			get {
				if(s_Singleton == null) {
					lock(s_SyncLock) {
						if(s_Singleton == null) {
							s_Singleton = new ServiceUserSelector();
						}
					}
				}
				return s_Singleton;
			}
			internal set {
				// Null is rejected, and any other value replaces the lazily created instance for
				// later callers.
				if(value == null) { throw new InvalidOperationException(); }
				s_Singleton = value;
			}
		}

		/// <summary>
		/// 準備完了済みのクラウドサービス認証ユーザーインスタンスを取得します。
		/// </summary>
		/// <remarks>
		/// <see cref="ILocalPreference"/>などを使用してこのプロパティは切り替えることができます。
		/// </remarks>
		public ICertClientSession SelectedSession { get; private set; }

		/// <summary>
		/// 認証ディレクトリの中で、優先（主となる）ディレクトリのパスを取得します。
		/// </summary>
		/// <remarks>
		/// <para>
		/// 「OFC契約ユーザーの設定 for SaasStation」は PC内に複数の契約ユーザーの保存が可能なので、
		/// ディレクトリは複数作成されています。このプロパティで作成モジュールで指定した
		/// 下記のディレクトリのパスが取得できます。ディレクトリの内容を直接操作する必要がある
		/// 場合はこのプロパティを使用してください。
		/// SaassStation_%メーカーコード%_%言語コード(1～2桁).exe
		/// </para>
		/// <para>
		/// 下記のディレクトリに配置されています。
		/// C:\ProgramData\TORMETO\SaaS
		/// </para>
		/// </remarks>
		public static string PrimarySessionDirectory { get { return Tool.GetCustomAppDataPath("SaaS", Environment.SpecialFolder.CommonApplicationData); } }

		/// <summary>
		/// 認証ディレクトリの親ディレクトリのパスを取得します。
		/// </summary>
		private static string SessionParentDirectory {
			get {
				var primaryDirectory = new DirectoryInfo(PrimarySessionDirectory);
				// This is the parent of the primary directory, so its own SaaS child is the
				// primary directory and SaaSwitch sits beside it.
				return primaryDirectory.Parent.FullName;
			}
		}

		/// <summary>
		/// 認証ユーザーのディレクトリを探す基準のディレクトリのパスを取得します。
		/// </summary>
		private string BaseDirectory { get; }

		/// <summary>
		/// アプリケーション個別の契約ユーザー設定を取得します。
		/// </summary>
		public AppSwitchIndicator AppSwitchIndicator { get; }

		/// <summary>
		/// アプリケーション識別IDを取得します。
		/// </summary>
		/// <exception cref="TormetoException">アプリケーション識別IDが読み込めない場合</exception>
		private static string AppId {
			get {
				using(var reader = ApplicationConfigReader.FromClient()) {
					var appId = reader.AppId;
					if(string.IsNullOrEmpty(appId)) {
						throw new TormetoException("アプリケーション識別ID（AppId）が読み込めません。");
					}
					return appId;
				}
			}
		}

		/// <summary>
		/// 利用可能な認証ユーザー一覧を取得します。
		/// </summary>
		/// <remarks>
		/// このプロパティはメモリ読込みの待ち時間を省くためにインスタンス化時に読込みが終わっています。
		/// </remarks>
		public List<SwitchableSource> SwitchableSources { get; } = new List<SwitchableSource>();

		private ServiceUserSelector() : this(SessionParentDirectory) { }
		internal ServiceUserSelector(string baseDirectory) {
			// The application ID is read before any property is set, so a missing AppId aborts
			// construction with TormetoException.
			if(!Directory.Exists(baseDirectory)) { throw new DirectoryNotFoundException(); }
			var appId = AppId;
			BaseDirectory = baseDirectory;
			AppSwitchIndicator = new AppSwitchIndicator(appId);
			// This must run before SelectedSession is assigned, because it throws once a session
			// exists.
			LoadSwitchableSources();
			SelectedSession = CreateCertClientSession(appId);
		}

		/// <summary>
		///  クラウドサービス認証ユーザーを特定して認証ディレクトリを作成を試みます。
		/// </summary>
		/// <param name="appId">アプリケーション識別子</param>
		/// <returns>準備済みのクラウドサービス認証ユーザーを返します。</returns>
		/// <exception cref="ArgumentNullException">アプリケーション識別子が未指定</exception>
		private ICertClientSession CreateCertClientSession(string appId) {
			if(string.IsNullOrEmpty(appId)) { throw new ArgumentNullException(nameof(appId)); }
			ICertClientSession session;
			//アプリケーション個別設定の契約ユーザーを使用
			if(AppSwitchIndicator.Validate()) {
				// Only the loaded, validated candidates are searched. A saved choice whose folder
				// is gone, or has lost its GUID or name, ends in TormetoServiceException rather
				// than a fallback.
				var found = SwitchableSources.FirstOrDefault(source => AppSwitchIndicator.Match(source));
				if(found == null) {
					var message = $@"アプリケーション固有の契約ユーザー設定 '{AppSwitchIndicator.Name}' が見つかりませんでした。{Environment.NewLine}サポートユーティリティの「契約ユーザーの切り替え」で、契約ユーザーの選択をやり直してください。";
					throw new TormetoServiceException(ServiceErrorType.InvalidSaaSwitch, message);
				}
				session = new CertClientSession(appId, found.Directory, found.Guid);
			}
			//クラウドサービスの既定契約ユーザーを使用
			else {
				var primarySource = GetPrimarySource();
				session = new CertClientSession(appId, primarySource.Directory, primarySource.Guid);
			}
			return session;
		}

		/// <summary>
		/// 優先的に選択される契約ユーザー情報を取得します。
		/// </summary>
		/// <returns>契約ユーザーの既定値が未設定の場合は共同設定のディレクトリから作成した情報を返します</returns>
		private SwitchableSource GetPrimarySource() {
			var primary = SwitchableSources.FirstOrDefault(source => source.IsDefault);
			if(primary != null) { return primary; }
			// When no valid default exists, this builds an unvalidated source for the primary
			// folder. Its Guid stays Guid.Empty unless that folder's SaaSwitch.ini holds a
			// parseable GUID.
			return new SwitchableSource(Path.Combine(BaseDirectory, "SaaS"));
		}

		/// <summary>
		/// クラウドサービス認証ユーザーの一覧を読込みます。
		/// </summary>
		/// <returns>
		/// 認証ユーザー読込み処理の結果を取得できれば戻り値を取得できますが、正式な実行結果は null ではない <see cref="SelectedSession"/> で確認してください。
		/// </returns>
		/// <exception cref="InvalidOperationException"/>
		private int LoadSwitchableSources() {
			if(SelectedSession != null) {
				throw new InvalidOperationException("契約ユーザーは選択済みです。");
			}
			SwitchableSources.Clear();
			var primary = Path.Combine(BaseDirectory, "SaaS");
			var saaSwitch = Path.Combine(BaseDirectory, "SaaSwitch");
			SwitchableSource primarySource = null;
			//共同設定の既定契約ユーザーを読込み
			if(Directory.Exists(primary)) {
				primarySource = new SwitchableSource(primary);
				// The primary source is kept even when invalid, for the duplicate check below. It
				// is listed and marked default only when it has both a GUID and a name.
				if(primarySource.Validate()) {
					primarySource.IsDefault = true;
					SwitchableSources.Add(primarySource);
				}
			}
			// 複数契約の場合は、契約ユーザーのフォルダを確認
			if(Directory.Exists(saaSwitch)) {
				foreach(var directory in Directory.GetDirectories(saaSwitch)) {
					Guid guid;
					// Folder names that are not GUIDs are skipped. The Guid compared afterwards
					// comes from each folder's ini file, not from the folder name.
					if(Guid.TryParse(new DirectoryInfo(directory).Name, out guid)) {
						var source = new SwitchableSource(directory);
						if(source.Validate()) {
							// A switch folder carrying the same GUID as the valid primary entry is
							// dropped, so that contract appears once, as the default.
							if(primarySource == null || primarySource.Guid != source.Guid) {
								SwitchableSources.Add(source);
							}
						}
					}
				}
			}
			return SwitchableSources.Count;
		}

		/// <summary>
		/// 指定したGUIDの契約ユーザーに切り替えます。
		/// <see cref="Guid.Empty"/>を指定すると既定の契約ユーザーに切り替えます。
		/// </summary>
		/// <param name="switchGuid">切り替えるGUIDを指定します</param>
		/// <returns>切り替え処理の結果を取得できれば戻り値を取得できますが、正式な実行結果は null ではない <see cref="SelectedSession"/> で確認してください。</returns>
		/// <exception cref="InvalidOperationException">上記一覧に存在しないGUIDが指定された場合</exception>
		public ICertClientSession ChangeCertClientSession(Guid switchGuid) {
			var appId = AppSwitchIndicator.AppId;
			// Guid.Empty returns to the default candidate. Any other GUID must be in the list
			// loaded at construction, which is not refreshed here.
			if(switchGuid != Guid.Empty) {
				var source = SwitchableSources.FirstOrDefault(s => s.Guid == switchGuid);
				if(source == null) {
					throw new InvalidOperationException("指定された契約ユーザー設定は選択可能な一覧に存在しません。");
				}
				// Only SelectedSession changes here, and AppSwitchIndicator keeps the
				// application-specific setting it was built with.
				SelectedSession = new CertClientSession(appId, source.Directory, source.Guid);
			//共同設定ファイルの契約ユーザーを使用
			} else {
				var primarySource = GetPrimarySource();
				SelectedSession = new CertClientSession(appId, primarySource.Directory, primarySource.Guid);
			}
			return SelectedSession;
		}
	}
}
