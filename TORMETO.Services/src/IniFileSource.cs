using System.IO;
using System.Text;
using TORMETO.BaseFramework.PInvoke;

namespace TORMETO.Services
{
    /// <summary>
    /// Ini ファイルの設定を制御するクラスです。
    /// CSV連携時はStaticで呼び出すが他、マルチスレッドで動作するため呼出し側での他スレッドの考慮は不要です。
    /// </summary>
    public class IniFileSource
    {
        #region - Field -

        private readonly string m_IniFilePath;

        #endregion

        #region - Constructor -

        /// <summary>
        /// Leaves the path null: Exists then returns false and SetString throws
        /// DirectoryNotFoundException.
        /// </summary>
        internal IniFileSource()
        {
        }

        /// <summary>
        /// Ini ファイルのコンストラクタです。
        /// </summary>
        /// <param name="path">Ini ファイルのファイルパス。</param>
        public IniFileSource(string path)
        {
            m_IniFilePath = path;
        }

        #endregion

        #region - Public Methods -

        /// <summary>
        /// 指定された INI ファイルから指定されたキーの値を返します。
        /// </summary>
        /// <param name="section">セクション（角括弧で囲まれた識別子）。</param>
        /// <param name="key">値を取得するエントリの 1 つ。</param>
        /// <param name="defaultValue">指定されたキーまたはセクションが見つからないときに返される既定の値。</param>
        /// <returns></returns>
        public virtual string GetString(string section, string key, string defaultValue)
        {
            // Holds 2048 characters, so longer values come back cut short rather than failing.
            StringBuilder sb = new StringBuilder(2048);
            Win32Native.GetPrivateProfileString(section, key, defaultValue, sb, (uint)sb.Capacity, m_IniFilePath);

            // A missing section or key yields defaultValue.
            return sb.ToString();
        }

        /// <summary>
        /// INI ファイルの特定のキーの値を更新を行います。
        /// </summary>
        /// <param name="section">セクション名。</param>
        /// <param name="key">データを書き込むキー。</param>
        /// <param name="value">キーに書き込むデータ。</param>
        public void SetString(string section, string key, string value)
        {
            // Only the directory must exist; the INI file itself may be absent. A path with no
            // directory part also throws here.
            if (!Directory.Exists(Path.GetDirectoryName(m_IniFilePath)))
            {
                // ディレクトリが存在しない場合は書き込まずに例外とする
                throw new DirectoryNotFoundException();
            }

            Win32Native.WritePrivateProfileString(section, key, value, m_IniFilePath);
        }

        /// <summary>
        /// Ini ファイルが存在するかを判定します。
        /// </summary>
        /// <returns></returns>
        public virtual bool Exists()
        {
            return File.Exists(m_IniFilePath);
        }

        #endregion
    }
}
