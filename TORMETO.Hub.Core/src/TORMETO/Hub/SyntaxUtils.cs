/*
 * Runs an asynchronous delegate and swallows every exception it raises, so a failing cleanup step
 * lets the caller continue.
 */
using System;
using System.Threading.Tasks;

namespace TORMETO.Hub
{
    /// <summary>
    /// 構文を補う処理です。
    /// </summary>
    public static class SyntaxUtils
    {
        /// <summary>
        /// 非同期処理を実行し、発生した例外を無視します（後始末の処理に使います）。
        /// </summary>
        /// <param name="func">実行する非同期処理。</param>
        /// <returns>処理の完了を表すタスク。</returns>
        public static async Task IgnoreExceptionsAsync(Func<Task> func)
        {
            try
            {
                // func() is invoked inside the try, so a synchronous throw before the first await
                // is swallowed too.
                await func().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }
}
