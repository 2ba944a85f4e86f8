// 代替品: PCA クラウドの SaaS データベース クライアント TORMETO.BaseFramework.SaasClient の SaasException。
// SaasConnection の接続失敗と、利用不可とされた後の接続要求を表す。
using System;
using System.Data.Common;

namespace TORMETO.BaseFramework.SaasClient
{
	/// <summary>
	/// SaaS データベースへの接続で発生したエラーを表します。
	/// </summary>
	public class SaasException : DbException
	{
		/// <summary>メッセージと内部例外を指定してインスタンスを初期化します。</summary>
		public SaasException(string message, Exception innerException = null) : base(message, innerException) { }
	}
}
