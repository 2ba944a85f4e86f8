using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    /// <summary>
    /// エラーコード
    /// </summary>
    internal static class SecurIdServletErrorCode
    {
        /// <summary>
        ///（ 1）エラーメッセージサンプル。
        /// </summary>
        [EnumFieldText("（ 1）エラーメッセージサンプル。")]
        public const int ServletError1 = 1;
    }
}
