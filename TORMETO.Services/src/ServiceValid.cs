namespace TORMETO.Services
{
    /// <summary>
    /// サービスの有効状態です。
    /// </summary>
    public enum ServiceValid
    {
        /// <summary>無効</summary>
        Invalid = 0,
        /// <summary>有効</summary>
        Valid,
    }
}
