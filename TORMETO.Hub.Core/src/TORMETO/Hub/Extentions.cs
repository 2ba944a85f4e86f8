/*
 * Extension helpers used across the hub. There are fluent header and cookie setters that add to
 * the request message they are given and return it, so calls can be chained. There are helpers for
 * reading JSON and for Json.NET tokens, and helpers that marshal work onto the UI thread of a
 * WinForms control. Further helpers wait on an HttpListener with cancellation, bring a form to the
 * front through the Win32 SetWindowPos call, and join exception messages into one string. The
 * methods do not depend on each other; only ActivateToFront uses the window-handle constants and
 * the flag enum. WithCookie is needed because the HttpClientService handlers turn automatic
 * cookies off, so cookies have to be written into the request header.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace TORMETO.Hub
{

    static class Extentions
    {

        /// <summary>
        /// Flags for SetWindowPos; DRAWFRAME and FRAMECHANGED share one value, as do NOOWNERZORDER
        /// and NOREPOSITION, so each pair is two names for the same bit.
        /// </summary>
        [Flags]
        private enum SetWindowPosFlags : uint
        {
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            NOREDRAW = 0x0008,
            NOACTIVATE = 0x0010,
            DRAWFRAME = 0x0020,
            FRAMECHANGED = 0x0020,
            SHOWWINDOW = 0x0040,
            HIDEWINDOW = 0x0080,
            NOCOPYBITS = 0x0100,
            NOOWNERZORDER = 0x0200,
            NOREPOSITION = 0x0200,
            NOSENDCHANGING = 0x0400,
            DEFERERASE = 0x2000,
            ASYNCWINDOWPOS = 0x4000
        }

        /// <summary>
        /// Special insert-after handles for SetWindowPos: -1 places the window among always-on-top
        /// windows, and -2 places it above all windows that are not topmost.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);


        /// <summary>
        /// HTTP リクエストヘッダを追加設定した新しい要求メッセージを作成します。
        /// </summary>
        /// <param name="message">要求メッセージ</param>
        /// <param name="name">ヘッダ名</param>
        /// <param name="value">(ヘッダ値</param>
        /// <param name="ignoreNullOrEmpty">nullが指定された場合に無視するならば true</param>
        /// <returns></returns>
        public static HttpRequestMessage WithHeader(this HttpRequestMessage message, string name, string value, bool ignoreNullOrEmpty = false)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // A null or empty value is skipped only when the caller opts in; otherwise it goes to
            // Headers.Add unchanged.
            if (string.IsNullOrEmpty(value) && ignoreNullOrEmpty)
                return message;

            message.Headers.Add(name, value);
            return message;
        }

        public static HttpRequestMessage WithHeader(this HttpRequestMessage message, string name, IEnumerable<string> values)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            message.Headers.Add(name, values);
            return message;
        }

        public static HttpRequestMessage WithHeaders(this HttpRequestMessage message, IEnumerable<KeyValuePair<string, string>> headers)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // A null header list counts as empty and returns the message unchanged.
            if (headers != null)
                foreach (var i in headers)
                    message.Headers.Add(i.Key, i.Value);

            return message;
        }

        /// <summary>
        /// Cookie を追加設定した新しい要求メッセージを作成します。
        /// </summary>
        /// <param name="message">要求メッセージ</param>
        /// <param name="cookieContainer">Cookie コンテナ</param>
        /// <returns></returns>
        public static HttpRequestMessage WithCookie(this HttpRequestMessage message, CookieContainer cookieContainer)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            if (cookieContainer == null)
                throw new ArgumentNullException(nameof(cookieContainer));

            // Only cookies the container matches to this request's URI are used, joined as
            // name=value pairs, e.g. cookies a=1 and b=2 give a=1; b=2. With no matching cookie
            // the header is still added, with an empty value.
            var cookieHeader = string.Join("; ", cookieContainer
                .GetCookies(message.RequestUri)
                .Cast<Cookie>()
                .Select(cookie => cookie.Name + "=" + cookie.Value));
            message.Headers.Add("Cookie", cookieHeader);
            return message;
        }


        /// <summary>
        /// Json としてコンテンツを読み取ります。
        /// </summary>
        /// <param name="content">コンテンツ</param>
        /// <returns></returns>
        public static async Task<JToken> ReadAsJsonAsync(this HttpContent content)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            // MediaType holds only the type without parameters, so application/json; charset=utf-8
            // passes; any other type, or no Content-Type at all, throws before the body is read.
            if (content.Headers.ContentType?.MediaType != "application/json")
                throw new TormetoHubException("Content-Type は application/json ではありません。");

            string json = await content.ReadAsStringAsync().ConfigureAwait(false);
            return JToken.Parse(json);
        }



        /// <summary>
        /// A control can be marshalled to only after its window handle exists; a form must also be
        /// visible, while any other control needs just the handle.
        /// </summary>
        private static bool CanInvoke(this Control control)
        {
            if (control == null || !control.IsHandleCreated)
                return false;
            if (control is Form)
                return control.Visible;
            return true;
        }

        public static void Run(this Control control, Action action)
        {
            // Invokes synchronously on the UI thread only when called from another thread; on the
            // UI thread, or when the control cannot be invoked, the action runs inline on the
            // caller's thread.
            if (CanInvoke(control) && control?.InvokeRequired == true)
                control.Invoke(action);
            else
                action();
        }

        public static Task RunAsync(this Control control, Action action)
        {
            // BeginInvoke queues the delegate even when the caller is already on the UI thread,
            // and FromAsync turns its completion into a Task. When the control cannot be invoked,
            // the work goes to the thread pool instead and so runs off the UI thread.
            if (CanInvoke(control))
                return Task.Factory.FromAsync(control.BeginInvoke(action), ar => control.EndInvoke(ar));
            return Task.Run(action);
        }

        public static TResult Run<TResult>(this Control control, Func<TResult> func)
        {
            if (CanInvoke(control) && control?.InvokeRequired == true)
                return (TResult)control.Invoke(func);
            return func();
        }

        public static Task<TResult> RunAsync<TResult>(this Control control, Func<TResult> func)
        {
            // Works like the Action overload; EndInvoke returns the delegate's result as object,
            // which is cast back to TResult.
            if (CanInvoke(control))
                return Task.Factory.FromAsync(control.BeginInvoke(func), ar => (TResult)control.EndInvoke(ar));
            return Task.Run(func);
        }

        public static async Task<HttpListenerContext> GetContextAsync(this HttpListener listener, CancellationToken cancellationToken)
        {
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));

            try
            {
                // The accept task is raced against a completion source that the token's callback
                // completes. Disposing the registration after the wait keeps that callback from
                // firing later.
                var contextTask = listener.GetContextAsync();
                var cancelSource = new TaskCompletionSource<bool>();
                using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), cancelSource))
                {
                    // If the token side wins the race, cancellation is reported; the accept task
                    // itself is left pending on the listener.
                    if (contextTask != await Task.WhenAny(contextTask, cancelSource.Task).ConfigureAwait(false))
                        throw new OperationCanceledException(cancellationToken);
                }
                // The accept task has already completed here, so awaiting it yields its context or
                // rethrows its exception.
                return await contextTask.ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static bool ActivateToFront(this Control control)
        {
            var form = control?.FindForm();
            if (form == null)
                return false;
            form.Activate();
            // Setting the form topmost and then immediately not topmost lifts it above other
            // windows without leaving it always on top. NOMOVE and NOSIZE make the zero position
            // and size arguments ignored.
            SetWindowPos(form.Handle, HWND_TOPMOST, 0, 0, 0, 0, SetWindowPosFlags.NOMOVE | SetWindowPosFlags.NOSIZE);
            SetWindowPos(form.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SetWindowPosFlags.NOMOVE | SetWindowPosFlags.NOSIZE);
            return true;
        }


        /// <summary>
        /// 例外のメッセージの再帰的に結合する。
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="depth">1 以上かつ 10 以下を指定する。</param>
        /// <returns></returns>
        public static string ExpandMessage(this Exception exception, int depth = 1, string separator = "\n")
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));
            var sb = new System.Text.StringBuilder();
            // A depth of 0 means no limit; otherwise indices 0 through depth are taken, so the
            // default of 1 yields the exception and its first inner exception. Each message is
            // followed by a line break and then the separator, so with the default every message
            // ends in two line breaks.
            for (int i = 0; exception != null && (depth == 0 || i <= depth); exception = exception.InnerException, i++)
            {
                sb.AppendLine(exception.Message);
                sb.Append(separator);
            }
            return sb.ToString();
        }


        /// <summary>
        /// このトークンのフィールドに含まれるデータで、指定された型の新しいインスタンスを初期化します。
        /// </summary>
        /// <typeparam name="T">目的のオブジェクトの型</typeparam>
        /// <param name="token">このインスタンスの取得元となったトークン</param>
        /// <returns></returns>
        public static T DeserializeObject<T>(this JToken token)
        {
            if (token == null)
                return default(T);
            // The token is turned back into JSON text and deserialized; a null token yields
            // default(T) without calling Json.NET.
            return JsonConvert.DeserializeObject<T>(token.ToString());
        }

        /// <summary>
        /// JSON オブジェクトの子を名前で取得し、無いか型が違う場合は defaultValue（null なら空のオブジェクト）を追加して返します。
        /// </summary>
        /// <typeparam name="T">子の型。</typeparam>
        /// <param name="token">親の JSON オブジェクト。</param>
        /// <param name="name">子の名前。</param>
        /// <param name="defaultValue">無い場合に追加する値。</param>
        /// <returns>親に格納されている子。</returns>
        public static T Property<T>(this JToken token, string name, T defaultValue) where T : JToken
        {
            // A child that exists with another type is overwritten. For example, on {"a":1},
            // asking for a JObject named a with a null default replaces 1 with an empty object and
            // returns that object.
            if (token[name] is T value)
                return value;

            token[name] = (JToken)defaultValue ?? new JObject();
            return (T)token[name];
        }

    }

}
