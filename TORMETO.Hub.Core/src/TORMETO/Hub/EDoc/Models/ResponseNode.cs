namespace TORMETO.Hub.EDoc.Models
{
    /// <summary>
    /// 電子文書のノード（フォルダーまたはファイル）です。
    /// </summary>
    public class ResponseNode
    {
        /// <summary>ノードIDを取得または設定します。</summary>
        public string node_id { get; set; }

        /// <summary>ノードの種類を取得または設定します。</summary>
        public NodeType node_type { get; set; }

        /// <summary>名前を取得または設定します。</summary>
        public string name { get; set; }
    }

    /// <summary>
    /// ファイルのノードです。
    /// </summary>
    public class ResponseFile : ResponseNode
    {
        /// <summary>ファイルの実体（ブロブ）のグローバルIDを取得または設定します。</summary>
        public string global_blob_id { get; set; }
    }

    /// <summary>
    /// ノードの種類です。
    /// </summary>
    public enum NodeType
    {
        /// <summary>フォルダー</summary>
        folder,
        /// <summary>ファイル</summary>
        file,
    }

    /// <summary>
    /// アクセス権限レベルです。
    /// </summary>
    public enum AccessLevelType
    {
        /// <summary>所有者</summary>
        owner,
        /// <summary>編集者</summary>
        editor,
        /// <summary>読者</summary>
        reader,
        /// <summary>プレビュー</summary>
        previewer,
        /// <summary>拒否</summary>
        deny,
    }

    /// <summary>
    /// グループの作成元です。
    /// </summary>
    public enum OriginType
    {
        /// <summary>ユーザーが作成</summary>
        by_user,
        /// <summary>組み込み</summary>
        builtin,
        /// <summary>組み込み（記号）</summary>
        builtin_symbol,
    }
}
