// 代替品: PCA クラウドの SaaS データベース クライアント TORMETO.SaasClient2 の Saas2Command / Saas2Parameter。
// 手に入らないため、Saas2Connection がつなぐ PostgreSQL へのコマンドとパラメーター（Npgsql）として置く。
using Npgsql;

namespace TORMETO.SaasClient2
{
	/// <summary>
	/// SaaS データベースに対して実行するコマンドを表します。
	/// </summary>
	public class Saas2Command : NpgsqlCommand
	{
	}

	/// <summary>
	/// <see cref="Saas2Command"/> のパラメーターを表します。
	/// </summary>
	public class Saas2Parameter : NpgsqlParameter
	{
		/// <summary>パラメーター名と値を指定してインスタンスを初期化します。</summary>
		/// <param name="parameterName">パラメーター名（<c>@</c> 付き可）。</param>
		/// <param name="value">値。</param>
		public Saas2Parameter(string parameterName, object value) : base(parameterName, value) { }
	}
}
