// 代替品: PCA クラウドの SaaS データベース クライアント TORMETO.SaasClient2 の Saas2Connection。
// 本物はクラウドのアプリケーション サーバーを経由してデータベースにつなぐが、手に入らないため
// 接続文字列の Url が指す PostgreSQL サーバーの Database へ Npgsql で直接つなぐ。
using System.Data;
using System.Data.Common;
using Npgsql;
using TORMETO.SaasClient;

namespace TORMETO.SaasClient2
{
	/// <summary>
	/// SaaS データベースへの接続を表します。
	/// </summary>
	public class Saas2Connection : DbConnection
	{
		private readonly NpgsqlConnection m_Connection = new NpgsqlConnection();
		private string m_ConnectionString;

		/// <summary>インスタンスを初期化します。</summary>
		public Saas2Connection() { }

		/// <summary>接続文字列を指定してインスタンスを初期化します。</summary>
		/// <param name="connectionString"><see cref="Saas2ConnectionStringBuilder"/> で作成した接続文字列。</param>
		public Saas2Connection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>接続文字列を取得または設定します。</summary>
		public override string ConnectionString
		{
			get => m_ConnectionString;
			set
			{
				var builder = new Saas2ConnectionStringBuilder { ConnectionString = value };
				m_Connection.ConnectionString = NpgsqlConnectionStrings.Create(builder.Url, builder.Database);
				m_ConnectionString = value;
			}
		}

		/// <inheritdoc/>
		public override string Database => m_Connection.Database;
		/// <inheritdoc/>
		public override string DataSource => m_Connection.DataSource;
		/// <inheritdoc/>
		public override string ServerVersion => m_Connection.ServerVersion;
		/// <inheritdoc/>
		public override ConnectionState State => m_Connection.State;
		/// <inheritdoc/>
		public override void ChangeDatabase(string databaseName) => m_Connection.ChangeDatabase(databaseName);
		/// <inheritdoc/>
		public override void Close() => m_Connection.Close();
		/// <inheritdoc/>
		public override void Open() => m_Connection.Open();
		/// <inheritdoc/>
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => m_Connection.BeginTransaction(isolationLevel);
		/// <inheritdoc/>
		protected override DbCommand CreateDbCommand() => new Saas2Command { Connection = m_Connection };

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			if (disposing) m_Connection.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// プールされているすべての接続を破棄します。
		/// </summary>
		public static void ClearAllConnections() => NpgsqlConnection.ClearAllPools();
	}
}
