namespace TORMETO.BaseFramework
{
    /// <summary>
    /// サービスを使うプログラムが Web アプリケーションかデスクトップ アプリケーションかを保持します。
    /// </summary>
    public static class ServiceEnvironment
    {
        private static bool? s_IsWeb;

        /// <summary>
        /// Web アプリケーションかどうかを取得します。宣言されていない場合は false。
        /// </summary>
        public static bool IsWeb => s_IsWeb ?? false;

        /// <summary>
        /// 実行環境を宣言します。最初の宣言だけが有効です。
        /// </summary>
        /// <param name="isWeb">Web アプリケーションかどうか。</param>
        public static void DeclareEnvironment(bool isWeb)
        {
            // Only the first declaration wins. Later calls are ignored, even with a different
            // value, so IsWeb cannot change once it is set.
            if (s_IsWeb == null)
            {
                s_IsWeb = isWeb;
            }
        }
    }
}
