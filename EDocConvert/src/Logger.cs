/*
 * Writes named, timestamped log files under the common application data folder, with one Logger
 * per name held in a static registry. Lines are queued in memory and reach disk only when the
 * queue exceeds its limit or the logger is closed; the file itself is created on the first flush.
 * Exception chains are formatted into one line per exception before being queued. Close or
 * CloseAll must be called to write out the remaining lines.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using TORMETO.Hub;

namespace EDocConvert
{
    [System.Diagnostics.DebuggerDisplayAttribute("Name = {Name}, FileName = {FileName}")]
    public class Logger

    {
        TextWriter m_writer;
        /// <summary>
        /// Once more than this many lines are queued, WriteLine flushes; for example, the 1001st
        /// queued line triggers a write of all 1001.
        /// </summary>
        const int MAX_BUFFER_LINE = 1000;
        readonly ConcurrentQueue<string> m_buffer = new ConcurrentQueue<string>();
        /// <summary>
        /// Stays true until WriteLine accepts a non-empty message; Close deletes the log file only
        /// while it is true.
        /// </summary>
        public bool IsEmpty { get; private set; } = true;
        readonly object m_syncFlush = new object();
        bool IsClosed = false;

        private Logger(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException($"{nameof(name)} を NULL または空にすることはできません。", nameof(name));
            }

            Name = name;

            var appdir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Flush opens this path with CreateNew, which throws if a file of that name already
            // exists, for example when two loggers with one name are created within the same
            // second.
            FileName = Path.Combine(appdir, $"TORMETO\\EDocConvert\\@@Logs\\EDocConvert-{name}-Log-{DateTime.Now:yyyyMMdd}_{DateTime.Now:HHmmss}.txt");
        }

        public string Name { get; }
        public string FileName { get; }

        static readonly ConcurrentDictionary<string, Logger> s_Loggers = new ConcurrentDictionary<string, Logger>();

        public static Logger GetLogger(string name, bool createNew = false)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException($"{nameof(name)} を NULL または空にすることはできません。", nameof(name));
            }

            Logger logger;
            // With createNew, the existing logger is closed, which flushes its queue, before a new
            // one replaces it under the same name.
            if (s_Loggers.TryGetValue(name, out logger))
            {
                if (!createNew)
                {
                    return logger;
                }

                logger.Close();
            }

            logger = new Logger(name);
            s_Loggers[name] = logger;

            return logger;
        }

        public static Logger GetImportUsersLogger(bool createNew = false)
            => GetLogger("ImportUsers", createNew);

        public static Logger GetImportFilesLogger(bool createNew = false)
            => GetLogger("ImportFiles", createNew);

        public static Logger GetRewriteLinkUrlsLogger(bool createNew = false)
            => GetLogger("RewriteLinkUrls", createNew);


        public void Close()
        {
            // Flush must run before IsClosed is set, because Flush does nothing on a closed
            // logger; lines written after Close stay in the queue and are never written.
            Flush();
            m_writer?.Dispose();
            m_writer = null;
            IsClosed = true;

            // ログファイルの削除
            try
            {
                if (IsEmpty)
                {
                    File.Delete(FileName);
                }
            }
            catch (Exception)
            { /* 取れないときは取れないで仕方がない */ }
        }

        public static void CloseAll()
        {
            foreach (var logger in s_Loggers.Values)
            {
                logger.Close();
            }

            // Clearing after closing means the next GetLogger call for any name builds a new
            // logger and a new file.
            s_Loggers.Clear();
        }

        public void WriteLine(string level, string message, string prefix = null)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            var timestamp = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss}";
            // One timestamp covers all lines of a message. The message is trimmed and split on
            // CRLF or LF, blank lines are dropped and each remaining line is trimmed, so
            // "a\r\n\r\n b" becomes two entries, a and b.
            foreach (var msgLine in message
                                .Trim()
                                .Split(new [] { "\r\n", "\n" }, StringSplitOptions.None)
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .Select(s => s.Trim()))
            {
                m_buffer.Enqueue($"{timestamp} [{level}]" + "\t" + prefix + msgLine);
            }

            IsEmpty = false;

            if (m_buffer.Count > MAX_BUFFER_LINE)
            {
                Flush();
            }
        }

        private void Flush()
        {
            if (IsClosed)
            {
                return;
            }

            lock (m_syncFlush)
            {
                // The lock keeps two flushes from interleaving lines or opening the file twice;
                // the file and its folder are created only when there is at least one line to
                // write.
                while (m_buffer.TryDequeue(out var msgLine))
                {
                    if (m_writer == null)
                    {
                        // ログファイルを開く

                        Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                        var fs = new FileStream(FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                        m_writer = new StreamWriter(fs, Encoding.UTF8);
                    }

                    m_writer.WriteLine(msgLine);
                }
            }
        }

        public void Info(string message, string prefix = null)
        {
            WriteLine("Info", message, prefix);
        }

        public void Warning(string message, Exception ex, string prefix = null)
        {
            WriteException("Warn", message, ex, prefix);
        }

        public void Warning(string message, string prefix = null)
        {
            WriteLine("Warn", message, prefix);
        }

        public void Error(string message, string prefix = null)
        {
            WriteLine("Error", message, prefix);
        }

        public void Error(string message, Exception ex, string prefix = null)
        {
            WriteException("Error", message, ex, prefix);
        }

        public void WriteException(string level, string message, Exception ex, string prefix = null)
        {
            var buff = new StringBuilder();

            int depth = 0;
            if (!string.IsNullOrEmpty(message))
            {
                buff.AppendLine(prefix + message);
                depth++;
            }

            while (ex != null)
            {
                string errorType;
                /**/ if (ex is TormetoHubAccessDeniedException) { errorType = "[アクセス権限エラー] "; }
                else if (ex is TormetoHubAuthorizationException) { errorType = "[認証エラー] "; }
                else if (ex is TormetoHubConflictException) { errorType = "[リソース競合エラー] "; }
                else if (ex is TormetoHubUriFormatException) { errorType = "[無効なURI] "; }
                else                                     { errorType = $"[{ex.GetType()}] "; }

                // depth is already 1 when a message was given, so every exception line then starts
                // with "in ", the first included; without a message only inner exceptions get it.
                var levelPrefix = (depth++ > 0) ? "in " : string.Empty;

                buff.Append(prefix + levelPrefix + errorType + ex.Message.Trim());

                // Hub exceptions get a suffix only when the status code, code or trace carries a
                // value.
                if (ex is TormetoHubException pex)
                {
                    if (pex.StatusCode != default(System.Net.HttpStatusCode)
                     || !string.IsNullOrEmpty(pex.Code)
                     || !string.IsNullOrEmpty(pex.Trace))
                    {
                        buff.Append($" (statusCode: {(int)pex.StatusCode}, code: {pex.Code}, trace: {pex.Trace})");
                    }
                }

                buff.AppendLine();

                ex = ex.InnerException;
            }

            // prefix is already on each line here, so it is not passed again.
            WriteLine(level, buff.ToString());
        }

        public void Error(Exception ex)
        {
            Error(null, ex);
        }
    }
}
