/*
 * Reads and writes whole text files in UTF-8 while other processes may hold the same file. Readers
 * share only with readers and writers share with no one. Both methods run their work through
 * Retry, which repeats it every 50 ms while it fails with an IOException other than a missing file
 * or folder, until the timeout passes. After that the last exception reaches the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TORMETO.Hub
{
    /// <summary>
    /// 複数のプロセスから同じファイルを安全に読み書きします。書き込み中のファイルは排他で開き、他方は時間切れまで再試行します。
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>
        /// ファイルの全文を読み取ります。
        /// </summary>
        /// <param name="path">ファイルのパス。</param>
        /// <param name="timeout">他のプロセスの書き込みを待つ最長の時間。</param>
        /// <returns>ファイルの内容。</returns>
        /// <exception cref="FileNotFoundException">ファイルが無い場合。</exception>
        public static string ReadText(string path, TimeSpan timeout)
        {
            // FileShare.Read lets several readers in at once but fails while a writer holds the
            // file, which triggers a retry.
            return Retry(timeout, () =>
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            });
        }

        /// <summary>
        /// ファイルを排他で開いて全文を書き込みます。
        /// </summary>
        /// <param name="path">ファイルのパス。</param>
        /// <param name="text">書き込む内容。</param>
        /// <param name="timeout">他のプロセスの読み書きを待つ最長の時間。</param>
        public static void WriteText(string path, string text, TimeSpan timeout)
        {
            Retry(timeout, () =>
            {
                // FileMode.Create truncates or creates the file. FileShare.None keeps readers and
                // other writers out until the stream is closed. UTF8Encoding(false) writes no byte
                // order mark.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    writer.Write(text);
                // The text is returned only so the lambda fits Retry's Func<T>; WriteText ignores
                // it.
                return text;
            });
        }

        /// <summary>
        /// 共有違反の間、時間切れまで処理を再試行します。
        /// </summary>
        private static T Retry<T>(TimeSpan timeout, Func<T> func)
        {
            // Time is measured from the first attempt, so a timeout of zero means a single attempt
            // with no retry.
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return func();
                }
                catch (IOException ex) when (!(ex is FileNotFoundException || ex is DirectoryNotFoundException) && stopwatch.Elapsed < timeout)
                {
                    // The filter is checked before the sleep, so the last attempt may start up to
                    // 50 ms after the timeout. A missing file or folder fails at once because
                    // retrying cannot help.
                    Thread.Sleep(50);
                }
            }
        }
    }
}
