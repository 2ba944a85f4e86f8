namespace TORMETO.BaseFramework
{
    /// <summary>
    /// エディション・モジュールのライセンスの状態
    /// </summary>
    public enum EditionStatus
    {
        /// <summary>無効（ライセンスキーが無い、または雛形に合わない）</summary>
        Invalid = 0,
        /// <summary>有効</summary>
        Valid
    }
}
