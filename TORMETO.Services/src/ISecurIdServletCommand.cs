using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    /// <summary>
    /// SecurIdServletの宛先種別
    /// </summary>
    internal enum SecurIdServletType
    {
        /// <summary>
        /// The text attached by EnumFieldText is stored apart from the member name, so renaming
        /// Certify leaves the string "Certify" unchanged; the two must be edited separately.
        /// </summary>
        [EnumFieldText("Certify")]
        Certify,
    }

    /// <summary>
    /// SecurIdServletの通信情報
    /// </summary>
    internal interface ISecurIdServletCommand
    {
        /// <summary>
        /// 接続先種別
        /// </summary>
        SecurIdServletType ServletType { get; }

        /// <summary>
        /// 接続先のコマンド名
        /// </summary>
        string Name { get; }

        /// <summary>
        /// サーバに渡すパラメータ
        /// </summary>
        string Parameter { get; }

        /// <summary>
        /// タイムアウト設定。単位：ミリ秒
        /// </summary>
        int Timeout { get; }

        /// <summary>
        /// ユーザID
        /// </summary>
        string UserId { get; }

        /// <summary>
        /// パスワード
        /// </summary>
        string Password { get; }
    }
}
