namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 操作ログの記録レベルです。
    /// </summary>
    public enum OperationLogLevel
    {
        /// <summary>
        /// 簡易
        /// </summary>
        Simple,

        /// <summary>
        /// 詳細
        /// </summary>
        Detail,
    }

    /// <summary>
    /// 操作ログの種類です。
    /// </summary>
    public enum OperationLogType
    {
        /// <summary>
        /// Windows 操作（簡易）
        /// </summary>
        WindowsOperationSimple,

        /// <summary>
        /// Windows 操作
        /// </summary>
        WindowsOperation,
    }
}
