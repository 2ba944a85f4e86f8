using System.Collections.Generic;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーションエイリアス（エディション）を表します。
    /// </summary>
    public static class AppAliases
    {
        /// <summary>
        /// マルチエディションで有効にできるアプリケーションエイリアス（優先順）
        /// </summary>
        public static IReadOnlyList<string> Priority { get; } = new[] { "SQL", "SaaS", "PublicAPI" };
    }
}
