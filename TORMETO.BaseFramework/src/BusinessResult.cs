namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 業務処理の終了状態です。
    /// </summary>
    public enum BusinessStatus
    {
        /// <summary>
        /// 成功
        /// </summary>
        Success,

        /// <summary>
        /// 業務上のエラー（利用者に知らせて続行できる）
        /// </summary>
        Error,

        /// <summary>
        /// 想定外の例外
        /// </summary>
        Exception,
    }

    /// <summary>
    /// 業務処理の結果です。
    /// </summary>
    public class BusinessResult
    {
        /// <summary>
        /// 終了状態を取得または設定します。
        /// </summary>
        public BusinessStatus Status { get; set; }

        /// <summary>
        /// エラー メッセージを取得または設定します。
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// エラー コードを取得または設定します。
        /// </summary>
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// 値を返す業務処理の結果です。
    /// </summary>
    /// <typeparam name="T">値の型。</typeparam>
    public class BusinessResult<T> : BusinessResult
    {
        /// <summary>
        /// 処理が返した値を取得または設定します。
        /// </summary>
        public T BusinessValue { get; set; }
    }
}
