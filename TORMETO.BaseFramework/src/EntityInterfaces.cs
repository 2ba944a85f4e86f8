/*
 * Declares the contracts that business entities implement: self-validation with a message, a
 * display name for master entities, a single string key, an update timestamp and a composite key.
 * It also defines MultipleKey, which holds up to three string key parts. IMasterStringId and
 * IEntityUpdateTime both extend IMasterEntity, so any implementer must also supply DisplayEntity.
 */
using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 検証できるビジネスエンティティのインターフェイスです。
    /// </summary>
    public interface IBusinessEntityBase
    {
        /// <summary>検証を行います。</summary>
        bool Validate();

        /// <summary>検証エラーの説明を取得します。</summary>
        string GetInvalidMessage();
    }

    /// <summary>
    /// マスターエンティティのインターフェイスです。
    /// </summary>
    public interface IMasterEntity
    {
        /// <summary>表示用のエンティティ名</summary>
        string DisplayEntity { get; }
    }

    /// <summary>
    /// 単一の文字列キーを持つマスターエンティティのインターフェイスです。
    /// </summary>
    public interface IMasterStringId : IMasterEntity
    {
        /// <summary>単一のキー</summary>
        string Id { get; set; }
    }

    /// <summary>
    /// 更新日時を持つエンティティのインターフェイスです。
    /// </summary>
    public interface IEntityUpdateTime : IMasterEntity
    {
        /// <summary>更新日時</summary>
        DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// 複数主キーを持つエンティティのインターフェイスです。
    /// </summary>
    public interface IEntityMultipleKey
    {
        /// <summary>複数主キー</summary>
        MultipleKey MultipleKey { get; set; }
    }

    /// <summary>
    /// 複数の文字列からなる主キーです。
    /// </summary>
    [Serializable]
    public class MultipleKey
    {
        /// <summary>
        /// 二つのキーからなる主キーを作成します。
        /// </summary>
        public MultipleKey(string key1, string key2)
            : this(key1, key2, null)
        {
        }

        /// <summary>
        /// 三つのキーからなる主キーを作成します。
        /// </summary>
        public MultipleKey(string key1, string key2, string key3)
        {
            // The two-key constructor chains here with key3 null, so a null StringKey3 marks a
            // two-part key. No part is checked for null or empty, and the properties are get-only,
            // so a key cannot change after it is built.
            StringKey1 = key1;
            StringKey2 = key2;
            StringKey3 = key3;
        }

        /// <summary>第1キー</summary>
        public string StringKey1 { get; }

        /// <summary>第2キー</summary>
        public string StringKey2 { get; }

        /// <summary>第3キー</summary>
        public string StringKey3 { get; }
    }
}
