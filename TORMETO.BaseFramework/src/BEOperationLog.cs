using System;
using System.Collections.Generic;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 操作ログです。
    /// </summary>
    [Serializable]
    public class BEOperationLog
    {
        /// <summary>記録レベル</summary>
        public OperationLogLevel Level { get; set; }

        /// <summary>種類</summary>
        public OperationLogType Type { get; set; }

        /// <summary>ユーザーID</summary>
        public string UserId { get; set; }

        /// <summary>コンピューター名</summary>
        public string ComputerName { get; set; }

        /// <summary>プログラムID</summary>
        public string ProgramId { get; set; }

        /// <summary>プログラム名</summary>
        public string ProgramName { get; set; }

        /// <summary>領域</summary>
        public string DataArea { get; set; }

        /// <summary>概要</summary>
        public string Summary { get; set; }

        /// <summary>明細</summary>
        public List<BEOperationLogDetail> Details { get; } = new List<BEOperationLogDetail>();
    }

    /// <summary>
    /// 操作ログの明細です。
    /// </summary>
    [Serializable]
    public class BEOperationLogDetail
    {
        /// <summary>項目名</summary>
        public string ItemName { get; set; }

        /// <summary>変更前の値</summary>
        public string OldValue { get; set; }
    }
}
