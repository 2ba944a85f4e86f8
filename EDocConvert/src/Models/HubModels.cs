using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.Models
{
    /// <summary>
    /// フォルダに対する権限の有無（TORMETO Hub の permissions API の値）
    /// </summary>
    public enum PermissionValue
    {
        /// <summary>
        /// 権限なし
        /// </summary>
        none,

        /// <summary>
        /// 一部のノードにだけ権限あり
        /// </summary>
        partial,

        /// <summary>
        /// すべてのノードに権限あり
        /// </summary>
        all,
    }

    /// <summary>
    /// 領域ユーザーと TORMETO Hub ユーザーの自動割り当て方法
    /// </summary>
    public enum UserMappingType
    {
        /// <summary>
        /// ユーザーIDとログイン名
        /// </summary>
        login_name,

        /// <summary>
        /// ユーザー名と表示名
        /// </summary>
        preferred_username,

        /// <summary>
        /// ユーザー名と姓・名
        /// </summary>
        family_given_name,
    }

    /// <summary>
    /// TORMETO Hub のグループ
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("id = {id}, parent_id = {parent_id}, name = {name}, origin_type = {origin_type}")]
    public class ResponseHubGroup
    {
        /// <summary>
        /// グループID
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 親グループID
        /// </summary>
        public string parent_id { get; set; }

        /// <summary>
        /// グループ名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 作成元の種類
        /// </summary>
        public OriginType origin_type { get; set; }
    }

    /// <summary>
    /// TORMETO Hub のグループ作成要求
    /// </summary>
    public class RequestHubCreateGroup
    {
        /// <summary>
        /// グループ名
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 親グループID
        /// </summary>
        public string parent_id { get; set; }
    }

    /// <summary>
    /// TORMETO Hub のノードに対する権限
    /// </summary>
    public class ResponsePermissions
    {
        /// <summary>
        /// アップロード
        /// </summary>
        public PermissionValue upload { get; set; }

        /// <summary>
        /// プロパティの編集
        /// </summary>
        public PermissionValue edit_property { get; set; }

        /// <summary>
        /// アクセス権限レベルの編集
        /// </summary>
        public PermissionValue edit_acl { get; set; }

        /// <summary>
        /// フォルダ作成
        /// </summary>
        public PermissionValue create_folder { get; set; }
    }
}
