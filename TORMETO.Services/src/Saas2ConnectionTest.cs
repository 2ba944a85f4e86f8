/*
 * Checks that the cloud database at a URL can be reached through the Saas2 client. Connect builds
 * a connection string from the URL and the cert token and inner address stored as AppDomain data,
 * opens the connection and runs SELECT 1; any failure surfaces as an exception.
 */
using TORMETO.SaasClient2;
using System;
using System.Data.Common;

namespace TORMETO.Services
{
	/// <summary>
	/// CONNECT_CLOUD連携を通して、クラウドサービスにSaasConnection2接続できるかを試すクラスです。
	/// </summary>
	public class Saas2ConnectionTest : IDbConnectionTest
	{
		/// <summary>
		/// CONNECT_CLOUD連携を通して、クラウドサービスにSaasConnection2接続する。
		/// </summary>
		/// <param name="appServiceUrl">接続確認先のurl</param>
		public void Connect(string appServiceUrl)
		{
			//CONNECT_CLOUD連携を通して、クラウドサービスに接続する。 
			using (var cn = new Saas2Connection())
			{
				// new Uri throws on a malformed URL before any connection is attempted.
				cn.ConnectionString = (new Saas2ConnectionStringBuilder()
				{
					Url = new Uri(appServiceUrl).AbsoluteUri,
					Database = "pg_catalog",
					CertToken = (string)AppDomain.CurrentDomain.GetData("CertToken"),
					CertInnerAddress = (string)AppDomain.CurrentDomain.GetData("CertInnerAddress"),
				}).ToString();
				cn.Open();
				using (var cmd = cn.CreateCommand() as Saas2Command)
				{
					cmd.CommandText = "SELECT 1";
					cmd.ExecuteNonQuery();
				}
			}
		}
	}
}
