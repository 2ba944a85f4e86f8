using System;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// アプリケーションのエディション情報です。
    /// </summary>
    [Serializable]
    public class BECommonEditionInfo : BusinessEntityBase
    {
    }
}
