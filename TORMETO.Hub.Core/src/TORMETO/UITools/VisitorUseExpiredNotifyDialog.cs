using System;

namespace TORMETO.UITools
{
    /// <summary>
    /// 体験版の利用期間終了を通知するダイアログです。閉じるボタンは無く、[OK] ボタンでのみ閉じます。
    /// </summary>
    public class VisitorUseExpiredNotifyDialog : LicenseExpiredNotifyDialog
    {
        /// <summary><see cref="VisitorUseExpiredNotifyDialog"/> クラスのインスタンスを初期化します。</summary>
        public VisitorUseExpiredNotifyDialog() : base("利用期間終了（体験版）") { }

        /// <inheritdoc/>
        protected override string GetMessage()
            => $"現在ご使用中の製品の体験利用期間が {(DateTime)this.EndDate:yyyy/MM/dd} で終了しました。" + Environment.NewLine
               + "製品のご用命は、販売店または弊社サイトをご参照ください。";
    }
}
