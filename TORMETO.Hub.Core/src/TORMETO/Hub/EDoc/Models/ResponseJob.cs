namespace TORMETO.Hub.EDoc.Models
{
    /// <summary>
    /// 非同期ジョブの状態です。
    /// </summary>
    public class ResponseJob
    {
        /// <summary>状態を取得または設定します。</summary>
        public JobState state { get; set; }

        /// <summary>詳細を取得または設定します。</summary>
        public string detail { get; set; }

        /// <summary>結果のメッセージ (JSON 文字列) を取得または設定します。</summary>
        public string message { get; set; }
    }

    /// <summary>
    /// ジョブの状態の種類です。
    /// </summary>
    public enum JobState
    {
        /// <summary>待機中</summary>
        waiting,
        /// <summary>実行中</summary>
        running,
        /// <summary>完了</summary>
        completed,
        /// <summary>失敗</summary>
        failed,
        /// <summary>中止</summary>
        aborted,
    }
}
