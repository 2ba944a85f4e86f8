using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORMETO.Services
{
    /// <summary>
    /// TORMETOSaaS製品と連動するサービスを管理する機能を提供するインターフェイスです。
    /// </summary>
    public interface IServiceManager : IDisposable
    {
        /// <summary>
        /// サーバサイド認証にキーと値を追加します
        /// </summary>
        /// <param name="key">キー</param>
        /// <param name="value">値</param>
        void AppendCertParameter(string key, string value);

        /// <summary>
        /// サーバサイド認証情報を発行する命令を実行します
        /// </summary>
        /// <returns></returns>
        ICertResult Certify();

        /// <summary>
        /// データベースへの接続テスト。サーバーへの接続負荷が高い処理なので、使い方に気を付けてください
        /// </summary>
        /// <param name="appId"></param>
        void AccessTest(string appId);


        /// <summary>
        /// ユーザーID状態参照
        /// </summary>
        /// <param name="serviceUserId"></param>
        void CheckAppAvailable(string serviceUserId);

        /// <summary>
        /// 契約ユーザー情報を取得します
        /// </summary>
        /// <param name="serviceUserId"></param>
        /// <param name="appId"></param>
        /// <returns></returns>
        IServiceUserInformation GetServiceUserInformation(string serviceUserId, string appId);

        /// <summary>
        /// 終了命令を出します
        /// </summary>
        /// <param name="certToken"></param>
        void Finish(string certToken);

        /// <summary>
        /// メンテナンス情報
        /// </summary>
        /// <param name="serviceUserId"></param>
        /// <returns></returns>
        Task<List<MaintenanceSchedule>> GetServiceMaintenancesAsync(string serviceUserId);


        /// <summary>
        /// 環境設定の値を取得します
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="key"></param>
        string GetProfileValue(string appId, string key);

        /// <summary>
        ///  環境設定に値を保存します
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        void SetProfileValue(string appId, string key, string value);

        /// <summary>
        /// 環境設定を削除します
        /// </summary>
        /// <param name="appId"></param>
        void DeleteProfile(string appId);

        /// <summary>
        /// 暗号化を行います
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string Encrypt(string data);

        /// <summary>
        /// 復号化を行います
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        string Decrypt(string data);

    }
}
