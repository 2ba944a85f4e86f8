/*
 * Reads the Version element of the version file next to the program and compares dotted version
 * strings. Exists and FromFile both build the path from the application base directory. FromFile
 * throws when the file is missing or has no Version element, so callers check Exists first.
 * Missing attributes become empty strings rather than null.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// プログラムのフォルダーにあるバージョン設定ファイル（TORMETO.Version.config）の内容です。
    /// </summary>
    /// <remarks>
    /// &lt;configuration&gt;&lt;Version PublicVersion="" PublicRevision="" PublicBuild="" UpdatePatch="" /&gt;&lt;/configuration&gt;
    /// </remarks>
    public class VersionSettings
    {
        /// <summary>
        /// バージョン設定ファイル名
        /// </summary>
        public const string FileName = "TORMETO.Version.config";

        /// <summary>公開バージョン</summary>
        public string PublicVersion { get; private set; }

        /// <summary>公開リビジョン</summary>
        public string PublicRevision { get; private set; }

        /// <summary>公開ビルド番号</summary>
        public string PublicBuild { get; private set; }

        /// <summary>更新パッチ番号</summary>
        public string UpdatePatch { get; private set; }

        /// <summary>
        /// 表示用の更新パッチ番号（数値は 2 桁）
        /// </summary>
        public string FormattedUpdatePatch
        {
            // A numeric patch is zero-padded to two digits, e.g. "3" becomes "03" and "12" stays
            // "12". Non-numeric text, including an empty string, is returned unchanged.
            get { return int.TryParse(UpdatePatch, out var patch) ? patch.ToString("00") : UpdatePatch; }
        }

        private static string FilePath
        {
            // Uses the AppDomain base directory rather than the current directory, so the result
            // does not depend on where the process was started from.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName); }
        }

        /// <summary>
        /// バージョン設定ファイルがあるかどうかを返します。
        /// </summary>
        public static bool Exists()
        {
            return File.Exists(FilePath);
        }

        /// <summary>
        /// バージョン設定ファイルを読み込みます。
        /// </summary>
        public static VersionSettings FromFile()
        {
            // XDocument.Load throws when the file is missing. A file whose root has no Version
            // child throws InvalidDataException instead of returning empty settings.
            var element = XDocument.Load(FilePath).Root?.Element("Version")
                ?? throw new InvalidDataException($"{FileName} に Version 要素がありません。");
            // Missing attributes read as empty strings, so none of the properties is null after
            // FromFile.
            string Read(string name) => (string)element.Attribute(name) ?? string.Empty;
            return new VersionSettings
            {
                PublicVersion = Read(nameof(PublicVersion)),
                PublicRevision = Read(nameof(PublicRevision)),
                PublicBuild = Read(nameof(PublicBuild)),
                UpdatePatch = Read(nameof(UpdatePatch)),
            };
        }

        /// <summary>
        /// "." 区切りのバージョン文字列を部分ごとに数値で比較します。
        /// </summary>
        /// <returns>x が小さければ負、等しければ 0、大きければ正</returns>
        public static int Compare(string x, string y)
        {
            var xs = (x ?? string.Empty).Split('.');
            var ys = (y ?? string.Empty).Split('.');
            // Missing trailing parts count as "0", so "1.2" and "1.2.0" compare equal.
            for (var i = 0; i < Math.Max(xs.Length, ys.Length); i++)
            {
                var a = i < xs.Length ? xs[i] : "0";
                var b = i < ys.Length ? ys[i] : "0";
                // Parts are compared as numbers when both parse, so "1.10" is greater than "1.9".
                // If either part is not a number, as in "1.2a" against "1.10", the two parts are
                // compared ordinally as text.
                var result = long.TryParse(a, out var na) && long.TryParse(b, out var nb) ? na.CompareTo(nb) : string.CompareOrdinal(a, b);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }
    }
}
