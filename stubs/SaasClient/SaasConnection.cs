// 代替品: PCA クラウドの SaaS データベース クライアント TORMETO.BaseFramework.SaasClient の SaasConnection。
// 本物はクラウドのアプリケーション サーバーを経由してデータベースにつなぐが、手に入らないため
// 接続文字列の Host が指す PostgreSQL サーバーの Database へ Npgsql で直接つなぐ。
using System.Data;
using System.Data.Common;
using Npgsql;
using TORMETO.SaasClient;

namespace TORMETO.BaseFramework.SaasClient
{
	/// <summary>
	/// SaaS データベースへの接続を表します。
	/// </summary>
	public class SaasConnection : DbConnection
	{
		private static volatile bool s_Unavailable;
		private readonly NpgsqlConnection m_Connection = new NpgsqlConnection();
		private string m_ConnectionString;

		/// <summary>インスタンスを初期化します。</summary>
		public SaasConnection() { }

		/// <summary>接続文字列を指定してインスタンスを初期化します。</summary>
		/// <param name="connectionString"><see cref="SaasConnectionStringBuilder"/> で作成した接続文字列。</param>
		public SaasConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>接続文字列を取得または設定します。</summary>
		public override string ConnectionString
		{
			get => m_ConnectionString;
			set
			{
				var builder = new SaasConnectionStringBuilder { ConnectionString = value };
				m_Connection.ConnectionString = NpgsqlConnectionStrings.Create(builder.Host, builder.Database);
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

		/// <summary>
		/// 接続を開きます。<see cref="SetUnavailable"/> の後は常に失敗します。
		/// </summary>
		/// <exception cref="SaasException">利用不可とされている場合、または接続できない場合。</exception>
		public override void Open()
		{
			if (s_Unavailable) throw new SaasException("SaaS サービスは利用できない状態です。");
			try
			{
				m_Connection.Open();
			}
			catch (NpgsqlException e)
			{
				throw new SaasException(e.Message, e);
			}
		}

		/// <inheritdoc/>
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => m_Connection.BeginTransaction(isolationLevel);
		/// <inheritdoc/>
		protected override DbCommand CreateDbCommand() => new NpgsqlCommand { Connection = m_Connection };

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			if (disposing) m_Connection.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// この接続のプールを破棄します。
		/// </summary>
		public void ClearPool() => NpgsqlConnection.ClearPool(m_Connection);

		/// <summary>
		/// 以降の接続要求をすべて失敗させます（サービスが利用できなくなったとき）。
		/// </summary>
		public static void SetUnavailable() => s_Unavailable = true;
	}
}
