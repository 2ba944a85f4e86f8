using System;

namespace TORMETO.UITools
{
    /// <summary>
    /// 体験版の利用期間の残りわずかを通知するダイアログです。
    /// </summary>
    public class VisitorUseRemainDaysNotifyDialog : LicenseRemainDaysNotifyDialog
    {
        /// <summary><see cref="VisitorUseRemainDaysNotifyDialog"/> クラスのインスタンスを初期化します。</summary>
        public VisitorUseRemainDaysNotifyDialog() : base("利用期間残りわずか（体験版）") { }

        /// <inheritdoc/>
        protected override string GetMessage()
            => $"現在ご使用中の製品の体験利用期間は残りわずかです。［残り{this.RemainDays}日間］" + Environment.NewLine
               + "終了後は利用できなくなります。製品のご用命は、販売店または弊社サイトをご参照ください。";
    }
}
