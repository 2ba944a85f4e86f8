using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// TORMETO.BuiltinUser.config に定義された組み込みユーザーです。
    /// </summary>
    [Serializable]
    public class BECommonBuiltinUser : BECommonSystemUser
    {
        /// <summary>
        /// アプリケーション識別IDを指定して作成します。
        /// </summary>
        public BECommonBuiltinUser(string appId)
            : base(appId)
        {
        }

        /// <summary>
        /// データ領域のユーザーID
        /// </summary>
        public int AreaUserId { get; set; }
    }
}
