using System.Collections.Generic;

namespace EDocConvert.Models
{
    /// <summary>
    /// コンテンツ状態（ContentLink.ContentState）
    /// </summary>
    public enum ContentState
    {
        /// <summary>
        /// 実体なし（インポート対象外）
        /// </summary>
        None = 0,

        /// <summary>
        /// 実体あり
        /// </summary>
        Available = 1,
    }

    /// <summary>
    /// アクセス対象タイプ（Acl.UserOrGroupType）
    /// </summary>
    public enum UserOrGroupType
    {
        /// <summary>
        /// ユーザーグループ
        /// </summary>
        Group = 0,

        /// <summary>
        /// 領域ユーザー
        /// </summary>
        User = 1,
    }

    /// <summary>
    /// アクセスレベル（Acl.Level）
    /// </summary>
    public enum AccessControlLevel
    {
        /// <summary>
        /// 拒否
        /// </summary>
        Deny = 0,

        /// <summary>
        /// プレビュー
        /// </summary>
        Previewer = 1,

        /// <summary>
        /// 読者
        /// </summary>
        Reader = 2,

        /// <summary>
        /// 編集者
        /// </summary>
        Editor = 3,

        /// <summary>
        /// 所有者
        /// </summary>
        Owner = 4,
    }

    /// <summary>
    /// 入力項目
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}")]
    public class EDocXInputItem
    {
        /// <summary>
        /// 入力項目ID
        /// </summary>
        public int Id { get; set; }
    }

    /// <summary>
    /// フォルダ（ごみ箱の元の名前とインポートの選択状態を含む）
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, ParentId = {ParentId}, Name = {Name}, FullPath = {FullPath}, Trashed = {Trashed}, IsChecked = {IsChecked}")]
    public class EDocXFolderTr
    {
        /// <summary>
        /// フォルダID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 親フォルダID
        /// </summary>
        public int ParentId { get; set; }

        /// <summary>
        /// フォルダ名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 元フォルダ名（ごみ箱）
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        /// フルパス
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// フォルダごみ箱
        /// </summary>
        public bool Trashed { get; set; }

        /// <summary>
        /// インポート対象のチェック状態（null は子の一部だけがチェック）
        /// </summary>
        public bool? IsChecked { get; set; }

        /// <summary>
        /// ルートフォルダ（親を持たない、または自身を親とする）かどうか
        /// </summary>
        public bool IsRoot => ParentId == 0 || ParentId == Id;

        /// <summary>
        /// 親フォルダ
        /// </summary>
        public EDocXFolderTr Parent { get; set; }

        /// <summary>
        /// アクセス権一覧
        /// </summary>
        public EDocXAcl[] Acls { get; set; }

        /// <summary>
        /// 親フォルダのアクセス権を継承しているかどうか
        /// </summary>
        public bool InheritAcl { get; set; }
    }

    /// <summary>
    /// 領域ユーザー（Common_App_AreaUser）
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, UserId = {UserId}, NameCache = {NameCache}")]
    public class EDocXAreaUser
    {
        /// <summary>
        /// 領域ユーザーID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// ユーザーID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// ユーザー名
        /// </summary>
        public string NameCache { get; set; }
    }

    /// <summary>
    /// ユーザーグループ（UserGroup）
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, GroupId = {GroupId}, Name = {Name}")]
    public class EDocXUserGroup
    {
        /// <summary>
        /// ユーザーグループの内部ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// グループID
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// グループ名
        /// </summary>
        public string Name { get; set; }
    }
}
