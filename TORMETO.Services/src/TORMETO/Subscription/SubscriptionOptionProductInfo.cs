/*
 * Describes an option product identified by AppId, OptionId and an AppAlias that defaults to "*".
 * It carries no activation data, so SubscriptionFacade attaches no license config, and its
 * license-manager flags stay false. IsMatch selects licenses by option product type and exact
 * equality of all three identifiers.
 */
using System;

namespace TORMETO.Subscription
{
    /// <summary>
    /// オプション製品情報
    /// </summary>
    public class SubscriptionOptionProductInfo : ISubscriptionProductInfo
    {
        /// <summary>
        /// ライセンス管理ツールにアクセスする場合に使用するためのすべてのAppAliasを表す値
        /// </summary>
        public const string AppAliasAll = "*";

        /// <summary>オプション製品を表す名称を返します。</summary>
        public string Caption => "オプション製品";

        /// <summary>AppId</summary>
        public string AppId { get; }

        /// <summary>オプションID</summary>
        public string OptionId { get; }

        /// <summary>ライセンス管理ツールにアクセスする場合の AppAlias</summary>
        public string AppAlias { get; }

        /// <summary>ライセンス管理サーバに送信するAppAliasを取得します。<see cref="AppAlias"/> の値を返します。</summary>
        public string TargetAppAlias => this.AppAlias;

        /// <summary>オプション製品名</summary>
        public string AppName { get; set; } = "（不明）";

        /// <summary>
        /// 指定したパラメータで <see cref="SubscriptionOptionProductInfo"/> クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="optionId">OptionId</param>
        /// <param name="appAlias">AppAlias。ライセンス管理ツールにアクセスする場合の AppAlias。<see cref="AppAliasAll"/> を使用して、アクセス可否を限定的にさせることができます。</param>
        public SubscriptionOptionProductInfo(string appId, string optionId, string appAlias = "*")
        {
            // All three identifiers must be non-empty. The alias "*" is stored as given and never
            // expanded.
            if (String.IsNullOrEmpty(appId)) throw new ArgumentNullException(nameof(appId));
            if (String.IsNullOrEmpty(appAlias)) throw new ArgumentNullException(nameof(appAlias));
            if (String.IsNullOrEmpty(optionId)) throw new ArgumentNullException(nameof(optionId));

            this.AppId = appId;
            this.OptionId = optionId;
            this.AppAlias = appAlias;
        }

        /// <summary>
        /// アクティベートを行う製品の使用するライセンス情報に対して一致するかどうかを判定します。
        /// </summary>
        public virtual bool IsMatch(SubscriptionLicense license)
        {
            // Only EditionOption and ModuleOption licenses qualify. The alias comparison is exact,
            // so an info built with "*" matches only licenses whose AppAlias is literally "*".
            if (license.ProductType == "EditionOption" || license.ProductType == "ModuleOption")
            {
                if (license.AppId == this.AppId)
                {
                    if (license.OptionId == this.OptionId)
                    {
                        return license.AppAlias == this.TargetAppAlias;
                    }
                }
            }
            return false;
        }
    }
}
