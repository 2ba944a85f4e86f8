// 代替品: PCA クラウドの SaaS データベース クライアント TORMETO.BaseFramework.SaasClient の SaasConnectionStringBuilder。
// 手に入らないため、同じキーを持つ接続文字列ビルダーとして置く（接続は SaasConnection が Npgsql で行う）。
using System.Data.Common;

namespace TORMETO.BaseFramework.SaasClient
{
	/// <summary>
	/// <see cref="SaasConnection"/> の接続文字列を作成します。
	/// </summary>
	public class SaasConnectionStringBuilder : DbConnectionStringBuilder
	{
		/// <summary>アプリケーション サーバー（ここでは PostgreSQL サーバー）の URL またはホスト名を取得または設定します。</summary>
		public string Host { get => Get(nameof(Host)); set => this[nameof(Host)] = value; }

		/// <summary>データベース名を取得または設定します。</summary>
		public string Database { get => Get(nameof(Database)); set => this[nameof(Database)] = value; }

		/// <summary>認証トークンを取得または設定します。</summary>
		public string CertToken { get => Get(nameof(CertToken)); set => this[nameof(CertToken)] = value; }

		/// <summary>認証内部アドレスを取得または設定します。</summary>
		public string CertInnerAddress { get => Get(nameof(CertInnerAddress)); set => this[nameof(CertInnerAddress)] = value; }

		/// <summary>顧客識別子を取得または設定します。</summary>
		public string CustomerIdentity { get => Get(nameof(CustomerIdentity)); set => this[nameof(CustomerIdentity)] = value; }

		private string Get(string key) => TryGetValue(key, out var value) ? value as string : null;
	}
}
