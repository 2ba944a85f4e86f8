using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// TORMETO フレームワークのメソッドに渡された引数が正しくないことを表します。
    /// </summary>
    [Serializable]
    public class TormetoArgumentException : ArgumentException
    {
        /// <summary>
        /// メッセージを指定してインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラー メッセージ（または引数名）。</param>
        public TormetoArgumentException(string message) : base(message) { }
    }
}
