/*
 * Helpers for WPF windows: reading a file's first line and checking it against a CSV record type's
 * header, opening a file with its associated program, and removing a window's maximize button
 * through user32 calls. HasCsvHeader builds on ReadTopLine, and ShellOpenFile falls back to
 * ShellOpenAs_RunDLL when the shell reports no associated program, showing other errors in a
 * dialog owned by the given window.
 */
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using Ookii.Dialogs.Wpf;
using TORMETO.BaseFramework;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace EDocConvert
{
    public static class Tools
    {
        /// <summary>
        /// Index of the window style value and its maximize-button bit, used by HideMaximizeBox.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// 先頭行を取得する
        /// </summary>
        public static string ReadTopLine(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentException($"{nameof(fileName)} を NULL または空にすることはできません。", nameof(fileName));

            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing; the reader detects the encoding from a byte order mark, and an empty
            // file yields null.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs, true))
            {
                return reader.ReadLine();
            }
        }

        /// <summary>
        /// CSVのヘッダーを検証する。
        /// </summary>
        public static bool HasCsvHeader<T>(string fileName) where T : class
        {
            // A null first line becomes an empty string, so Read fails and the method returns
            // false.
            var parser = new CsvParser(new StringReader(ReadTopLine(fileName) ?? string.Empty), System.Globalization.CultureInfo.InvariantCulture, false);
            if (!parser.Read()) return false;
            var fields = string.Join(",", parser.Record.Select(f => f.Trim()));

            // The expected header is the Name of each public property carrying both Index and
            // Name, ordered by Index. Example: Index 0 "A" and Index 1 "B" give "A,B"; a top line
            // " A , B ,C" trims to "A,B,C", which starts with it, so true. With no such property
            // the expected text is empty and any readable line passes.
            var fieldSequential = string.Join(",",
                typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty)
                .Select(prop => new { prop, index = prop.GetCustomAttribute<IndexAttribute>()?.Index, name = prop.GetCustomAttribute<NameAttribute>()?.Names.FirstOrDefault() })
                .Where(a => a.index.HasValue && a.name != null)
                .OrderBy(a => a.index)
                .Select(a => a.name));

            return fields.StartsWith(fieldSequential);
        }

        /// <summary>
        /// ファイルをシェル起動する。
        /// </summary>
        public static void ShellOpenFile(Window owner, string fileName)
        {
            try
            {
                // The working directory is the file's folder; Win32 failures are handled below,
                // while other exceptions reach the caller.
                var info = new ProcessStartInfo(fileName) { Verb = "open", WorkingDirectory = Path.GetDirectoryName(fileName) };
                Process.Start(info);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // 外部プロセスに関連付けられているプログラムがないというエラーの場合は、「プログラムから開く」を起動する。
                if (e.NativeErrorCode == 1155)
                {
                    ShellOpenAs_RunDLL(owner, fileName);
                }
                else
                {
                    TaskDialogWrapper.ShowMessageBox(owner, e.Message, "エラー", TaskDialogIcon.Error, null);
                }
            }
        }

        /// <summary>
        /// ファイルを起動する（ファイルの関連付けが無い場合は、「プログラムから開く」でファイルを起動する。）  
        /// </summary>
        private static bool ShellOpenAs_RunDLL(Window owner, string fileName)
        {
            try
            {
                // Any failure here, including a missing registry key, is shown in the dialog and
                // returns false.
                using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Unknown\shell\openas\command", false))
                {
                    //既定値からコマンドラインを取得する
                    var command = key.GetValue(null) as string;
                    if (string.IsNullOrEmpty(command)) return false;

                    //実行ファイルと引数に分けて%1を置換する（コマンド シェルを通さないので、ファイル名の記号はそのまま渡る）
                    command = Environment.ExpandEnvironmentVariables(command).Trim();
                    // The program ends at the closing quote when the command starts with one, else
                    // at the first space. Example: "\"a b.exe\" /x %1" gives end 9, program a
                    // b.exe and arguments "/x %1". With no space, or an unclosed quote where
                    // IndexOf gives -1 and end becomes 0, the whole command is the program.
                    var end = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                    if (end <= 0) end = command.Length;

                    //起動する
                    var info = new ProcessStartInfo(
                        command.Substring(0, end).Trim('"'),
                        command.Substring(end).Trim().Replace("%1", fileName))
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                    };

                    Process.Start(info);
                    return true;
                }
            }
            catch (Exception e)
            {
                TaskDialogWrapper.ShowMessageBox(owner, e.Message, "エラー", TaskDialogIcon.Error, null);
                return false;
            }
        }

        public static void HideMaximizeBox(IntPtr handle)
        {
            var style = GetWindowLong(handle, GWL_STYLE);
            // Clears only the maximize-box bit and keeps every other style bit.
            SetWindowLong(handle, GWL_STYLE, style & (~WS_MAXIMIZEBOX));
        }
    }
}
