/*
 * Exposes the application identity and program version used in usage reporting. The three settings
 * properties each open a new client ApplicationConfigReader on every read and dispose it before
 * returning, so no value is cached between reads. ProgramVersion takes the version of the entry
 * assembly, or of this library's assembly when there is no entry assembly.
 */
using System.Reflection;

namespace TORMETO.BaseFramework.Services
{
    /// <summary>
    /// 利用状況の送信で名乗るアプリケーションの情報を提供します。
    /// </summary>
    public static class UsageFeedbackEnvironment
    {
        /// <summary>
        /// 環境設定ファイルのアプリケーション識別IDを取得します。
        /// </summary>
        public static string AppId
        {
            get { using (var reader = ApplicationConfigReader.FromClient()) return reader.AppId; }
        }

        /// <summary>
        /// 環境設定ファイルのエディションを取得します。
        /// </summary>
        public static string AppAlias
        {
            get { using (var reader = ApplicationConfigReader.FromClient()) return reader.AppAlias; }
        }

        /// <summary>
        /// 環境設定ファイルの購入形態 (PurchaseType) を取得します。
        /// </summary>
        public static string PurchaseType
        {
            // PurchaseType has no dedicated reader property, so it is read as a generic entry by
            // key.
            get { using (var reader = ApplicationConfigReader.FromClient()) return reader.GetEntry("PurchaseType"); }
        }

        /// <summary>
        /// 起動したプログラムのバージョンを取得します。
        /// </summary>
        public static string ProgramVersion => (Assembly.GetEntryAssembly() ?? typeof(UsageFeedbackEnvironment).Assembly).GetName().Version.ToString();
    }
}
