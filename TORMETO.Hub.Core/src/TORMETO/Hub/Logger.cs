/*
 * Writes timestamped, tab-separated log lines to a UTF-8 file opened in append mode, with one
 * process-wide instance kept under the application's common data folder. GetInstance creates that
 * instance on first call and hooks process exit to dispose it. The file is opened by the first
 * write that passes the level check, which also writes a header with process, version and session
 * details. Error entries expand the inner-exception chain with type-specific details and are
 * flushed at once, while Info and Debug lines are not flushed. Synchronized methods lock the
 * instance, and the writer is also wrapped to be thread-safe.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace TORMETO.Hub
{

    [DebuggerDisplay("{LogFileName}")]
    public class Logger : IDisposable
    {

        private static Logger s_Instance = null;

        /// <summary>
        /// Synchronized on a static method locks the type, so concurrent first calls create only
        /// one logger.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Logger GetInstance()
        {
            if (s_Instance == null)
            {
                var appid = string.Empty;
                using (var reader = BaseFramework.ApplicationConfigReader.FromServer(false))
                {
                    try
                    {
                        // If reading AppId reports a missing file, the folder name falls back to
                        // Unknown instead of failing logger creation.
                        appid = reader.AppId;
                    }
                    catch (FileNotFoundException)
                    {
                        appid = "Unknown";
                    }
                }

                var outputDir = Path.Combine(BaseFramework.Tool.GetCustomAppDataPath(appid, Environment.SpecialFolder.CommonApplicationData), "@@ErrorReports");
                var process = Process.GetCurrentProcess();
                // The name carries the start time and the process id, plus a session suffix in
                // terminal server sessions. For example, process 1234 in session 2 gives a name
                // ending in _pid1234_session2.log, so parallel processes and sessions write
                // separate files.
                var fileName = string.Format("TORMETOHub_{0}_pid{1}{2}.log",
                    DateTime.Now.ToString("yyyyMMdd_HHmmss", DateTimeFormatInfo.InvariantInfo),
                    process.Id, SystemInformation.TerminalServerSession ? $"_session{process.SessionId}" : string.Empty);
                s_Instance = new Logger(LogLevel.Info, Path.Combine(outputDir, fileName));

                // The local handler unsubscribes itself, then disposes and clears the instance on
                // exit; a later GetInstance call would build a new logger with a new file name.
                AppDomain.CurrentDomain.ProcessExit += processExit;
            }
            return s_Instance;

            void processExit(object sender, EventArgs e)
            {
                AppDomain.CurrentDomain.ProcessExit -= processExit;
                s_Instance?.Dispose();
                s_Instance = null;
            }
        }

        public Logger(LogLevel level, string logFileName)
        {
            if (string.IsNullOrEmpty(logFileName))
                throw new ArgumentNullException(nameof(logFileName));

            Level = level;
            LogFileName = logFileName;
        }

        public LogLevel Level { get; }

        public string LogFileName { get; }



        /// <summary>
        /// The file is opened only on first use, so a logger that never writes creates no directory
        /// or file. After Dispose, the next write reopens the same file in append mode and writes
        /// the header again.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private TextWriter GetWriter()
        {
            if (m_TextWriter != null)
                return m_TextWriter;

            Directory.CreateDirectory(Path.GetDirectoryName(LogFileName));
            // Append mode keeps earlier content when the file exists; the synchronized wrapper
            // serializes writes from methods that take no lock, such as Info and Debug.
            var writer = TextWriter.Synchronized(new StreamWriter(LogFileName, true, Encoding.UTF8));

            var proc = Process.GetCurrentProcess();
            // ReSharper disable once UnusedVariable
            var asm = Assembly.GetExecutingAssembly();
            BaseFramework.VersionSettings versionSettings = null;
            // Version details are optional; any failure to read them leaves ? placeholders in the
            // header.
            try
            {
                versionSettings = BaseFramework.VersionSettings.FromFile();
            }
            catch (Exception) { }

            var sb = new StringBuilder();
            sb.AppendLine("TORMETO.Hub.Core Log");
            sb.AppendLine();
            sb.AppendLine("イメージパス: " + proc.MainModule.FileName);
            sb.AppendLine("作業ディレクトリ: " + Directory.GetCurrentDirectory());
            sb.AppendLine("バージョン: " + (versionSettings?.PublicVersion ?? "?") + "-" + (versionSettings?.PublicRevision ?? "?") + " (Build." + (versionSettings?.PublicBuild ?? "?") + " Patch." + (versionSettings?.FormattedUpdatePatch ?? "?") + ")");
            sb.AppendLine($"プロセスID: {proc.Id}");
            sb.AppendLine("プロセス開始日時: " + proc.StartTime.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
            sb.AppendLine("コンソールセッション: " + (SystemInformation.TerminalServerSession ? $"ターミナル サービス セッション (セッションID:{proc.SessionId})" : "標準 (非ターミナル サービス) セッション"));
            sb.AppendLine();
            sb.AppendLine(new string('-', 60));
            writer.WriteLine(sb.ToString());

            m_TextWriter = writer;
            return m_TextWriter;
        }

        public void Error(string value)
        {
            // Writes only when Level is at least Error in LogLevel's ordering; the same rule holds
            // for Info and Debug below.
            if (Level < LogLevel.Error)
                return;
            var writer = GetWriter();
            writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff}\tError\t{value}");
            writer.Flush();
        }

        public void Error(Exception ex, string value = "")
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            if (Level < LogLevel.Error)
                return;

            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(value))
                sb.AppendLine(value.Trim());

            // Walks the inner-exception chain; the outermost entry has no indent, and each inner
            // one is indented four spaces and prefixed with in.
            for (int depth = 0; ex != null; depth++)
            {
                var space = depth > 0 ? "    " : string.Empty;

                sb.AppendLine($"{(depth > 0 ? space + "in " : "")}[{ex.GetType()}] {ex.Message}");

                // Status fields are added for three exception types; a WebException without an
                // HttpWebResponse prints (no response).
                if (ex is TormetoHubException tormetoEx)
                {
                    sb.AppendLine($"{space}HttpStatusCode = {(int)tormetoEx.StatusCode}, code = {tormetoEx.Code}, domain = {tormetoEx.Domain}, trace = {tormetoEx.Trace}");
                }
                else if (ex is WebException webEx)
                {
                    var webRes = webEx.Response as HttpWebResponse;
                    var httpStatus = webRes != null ? $"{(int)webRes.StatusCode}" : "(no response)";
                    sb.AppendLine($"{space}WebResponse.Status = {webEx.Status}, HttpStatusCode = {httpStatus}");
                }
                else if (ex is SocketException sockEx)
                {
                    sb.AppendLine($"{space}SocketErrorCode = {sockEx.SocketErrorCode}");
                }

                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    sb.AppendLine($"{space}StackTrace =");
                    // The multiline pattern replaces the leading whitespace of each stack-trace
                    // line with the indent, so inner traces line up under their headings.
                    sb.AppendLine(s_rxHead.Replace(ex.StackTrace.Trim(), space));
                }
                sb.AppendLine();
                ex = ex.InnerException;
            }

            var writer = GetWriter();
            writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo) + "\tError\t" + sb.ToString());
            writer.Flush();
        }

        public void Info(string value, bool force = false)
        {
            // force writes the line whatever the Level is.
            if (Level < LogLevel.Info && !force)
                return;

            GetWriter().WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo) + "\tInfo\t" + (value ?? string.Empty));
        }

        public void Debug(string value = null)
        {
            if (Level < LogLevel.Debug)
                return;

            if (value == null)
            {
                // Frame 1 skips Debug itself, so with no text given the caller's method is named.
                var method = new StackTrace(1, false).GetFrame(0).GetMethod();
                var typeName = string.Empty;
                var methodName = string.Empty;

                // A declaring type named like N.Outer+<Run>x yields Outer.Run, the enclosing class
                // and method, instead of the nested type's own name; any other type uses its Name
                // and the method's Name.
                var match = Regex.Match(method.DeclaringType.FullName, @"^(?<namespace>.*?)\.(?<class>[^\.]+)\+<(?<method>.*?)>", RegexOptions.Compiled);
                if (match.Success)
                {
                    typeName = match.Groups["class"].Value;
                    methodName = match.Groups["method"].Value;
                }
                else
                {
                    typeName = method.DeclaringType.Name;
                    methodName = method.Name;
                }

                value = typeName + "." + methodName;
            }

            GetWriter().WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo) + "\tDebug" + "\t" + value);
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            m_TextWriter?.Dispose();
            m_TextWriter = null;
        }

        private TextWriter m_TextWriter = null;

        private static readonly Regex s_rxHead = new Regex(@"^\s*", RegexOptions.Multiline | RegexOptions.Compiled);

    }

}
