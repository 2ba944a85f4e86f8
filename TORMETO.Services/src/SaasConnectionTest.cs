/*
 * Checks that the cloud database at a URL can be reached through the Saas client. Connect builds a
 * connection string from the URL and the cert token and inner address stored as AppDomain data,
 * then opens the connection; any failure surfaces as an exception.
 */
using TORMETO.BaseFramework.SaasClient;
using System;
using System.Data.Common;

namespace TORMETO.Services
{
	/// <summary>
	/// CONNECT_CLOUD連携を通して、クラウドサービスにSaasConnection接続できるかを試すクラスです。
	/// </summary>
	public class SaasConnectionTest : IDbConnectionTest
	{
		/// <summary>
		/// CONNECT_CLOUD連携を通して、クラウドサービスにSaasConnection接続する。
		/// </summary>
		/// <param name="appServiceUrl">接続確認先のurl</param>
		public void Connect(string appServiceUrl)
		{
			//CONNECT_CLOUD連携を通して、クラウドサービスに接続する。 
			using (var cn = new SaasConnection())
			{
				cn.ConnectionString = (new SaasConnectionStringBuilder()
				{
					Host = new Uri(appServiceUrl).AbsoluteUri,
					Database = "pg_catalog",
					CertToken = (string)AppDomain.CurrentDomain.GetData("CertToken"),
					CertInnerAddress = (string)AppDomain.CurrentDomain.GetData("CertInnerAddress"),
				}).ToString();
				cn.Open();
				// The pool is cleared right after the successful open, before the connection is
				// disposed.
				cn.ClearPool();
			}
		}
	}
}
