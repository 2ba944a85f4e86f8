using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    /// <summary>
    /// サーバから通知される終了状態
    /// </summary>
    public enum SecurIdCertResult
    {
        /// <summary>
        /// 成功
        /// </summary>
        Success = 0,

        /// <summary>
        /// 失敗
        /// </summary>
        Failed = 1,

        /// <summary>
        /// 必須項目なし
        /// </summary>
        No_Parameter = 2,

        /// <summary>
        /// 未知のエラー
        /// </summary>
        Exception = 3,

        /// <summary>
        /// 通信エラー
        /// </summary>
        Failed_Http = 4,

        /// <summary>
        /// クッキー未検出
        /// </summary>
        Cookie_NotFound = 5,

        /// <summary>
        /// 次トークン取得失敗
        /// </summary>
        Failed_NextTokenCode = 6,
    }
}
