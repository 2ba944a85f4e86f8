/*
 * Declares P/Invoke signatures for reading and writing INI profile values in kernel32 and for hook
 * chaining, hook removal and message posting in user32. It adds a managed helper that finds a
 * process's main window. The MSG struct reproduces the Win32 message layout with sequential fields
 * so it can be marshaled directly.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TORMETO.BaseFramework.PInvoke
{
    /// <summary>
    /// Win32 API（kernel32、user32）の呼び出しです。
    /// </summary>
    public static class Win32Native
    {
        /// <summary>
        /// フック プロシージャがメッセージを処理すべきことを示すコード。
        /// </summary>
        public const int HC_ACTION = 0;

        /// <summary>
        /// ウィンドウ メッセージ。
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            /// <summary>
            /// Field order and types must match the native MSG for marshaling to work; the handle,
            /// wParam and lParam are IntPtr, so their size follows the process bitness.
            /// </summary>
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam;
            public IntPtr lParam;
            public int time;
            /// <summary>
            /// The native POINT is split into two int fields, which gives the same sequential
            /// layout.
            /// </summary>
            public int ptX;
            public int ptY;
        }

        /// <summary>
        /// INI ファイルから値を読み取ります。
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// INI ファイルに値を書き込みます。
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// フック プロシージャを解除します。
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        /// <summary>
        /// 次のフック プロシージャを呼び出します。
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// ウィンドウにメッセージを送り、処理を待たずに戻ります。
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// プロセスのメイン ウィンドウのハンドルを取得します。終了しているか、ウィンドウが無い場合は <see cref="IntPtr.Zero"/>。
        /// </summary>
        /// <param name="process">プロセス。</param>
        public static IntPtr GetProcessWindowHandle(Process process)
        {
            // Refresh clears cached process data, so HasExited and MainWindowHandle reflect the
            // current state and not values cached by an earlier read.
            process.Refresh();
            // An exited process yields IntPtr.Zero; a live process with no main window also yields
            // zero through MainWindowHandle.
            return process.HasExited ? IntPtr.Zero : process.MainWindowHandle;
        }
    }
}
