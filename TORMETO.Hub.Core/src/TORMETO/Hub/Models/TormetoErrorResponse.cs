namespace TORMETO.Hub.Models
{
    using System.Diagnostics;

    /// <summary>
    /// TORMETO Hub/API からのエラー応答情報を表すオブジェクトモデルです。
    /// </summary>
    [DebuggerDisplay("status = {status}, code = {code}, message = {message}")]
    public class TormetoErrorResponse
    {
        /// <summary>
        /// HTTPステータスコードを取得または設定します。
        /// </summary>
        public int status { get; set; }

        /// <summary>
        /// システム内部的なエラーコードを取得または設定します。
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// エラーメッセージを取得または設定します。
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 発生元を取得または設定します。 (ドメイン名)
        /// </summary>
        public string domain { get; set; }

        /// <summary>
        /// スタックトレースを取得または設定します。
        /// </summary>
        public string trace { get; set; }
    }
}
