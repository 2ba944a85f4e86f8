/*
 * Packs an addin's script definition folder into a zip, carries the bytes with their size and
 * SHA-1 hash, and unpacks them elsewhere after checking both. MakePackage zips ScriptPackagePath
 * into a temporary file in a work directory and fills ScriptPackage, PackageSize and PackageHash.
 * DeployPackage writes ScriptPackage into ScriptPackagePath, checks size and hash, and extracts
 * only when both match. MatchPackage compares size and hash with a successful deploy record. Both
 * packaging methods delete their temporary zip in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TORMETO.BaseFramework
{
    [Serializable]
    public class BECommonAddinScript : BusinessEntityBase, IBusinessEntityBase
    {
        public const int PackageHashLength = 40;
        /// <summary>
        /// アドインの識別ID
        /// </summary>
        [ToStringParameter]
        public string AddinId { get; set; }

        /// <summary>
        /// アドインスクリプト定義パッケージのファイルサイズ
        /// </summary>
        public long PackageSize { get; set; }

        /// <summary>
        /// アドインスクリプト定義パッケージの SHA1ハッシュ値
        /// </summary>
        public string PackageHash { get; set; }

        /// <summary>
        /// アドインスクリプト定義のZIP
        /// </summary>
        public byte[] ScriptPackage { get; set; }

        [ToStringParameter]
        public string ScriptPackagePath { get; set; }

        /// <summary>
        /// True when either the package bytes are loaded or a source path is set.
        /// </summary>
        public bool HasTableDefs
        {
            get
            {
                if (this.ScriptPackage != null)
                {
                    return true;
                }
                return !string.IsNullOrEmpty(this.ScriptPackagePath);
            }
        }

        /// <summary>
        /// ScriptPackagePath にある定義をテンポラリに固める
        /// ScriptPackage/PackageSize/PackageHash に反映
        /// </summary>
        /// <param name="workDirectory"></param>
        public void MakePackage(string workDirectory)
        {
            // The temporary zip is named after AddinId inside workDirectory. It is deleted in
            // finally even when compression or hashing fails.
            string packageFile = Path.Combine(workDirectory, this.AddinId + ".zip");
            try
            {
                Tool.ActionWithAggregatedException(delegate
                {
                    AddinZipPackage compressor = new AddinZipPackage(this.AddinId);
                    compressor.Compress(ScriptPackagePath, packageFile);

                    // ScriptPackage
                    ScriptPackage = File.ReadAllBytes(packageFile);

                    // PackageSize
                    PackageSize = ScriptPackage.Length;

                    // PackageHash
                    using (FileStream reader = new FileStream(packageFile, FileMode.Open, FileAccess.Read))
                    using (SHA1Managed hasher = new SHA1Managed())
                    {
                        // The hash covers bytes 0 to PackageSize of the file just read, the same
                        // range that DeployPackage checks.
                        PackageHash = StringTool.ConvertToHash(hasher, reader, 0, PackageSize);
                    }
                });
            }
            catch (TormetoFileIOException)
            {
                throw;
            }
            finally
            {
                File.Delete(packageFile);
            }
        }

        /// <summary>
        /// ScriptPackage の内容をテンポラリにしてから解凍する
        /// </summary>
        /// <returns>内容が正しいか</returns>
        public bool DeployPackage()
        {
            bool deployValid = true;

            // Here ScriptPackagePath is the destination: the zip is written into it and extracted
            // into it.
            string packageFile = Path.Combine(ScriptPackagePath, this.AddinId + ".zip");
            try
            {
                Tool.ActionWithAggregatedException(delegate
                {
                    File.WriteAllBytes(packageFile, ScriptPackage);
                    using (FileStream reader = new FileStream(packageFile, FileMode.Open, FileAccess.Read))
                    {
                        // 受領したパッケージサイズと計算後のサイズを比較
                        if (reader.Length != PackageSize)
                        {
                            // A length that differs from the received PackageSize marks the
                            // package invalid. The return leaves only the delegate, so the zip is
                            // not extracted.
                            deployValid = false;
                            return;
                        }


                        // 受領したハッシュ値と計算後のハッシュ値を比較
                        using (SHA1Managed hasher = new SHA1Managed())
                        {
                            // The hash is taken from the same open stream, starting at offset 0,
                            // and compared with the received PackageHash.
                            if (StringTool.ConvertToHash(hasher, reader, 0, PackageSize) != PackageHash)
                            {
                                deployValid = false;
                                return;
                            }
                        }
                    }

                    // Reached only when size and hash both match.
                    AddinZipPackage compressor = new AddinZipPackage(this.AddinId);
                    compressor.Decompress(packageFile, ScriptPackagePath);
                });
            }
            catch (TormetoFileIOException)
            {
                throw;
            }
            finally
            {
                // The zip is removed whether extraction ran, was skipped or failed. Extracted
                // files remain.
                File.Delete(packageFile);
            }

            return deployValid;
        }

        /// <summary>
        /// アドインスクリプト定義パッケージと組み込み済み設定が一致したかどうかを判定する
        /// </summary>
        /// <returns></returns>
        public bool MatchPackage(AddinDeployItem deployItem)
        {
            // Only a Successful record can match, and then size and hash must both be equal.
            if (deployItem == null || deployItem.DeployStatus != AddinDeployStatus.Successful)
            {
                return false;
            }
            if (this.PackageSize != deployItem.PackageSize)
            {
                return false;
            }
            if (this.PackageHash != deployItem.PackageHash)
            {
                return false;
            }
            return true;
        }

        #region IBusinessEntityBase メンバ

        /// <summary>
        /// Always true, so BECommonAddinInfo.Validate never rejects an addin because of its script.
        /// </summary>
        public bool Validate()
        {
            return true;
        }

        public string GetInvalidMessage()
        {
            return string.Empty;
        }
        #endregion
    }
}
