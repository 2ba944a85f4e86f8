/*
 * Packs an add-in's folder into a ZIP file, and unpacks such a ZIP into a folder, overwriting
 * files already there. The add-in id appears only in error messages.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アドインのスクリプト定義パッケージ（ZIP）を作成、展開します。
    /// </summary>
    public class AddinZipPackage
    {
        private readonly string m_AddinId;

        /// <summary>
        /// アドインの識別IDを指定します。
        /// </summary>
        public AddinZipPackage(string addinId)
        {
            m_AddinId = addinId;
        }

        /// <summary>
        /// フォルダーの中身を ZIP ファイルにします。
        /// </summary>
        public void Compress(string sourceDirectory, string zipFile)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                throw new TormetoFileIOException($"アドイン [{m_AddinId}] のフォルダー [{sourceDirectory}] がありません。", null);
            }
            // CreateFromDirectory fails if the target file exists, so any old package is removed
            // first. Deleting a file that does not exist does not throw.
            File.Delete(zipFile);
            ZipFile.CreateFromDirectory(sourceDirectory, zipFile);
        }

        /// <summary>
        /// ZIP ファイルをフォルダーに展開します。既にあるファイルは上書きします。
        /// </summary>
        public void Decompress(string zipFile, string destinationDirectory)
        {
            // The trailing separator makes the prefix check below match only paths inside the
            // folder. Without it, C:\out2 would match the root C:\out.
            var root = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zipFile))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // An entry like ../x.txt with root C:\out\ resolves to C:\x.txt, fails this
                    // check and stops the extraction with an exception.
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new TormetoFileIOException($"アドイン [{m_AddinId}] のパッケージに展開先の外を指すファイル [{entry.FullName}] があります。", null);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Entries with an empty Name are folder entries, so creating their directory
                    // above is all they need.
                    if (entry.Name.Length != 0)
                    {
                        entry.ExtractToFile(path, true);
                    }
                }
            }
        }
    }
}
