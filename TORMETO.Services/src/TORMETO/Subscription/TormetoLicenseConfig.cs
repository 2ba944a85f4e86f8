/*
 * Keeps every activated-product record of one installation in a single encrypted JSON file, keyed
 * by AppAlias. Load and Exists read, decrypt and deserialize the whole file and take the first
 * entry with a matching alias. Save reads the whole list, replaces the entries with the same alias
 * and rewrites the file. IntDate values are stored as plain integers through the nested converter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TORMETO.BaseFramework;

namespace TORMETO.Subscription
{
    /// <summary>
    /// アプリケーションデータの「@{OriginalAppAlias}」フォルダーにある、暗号化されたライセンス設定ファイルを読み書きします。
    /// ファイルには AppAlias ごとのアクティベート済み製品情報を保持します。
    /// </summary>
    public class TormetoLicenseConfig : ITormetoLicenseConfig
    {
        private const string FileName = "TORMETO.License.config";
        /// <summary>
        /// One shared instance, given to both serialize and deserialize so that dates round-trip as
        /// integers.
        /// </summary>
        private static readonly JsonConverter s_IntDateConverter = new IntDateConverter();
        private readonly string m_FilePath;

        /// <summary>
        /// 指定したパラメータで <see cref="TormetoLicenseConfig"/> クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="originalAppAlias">インストール時の OriginalAppAlias</param>
        public TormetoLicenseConfig(string appId, string originalAppAlias)
        {
            // Empty strings are rejected with ArgumentNullException just like null.
            if (String.IsNullOrEmpty(appId)) throw new ArgumentNullException(nameof(appId));
            if (String.IsNullOrEmpty(originalAppAlias)) throw new ArgumentNullException(nameof(originalAppAlias));

            // For originalAppAlias "ABC" the file is "@ABC\TORMETO.License.config" under the
            // folder Tool.GetUserAppDataPath returns for appId and CommonApplicationData.
            m_FilePath = Path.Combine(Tool.GetUserAppDataPath(appId, Environment.SpecialFolder.CommonApplicationData), "@" + originalAppAlias, FileName);
        }

        /// <summary>指定した AppAlias のライセンス設定が存在するかどうかを返します。</summary>
        public bool Exists(string appAlias) => this.Load(appAlias) != null;

        /// <summary>指定した AppAlias のアクティベート済み製品情報を読み込みます。見つからない場合は null を返します。</summary>
        public ActivationProduct Load(string appAlias) => this.LoadAll().FirstOrDefault(x => x.AppAlias == appAlias);

        /// <summary>アクティベート済み製品情報を、その <see cref="ActivationProduct.AppAlias"/> の設定として保存します。</summary>
        public void Save(ActivationProduct product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            // AppAlias is the key for replacing entries, so a record without it cannot be saved.
            if (String.IsNullOrEmpty(product.AppAlias)) throw new ArgumentException("保存するアクティベート済み製品情報の AppAlias が設定されていません。", nameof(product));

            var products = this.LoadAll();
            // Every entry with the same alias is removed, so duplicates collapse to one.
            products.RemoveAll(x => x.AppAlias == product.AppAlias);
            // The saved record is appended at the end, so its position in the file can change.
            products.Add(product);
            // Creates the "@alias" folder on the first save; an existing folder is not an error.
            Directory.CreateDirectory(Path.GetDirectoryName(m_FilePath));
            // The whole list is serialized, encrypted and written over the previous file.
            File.WriteAllText(m_FilePath, CryptManager.EncryptTripleDES(JsonConvert.SerializeObject(products, s_IntDateConverter)));
        }

        private List<ActivationProduct> LoadAll()
        {
            // A missing file reads as an empty list, so Load returns null, Exists returns false
            // and Save starts a new file.
            if (!File.Exists(m_FilePath)) return new List<ActivationProduct>();

            // Decryption or JSON errors are not caught here and reach the caller of Load, Exists
            // or Save.
            return JsonConvert.DeserializeObject<List<ActivationProduct>>(CryptManager.DecryptTripleDES(File.ReadAllText(m_FilePath)), s_IntDateConverter);
        }

        /// <summary><see cref="IntDate"/> を yyyyMMdd の数値として読み書きします。</summary>
        private class IntDateConverter : JsonConverter<IntDate>
        {
            public override void WriteJson(JsonWriter writer, IntDate value, JsonSerializer serializer) => writer.WriteValue((int)value);

            /// <summary>
            /// Json.NET reports integers as long, hence Convert.ToInt32; a JSON null becomes new
            /// IntDate(0).
            /// </summary>
            public override IntDate ReadJson(JsonReader reader, Type objectType, IntDate existingValue, bool hasExistingValue, JsonSerializer serializer)
                => new IntDate(Convert.ToInt32(reader.Value));
        }
    }
}
