using System.Data.Common;

namespace TORMETO.Services
{
    /// <summary>
    /// SaaSアプリケーションサービス(セットアップ用)への通信を行い、サーバー側データベースへの接続テストを行うインターフェイスです
    /// </summary>
    public interface IDbConnectionTest
    {
        /// <summary>
        /// SaaSアプリケーションサービス(セットアップ用)への通信を行い、サーバー側データベースへの接続テストを行います
        /// </summary>
        /// <param name="appServiceUrl">
        ///  アプリケーションサーバーのURLを指定します。
        ///  <para>
        ///  購入完了時にセットアップ（TORMETOSetupTool.msi）を使用してパソコンにプログラムをインストールすると設定ファイル(TORMETOSaasApplication.xml)が作成されますので、この設定ファイルのなかのAppServiceUrlというタグに保存されているurlとなります。
        ///  </para>
        /// </param>
        void Connect(string appServiceUrl);
    }
}
