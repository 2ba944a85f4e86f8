// 代替品: PCA クラウドの SaaS データベース クライアント TORMETO.SaasClient2 の Saas2ConnectionStringBuilder。
// 手に入らないため、同じキーを持つ接続文字列ビルダーとして置く（接続は Saas2Connection が Npgsql で行う）。
using System.Data.Common;

namespace TORMETO.SaasClient2
{
	/// <summary>
	/// <see cref="Saas2Connection"/> の接続文字列を作成します。
	/// </summary>
	public class Saas2ConnectionStringBuilder : DbConnectionStringBuilder
	{
		/// <summary>アプリケーション サーバー（ここでは PostgreSQL サーバー）の URL を取得または設定します。</summary>
		public string Url { get => Get(nameof(Url)); set => this[nameof(Url)] = value; }

		/// <summary>データベース名を取得または設定します。</summary>
		public string Database { get => Get(nameof(Database)); set => this[nameof(Database)] = value; }

		/// <summary>認証トークンを取得または設定します。</summary>
		public string CertToken { get => Get(nameof(CertToken)); set => this[nameof(CertToken)] = value; }

		/// <summary>認証内部アドレスを取得または設定します。</summary>
		public string CertInnerAddress { get => Get(nameof(CertInnerAddress)); set => this[nameof(CertInnerAddress)] = value; }

		private string Get(string key) => TryGetValue(key, out var value) ? value as string : null;
	}
}
