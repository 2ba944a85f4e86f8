/*
 * Reads and writes INI files through the Windows private profile functions in kernel32, using one
 * file path fixed at construction. ReadSection parses a whole section into a dictionary,
 * ReadString fetches one value, and WriteString and DeleteKey change a single key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Configuration
{
    public class IniFile
    {
        /// <summary>INIファイルの指定セクションの指定キー値を書き込む。</summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名</param>
        /// <param name="val">設定する値</param>
        /// <param name="filePath">INIファイル名</param>
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>INIファイルの指定セクションの指定キー値を読み取る。</summary>
        /// <param name="section">セクション名</param>
        /// <param name="key">キー名(nullを指定すると書くセクション内の全てのキー名の配列)</param>
        /// <param name="def">取得できない場合の既定値</param>
        /// <param name="retVal">読み取った（セクション名あるいは指定キー）の値を格納するバッファ</param>
        /// <param name="size">取得文字列サイズ</param>
        /// <param name="filePath">INIファイル名</param>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSection")]
        private static extern int GetPrivateProfileSection(
            string lpAppName, // セクション名
            byte[] lpszReturnBuffer, // データ受け取り用バッファ
            int nSize, // データ受け取り用バッファのサイズ
            string lpFileName // ini ファイル名
        );

        public IniFile(string fileName)
        {
            // Empty names are rejected too, although the exception thrown is
            // ArgumentNullException.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            this.FileName = fileName;
        }

        public string FileName { get; }

        public IDictionary<string, string> ReadSection(string section)
        {
            var ret = new Dictionary<string, string>();
            const int BufferSize = 1024 * 1024; // 1MB
            var bytes = new byte[BufferSize];
            GetPrivateProfileSection(section, bytes, BufferSize, this.FileName);
            var data = Encoding.Default.GetString(bytes); // GetPrivateProfileSectionA は ANSI コード ページのバイト列を返す
            // The buffer holds NUL-separated "key=value" lines followed by unused zero bytes.
            // Trimming the NULs first drops that tail, so a missing or empty section gives a
            // single empty entry, which the key check discards.
            foreach (var entry in data.Trim('\0').Split('\0'))
            {
                // Splits only on the first '=', so "Path=a=b" gives key Path and value "a=b"; a
                // line without '=' gets an empty value.
                var parts = entry.Split(new[] { '=' }, 2);
                var key = parts.ElementAtOrDefault(0) ?? string.Empty;
                var value = parts.ElementAtOrDefault(1) ?? string.Empty;
                if (!string.IsNullOrEmpty(key))
                {
                    // A repeated key keeps its last value.
                    ret[key] = value;
                }
            }
            return ret;
        }

        public string ReadString(string section, string key)
        {
            const int BufferSize = 1024 * 1024; // 1MB
            var sb = new StringBuilder(BufferSize);
            // With a null default, a missing key yields an empty string; the returned character
            // count is not checked.
            GetPrivateProfileString(section, key, null, sb, BufferSize, this.FileName);
            return sb.ToString();
        }

        public bool WriteString(string section, string key, string value)
        {
            // The API returns nonzero on success, which becomes true.
            return WritePrivateProfileString(section, key, value, this.FileName) > 0;
        }

        public void DeleteKey(string section, string key)
        {
            // Passing a null value makes WritePrivateProfileString remove the key; a failure is
            // not reported to the caller.
            WritePrivateProfileString(section, key, null, this.FileName);
        }
    }
}
