namespace TORMETO.Hub.Core
{
    /// <summary>
    /// 完了したジョブの message (JSON 文字列) が示す、作成されたノードの情報です。
    /// </summary>
    public class JobNodeMessage
    {
        /// <summary>
        /// ノードIDを取得または設定します。
        /// </summary>
        public string node_id { get; set; }
    }
}
