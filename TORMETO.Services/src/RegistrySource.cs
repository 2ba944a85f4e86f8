/*
 * Reads cloud-service settings from values under a SaaS subkey of HKEY_LOCAL_MACHINE. That subkey
 * sits below a base software key, which an application custom settings file can override. The
 * subkey path is fixed once per process. Each getter opens the key anew and returns null, false or
 * the supplied default when the key is absent.
 */
namespace TORMETO.Services {
	using System;
	using TORMETO.BaseFramework;
	using Microsoft.Win32;

	/// <summary>
	/// レジストリから設定を取得するインスタンスを実装します。
	/// </summary>
	/// <remarks><see cref="ILocalPreference"/>を介して取得できないレジストリ上の情報取得が対象。</remarks>
	public class RegistrySource {
		/// <summary>
		/// This is evaluated once in the static initializer, so a custom base key added after the
		/// type is first used is not picked up.
		/// </summary>
		private static readonly string SaaSKey = string.Concat(BaseRegistryKey, @"\SaaS");
		internal static string BaseRegistryKey {
			get {
				if(AppCustomSettings.Exists()) {
					var settings = new AppCustomSettings();
					if(!string.IsNullOrEmpty(settings.BaseRegistryKey)) {
						return @"SOFTWARE\" + settings.BaseRegistryKey;
					}
				}
				// This fixed path is used when no custom settings file exists or when its
				// BaseRegistryKey is empty.
				return @"SOFTWARE\PCAOFC";
			}
		}

		/// <summary>
		/// アプリケーションが接続するクラウドサービス認証サイトのURLを取得します。
		/// </summary>
		/// <param name="dcType">開発区分（スタンダード、ライトなど）</param>
		/// <param name="certUrlType">認証URL区分（テスト、本番など）</param>
		public virtual string GetCertServiceUrl(string dcType, string certUrlType) {
			if(string.IsNullOrEmpty(certUrlType)) {
				throw new ArgumentNullException(nameof(certUrlType));
			}
			using(var key = Registry.LocalMachine.OpenSubKey(SaaSKey)) {
				if(key == null) { return null; }
				// The value name joins both arguments, so certUrlType "Test" with dcType "Std"
				// reads "TestStd", and a null dcType reads "Test" alone.
				var url = (string)key.GetValue(certUrlType + (dcType ?? string.Empty), null);
				if(url != null) {
					if(url.StartsWith("http://") || url.StartsWith("https://")) {
						return url;
					}
				}
				// Anything other than an http or https address, including a missing value, is
				// handed to CertClientSession.Decrypt.
				return CertClientSession.Decrypt(url);
			}
		}
		/// <summary>
		/// アプリケーションが接続するクラウドサービス認証サイトのURLが定義されているかどうかを取得します。
		/// </summary>
		/// <param name="certUrlType">認証URL区分（テスト、本番など）</param>
		public virtual bool ExistsCertServiceUrl(string certUrlType) {
			using(var key = Registry.LocalMachine.OpenSubKey(SaaSKey)) {
				if(key == null) { return false; }
				foreach(var name in key.GetValueNames()) {
					// This is a prefix match that ignores development type, so "Test" is found
					// through "TestStd" or any other value name beginning with it.
					if(name.StartsWith(certUrlType)) { return true; }
				}
			}
			return false;
		}

		/// <summary>
		/// クラウドサービスのパートナーIDを取得します。
		/// </summary>
		/// <param name="defaultValue">パートナーIDが取得できなかった場合に使用する既定値。</param>
		/// <returns>パートナーIDを取得できれば値が返ります。</returns>
		/// <remarks>
		/// 返される文字列のフォーマットに規定はありません。場合によっては数値になることもあります。
		/// </remarks>
		public virtual string GetPartnerId(string defaultValue = "TORMETO") {
			using(var key = Registry.LocalMachine.OpenSubKey(SaaSKey)) {
				if(key == null) { return defaultValue; }
				var partnerId = (string)key.GetValue("PartnerID", defaultValue);
				// An empty stored value counts as missing and also yields the default.
				return string.IsNullOrEmpty(partnerId) ? defaultValue : partnerId;
			}
		}
	}
}
