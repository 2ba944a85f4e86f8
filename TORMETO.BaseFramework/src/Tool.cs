/*
 * Shared helpers for the framework: wrapping file I/O exceptions, tolerant TripleDES decoding,
 * per-application data folders under a special folder, locating a script folder, and checks of the
 * domain, network and temp directory. ActionWithAggregatedException and ValidateTempDirectory
 * share IsFileIOError to decide what counts as a file I/O failure. GetCustomAppDataPath builds on
 * GetUserAppDataPath and adds folder creation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Threading;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// フレームワーク共通の補助処理です。
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// 処理を実行し、ファイル入出力の例外を <see cref="TormetoFileIOException"/> にまとめて送出します。
        /// </summary>
        public static void ActionWithAggregatedException(Action action)
        {
            // Exceptions that are not file I/O errors pass through unchanged. A
            // TormetoFileIOException thrown inside the action is excluded by the filter, so nested
            // calls do not wrap it twice.
            try
            {
                action();
            }
            catch (Exception ex) when (!(ex is TormetoFileIOException) && IsFileIOError(ex))
            {
                // The original exception is kept as the inner exception, and its message is
                // appended after the fixed Japanese prefix.
                throw new TormetoFileIOException("ファイルの入出力でエラーが発生しました。" + ex.Message, ex);
            }
        }

        /// <summary>
        /// TripleDES で暗号化された文字列を復号化します。
        /// 暗号文ではない文字列（設定ファイルに要素が無いときの「(不明)」など）は、復号せずにそのまま返します。
        /// </summary>
        public static string DecodeByTripleDES(string value)
        {
            try
            {
                return CryptManager.DecryptTripleDES(value);
            }
            catch (FormatException)
            {
                // Only FormatException counts as "not encrypted". Any other exception from the
                // decryptor still propagates.
                return value;
            }
        }

        /// <summary>
        /// 特殊フォルダーの下のアプリケーション用フォルダー（[特殊フォルダー]\TORMETO\[appId]）を作成して返します。
        /// </summary>
        public static string GetCustomAppDataPath(string appId, Environment.SpecialFolder folder)
        {
            var path = GetUserAppDataPath(appId, folder);
            // CreateDirectory does nothing when the folder already exists and creates any missing
            // parent folders.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// 特殊フォルダーの下のアプリケーション用フォルダー（[特殊フォルダー]\TORMETO\[appId]）のパスを返します。
        /// </summary>
        public static string GetUserAppDataPath(string appId, Environment.SpecialFolder folder)
        {
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentNullException(nameof(appId));
            }
            // With an appId of "App1" this gives [folder path]\TORMETO\App1. Nothing is created
            // here.
            return Path.Combine(Environment.GetFolderPath(folder), "TORMETO", appId);
        }

        /// <summary>
        /// アプリケーションの既定パスの下の Script フォルダーを探します。見つからない場合は null を返します。
        /// </summary>
        public static string FindScriptDirectory(string homePath)
        {
            // "Script" is checked before "Scripts", so when both exist the singular folder wins.
            // The result is the full combined path.
            return new[] { "Script", "Scripts" }.Select(name => Path.Combine(homePath, name)).FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// コンピューターがドメインに参加していない（ワークグループ環境）かどうか
        /// </summary>
        public static bool IsWorkgroupEnvironment
        {
            // A null or empty DomainName is taken to mean the machine is not joined to a domain.
            get { return string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName); }
        }

        /// <summary>
        /// ネットワークが利用できるようになるまで待ちます。
        /// </summary>
        /// <param name="timeout">待つ時間（ミリ秒）</param>
        /// <returns>時間内に利用できるようになった場合は true</returns>
        public static bool WaitForNetworkAvailable(int timeout)
        {
            var watch = Stopwatch.StartNew();
            while (!NetworkInterface.GetIsNetworkAvailable())
            {
                // Remaining time is recomputed on each pass, so time spent in
                // GetIsNetworkAvailable counts against the timeout.
                var remain = timeout - watch.ElapsedMilliseconds;
                if (remain <= 0)
                {
                    return false;
                }
                // Polls at most every 500 ms. With a timeout of 1200 the sleeps are about 500, 500
                // and 200 ms before false is returned. A timeout of 0 or less returns false at the
                // first check unless the network is already available.
                Thread.Sleep((int)Math.Min(500, remain));
            }
            return true;
        }

        /// <summary>
        /// 一時フォルダーにファイルを作成できるか調べます。
        /// </summary>
        public static bool ValidateTempDirectory()
        {
            try
            {
                // GetTempFileName creates a real zero-byte file, which is deleted at once, so both
                // creating and deleting in the temp folder are tested.
                File.Delete(Path.GetTempFileName());
                return true;
            }
            catch (Exception ex) when (IsFileIOError(ex))
            {
                // Only I/O, access and security errors mean false; any other exception reaches the
                // caller.
                return false;
            }
        }

        private static bool IsFileIOError(Exception ex)
        {
            // IOException also covers its subclasses, such as FileNotFoundException and
            // DirectoryNotFoundException.
            return ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException;
        }
    }
}
