using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// TORMETO フレームワークの処理で発生したエラーを表します。
    /// </summary>
    [Serializable]
    public class TormetoException : Exception
    {
        /// <summary>
        /// メッセージを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラー メッセージ。</param>
        public TormetoException(string message) : base(message) { }
    }
}
