namespace TORMETO.Web.Contract
{
    /// <summary>
    /// Web 版のサービス認証で得たライセンス（本体は種類が空文字列、オプションはオプション名）
    /// </summary>
    public class WebServiceLicense
    {
        /// <summary>ライセンスの種類を取得または設定します。</summary>
        public string Type { get; set; }

        /// <summary>同時利用ライセンス数を取得または設定します。契約が無い場合は null です。</summary>
        public int? Value { get; set; }
    }
}
