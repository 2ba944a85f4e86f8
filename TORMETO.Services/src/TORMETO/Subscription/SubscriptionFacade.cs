/*
 * Wraps a subscription product description and handles the application's license checks against
 * the license manager client (LMClient). The constructor stores the product info and, when that
 * info also carries activation data, attaches a license config to it. Initialize must run before
 * the ValidateTicket methods: it loads the activated product and, for license-managed products
 * outside fake mode, fetches licenses and saves them back through that config. License lists are
 * fetched once and cached. They are then filtered per product through ProductInfo.IsMatch and
 * ranked to pick one representative license, which drives the error messages and dialogs. The UI
 * methods turn that license into expiry, remaining-days or unread-notice dialogs, with wording
 * that changes when IsAdministrator is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TORMETO.BaseFramework;
using TORMETO.BaseFramework.Menu;
using TORMETO.UITools;

namespace TORMETO.Subscription
{
    /// <summary>
    /// サブスクリプション製品を使用するアプリケーションが使用するファサードクラス
    /// </summary>
    public class SubscriptionFacade
    {
        #region 公開プロパティ
        /// <summary>コンストラクタに渡されたサブスクリプション製品情報を返します。</summary>
        public ISubscriptionProductInfo ProductInfo { get; }

        /// <summary>コンストラクタに渡されたサブスクリプション製品情報内のアクティベート済み製品情報を返します。</summary>
        internal ISubscriptionActivatedProductInfo ActivatedProductInfo { get; }

        /// <summary>アクティベート済み製品情報の有無を示す値を取得します。</summary>
        internal bool IsMulti => this.ActivatedProductInfo != null;

        /// <summary>ライセンス管理製品のフラグを返します。</summary>
        public bool IsLicenseManagerTarget => this.ActivatedProductInfo?.CurrentProduct?.IsLicenseManagerTarget ?? false;

        /// <summary>フェイクライセンスモードのフラグを返します。</summary>
        private bool UseFakeLicense => this.ActivatedProductInfo?.CurrentProduct?.UseFakeLicense ?? false;

        /// <summary>ライセンスサーバ接続が可能であるかを示すフラグを返します。</summary>
        private bool LMClientEnabled => this.IsLicenseManagerTarget && !this.UseFakeLicense;

        /// <summary>アクティベート済み製品情報を返します。情報が無い場合は null が返ります。</summary>
        public ActivationProduct CurrentProduct => this.ActivatedProductInfo?.CurrentProduct;

        /// <summary>現在のサブスクリプションライセンス情報一覧を取得または設定します。取得時は、値が既に保持されている場合はサーバから取得しません。</summary>
        private List<SubscriptionLicense> CurrentLicenses { get; set; }

        /// <summary>アプリケーションメニュー構成情報を取得または設定します。</summary>
        public MenuConfig MenuConfig { get; set; }
        #endregion
        #region プライベートプロパティ
        /// <summary>サブスクリプション製品情報取得後、初期化が行われたことを示すフラグを返します。</summary>
        private bool IsInitialized { get; set; }

        /// <summary>InitializeメソッドのisUserInteractive引数に指定された値を保持するフィールドを取得または設定します。</summary>
        private bool IsUserInteractive { get; set; }

        /// <summary>管理者権限によるアプリケーションの実行を表す値を取得または設定します。</summary>
        public bool IsAdministrator { get; set; } = true;

        #endregion

        #region コンストラクタ
        /// <summary>
        /// 指定したパラメータで <see cref="SubscriptionFacade"/> クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="productInfo">サブスクリプション製品情報</param>
        /// <param name="config">null の場合は既定のライセンス設定を使用します。</param>
        public SubscriptionFacade(ISubscriptionProductInfo productInfo, ITormetoLicenseConfig config = null)
        {
            // A null product info is rejected here, so every later member can dereference
            // ProductInfo without its own check.
            if (productInfo == null) throw new ArgumentNullException(nameof(productInfo));
            this.ProductInfo = productInfo;

            // Only infos that also implement ISubscriptionActivatedProductInfo set
            // ActivatedProductInfo. For others, such as option products, it stays null. That makes
            // IsMulti false and turns every license-manager flag that reads through CurrentProduct
            // into false.
            if (productInfo is ISubscriptionActivatedProductInfo activatedProductInfo)
            {
                this.ActivatedProductInfo = activatedProductInfo;
                // The config is stored on the product info object rather than in the facade, so
                // Initialize and SaveLicenseConfig reach it through
                // ActivatedProductInfo.LicenseConfig. Without an explicit config, one is built
                // from the product's AppId and OriginalAppAlias.
                this.ActivatedProductInfo.LicenseConfig = config ?? new TormetoLicenseConfig(activatedProductInfo.AppId, activatedProductInfo.OriginalAppAlias);
            }
        }
        #endregion

        /// <summary>
        /// App環境設定ファイルから現在使用しているAppAlias（アクティベート済みAppAlias）を読み込みます。
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <param name="crossArchitecture">32/64ビット、両環境検索するかどうか</param>
        /// <param name="currentAppAlias">見つかった場合、アクティベート済みAppAlias。見つからない場合、null。</param>
        /// <returns>AppId、OriginalAppAliasから対象製品が見つかれば true。見つからない場合 false。</returns>
        public static bool TryGetCurrentAppAlias(string appId, bool crossArchitecture, out string currentAppAlias)
        {
            // The out value is cleared before any check, so both early false returns below leave
            // it null.
            currentAppAlias = null;
            if (String.IsNullOrEmpty(appId)) throw new ArgumentNullException(nameof(appId));

            // The settings file is read only after an installation with OriginalAppAlias "Multi"
            // is found for this AppId. Otherwise the method returns false without touching the
            // file system.
            if (!IsApplicationInstalled(appId, "Multi", crossArchitecture))
            {
                return false;
            }
            // The path is built under the common application data folder for this AppId, inside an
            // "@Multi" subfolder.
            var envSettingsFilePath = Path.Combine(
                Tool.GetUserAppDataPath(appId, Environment.SpecialFolder.CommonApplicationData),
                "@Multi",
                "TORMETO.Application.config");
            if (!File.Exists(envSettingsFilePath)) return false;

            using (var envSettings = new ProfileSettings(envSettingsFilePath))
            {
                // The alias is the AppAlias entry of the ProgramEnvironment section. A null or
                // empty value yields false, with the out value holding whatever was read.
                currentAppAlias = envSettings.Sections["ProgramEnvironment"].Entries["AppAlias"].GetString();
                return !String.IsNullOrEmpty(currentAppAlias);
            }
        }

        /// <summary>
        /// Used by TryGetCurrentAppAlias to confirm that a given install alias exists before any
        /// settings file is read.
        /// </summary>
        private static bool IsApplicationInstalled(string appId, string originalAppAlias, bool crossArchitecture)
        {
            if (String.IsNullOrEmpty(appId)) throw new ArgumentNullException(nameof(appId));
            if (String.IsNullOrEmpty(originalAppAlias)) throw new ArgumentNullException(nameof(originalAppAlias));

            // The search is limited to the one AppId, and CrossArchitecture is passed through from
            // the caller unchanged.
            var applicationFinder = new ApplicationFinder
            {
                CrossArchitecture = crossArchitecture,
                TargetAppIds = { appId }
            };
            applicationFinder.FindInstalledApplications();

            // Matching uses exact, case-sensitive equality of OriginalAppAlias, and any one
            // installed instance with that alias is enough.
            return applicationFinder.InstalledApplications.Any(x => x.OriginalAppAlias == originalAppAlias);
        }

        #region 公開メソッド
        /// <summary>
        /// インスタンスを初期化します。 <see cref="ValidateTicketWithAppEnvironment"/> や <see cref="ValidateTicket"/> などの
        /// 各種メソッド呼出前に呼び出す必要があります。
        /// コンストラクタに渡されたサブスクリプション製品情報（<see cref="ISubscriptionProductInfo"/>）が
        /// <see cref="ISubscriptionActivatedProductInfo"/> の場合にのみ必要な操作です。
        /// </summary>
        /// <param name="isUserInteractive">メソッド呼出時に、サブスクリプション製品情報を保持しない場合で、アクティベーションツールを起動するかどうかを示す値を表します。</param>
        /// <exception cref="InvalidOperationException">
        /// サブスクリプション製品のライセンス設定ファイルが見つからない場合。
        /// アクティベート済み製品情報（<see cref="ActivationProduct"/>）が存在しない場合。
        /// ライセンス管理サーバから、対象のライセンス情報が取得できない場合。
        /// </exception>
        public void Initialize(bool isUserInteractive = false)
        {
            // Kept so that GetCurrentLicenses can forward it to LMClient.FindLicense on any later
            // fetch, not only the one made during Initialize.
            this.IsUserInteractive = isUserInteractive;

            // Without activation data, only the flag below is set. Later validation and start
            // checks then return early because LMClientEnabled is false.
            if (this.IsMulti)
            // ActivationProduct が存在する場合のみ、ライセンス設定を読み込む。EditionOption、ModuleOption の場合には存在しないため、ライセンス設定の読込は行わない。
            {
                var config = this.ActivatedProductInfo.LicenseConfig;
                // Both the existence check and the load use CurrentAppAlias, the activated alias,
                // not the install-time original.
                if (!config.Exists(this.ActivatedProductInfo.CurrentAppAlias))
                {
                    throw new InvalidOperationException("サブスクリプション製品のライセンス設定ファイルが見つかりません。");
                }

                var activatedProduct = config.Load(this.ActivatedProductInfo.CurrentAppAlias);
                // The loaded product is assigned before the license step because
                // IsLicenseManagerTarget, UseFakeLicense and LMClientEnabled all read from
                // CurrentProduct, and all of them are false until this assignment.
                this.ActivatedProductInfo.CurrentProduct =
                    activatedProduct ?? throw new InvalidOperationException("現在ご使用中のサブスクリプション製品の詳細が取得できませんでした。" + Environment.NewLine + "アクティベーションツールを実行して再設定を行ってください。");
                // Fake-license products and products outside license management skip the server.
                // They keep the licenses stored in the loaded config.
                if (this.LMClientEnabled)
                {
                    try
                    {
                        // Fetches licenses from the server, which also fills the CurrentLicenses
                        // cache, and writes the refreshed product back through the config.
                        this.SaveLicenseConfig();
                    }
                    catch (TormetoException e)
                    {
                        // A TormetoException is rethrown as a SubscriptionException with the same
                        // message, and the original is kept as the inner exception.
                        throw new SubscriptionException(e.Message, e);
                    }
                }
            }

            // The flag is set only after every step above succeeds. If any step throws, the facade
            // stays uninitialized and ValidateTicketCore keeps refusing calls.
            this.IsInitialized = true;
        }

        /// <summary>
        /// サブスクリプションライセンスの認証を原則オフラインで行い、エラーが無い場合は、処理を返します。
        /// エラーが存在する場合は <see cref="SubscriptionException"/> エラーが発生します。
        /// </summary>
        /// <param name="fingerprint">Fingerprint</param>
        /// <exception cref="InvalidOperationException"><see cref="Initialize"/> の呼び出しがされていない場合。</exception>
        /// <exception cref="SubscriptionException">エラーが存在する場合。</exception>
        public void ValidateTicketWithAppEnvironment(string fingerprint)
        {
            // Passing true makes the request carry the identity and version dictionary built in
            // ValidateTicketCore.
            this.ValidateTicketCore(fingerprint, true);
        }

        /// <summary>
        /// サブスクリプションライセンスの認証をオンラインで行い、エラーが無い場合は、処理を返します。
        /// エラーが存在する場合は <see cref="SubscriptionException"/> エラーが発生します。
        /// AppEnvironment は送信しません。
        /// </summary>
        /// <param name="fingerprint">Fingerprint</param>
        /// <exception cref="InvalidOperationException"><see cref="Initialize"/> の呼び出しがされていない場合。</exception>
        /// <exception cref="SubscriptionException">エラーが存在する場合。</exception>
        public void ValidateTicket(string fingerprint)
        {
            // Passing false sends only AppId, alias and fingerprint.
            this.ValidateTicketCore(fingerprint, false);
        }

        /// <summary>
        /// Shared body of both validation entry points. The flag only decides whether the
        /// AppEnvironment dictionary is attached to the request.
        /// </summary>
        private void ValidateTicketCore(string fingerprint, bool withAppEnvironment)
        {
            // Initialization is required even for products without activation data, because this
            // check runs before the early return below.
            if (!this.IsInitialized) throw new InvalidOperationException("ファサードクラスを利用するにはInitalizeメソッドで初期化を行ってください。");

            // Without license-manager access (no activation data, not a managed product, or fake
            // mode), validation returns without contacting the server.
            if (!this.LMClientEnabled) return;

            // AppAlias comes from TargetAppAlias. That is the current alias for an activated
            // product, and the alias given at construction (default "*") for an option product.
            var methodArgs = new ValidateTicketMethodArgs
            {
                AppId = this.ProductInfo.AppId,
                AppAlias = this.ProductInfo.TargetAppAlias,
                Fingerprint = fingerprint
            };
            if (withAppEnvironment)
            {
                // Version values are read from the version settings file on every call that sends
                // the environment.
                var versionSettings = VersionSettings.FromFile();
                // Product name, AppId and alias repeat the values in the request alongside the
                // four version fields.
                methodArgs.AppEnvironment = new Dictionary<string, string>
                {
                    {"AppName", this.ProductInfo.AppName},
                    {"AppId", this.ProductInfo.AppId},
                    {"AppAlias", this.ProductInfo.TargetAppAlias},
                    {"PublicVersion", versionSettings.PublicVersion},
                    {"PublicRevision", versionSettings.PublicRevision},
                    {"PublicBuild", versionSettings.PublicBuild},
                    {"UpdatePatch", versionSettings.UpdatePatch}
                };
            }
            var result = LMClient.ValidateTicket(methodArgs);
            // Only an Exception status counts as failure. Any other status returns normally.
            if (result.Status == BusinessStatus.Exception)
            {
                // This one error code gets a built message whose second line depends on
                // IsAdministrator. The server result is still attached to the exception.
                if (result.ErrorCode == "SVCLM590308")
                {
                    //エラータイトル:ライセンスサーバーへの接続許可が不正または有効期限が切れています。

                    //エラー対応:ライセンス管理ツールで再認証を行ってください。

                    //エラー対応(非管理者権限):管理者に依頼して、ライセンス管理ツールで再認証を行ってください。
                    var builder = new System.Text.StringBuilder();
                    builder.AppendLine("ライセンスサーバーへの接続許可が不正または有効期限が切れています。");
                    if (this.IsAdministrator)
                    {
                        builder.AppendLine("ライセンス管理ツールで再認証を行ってください。");
                    }
                    else
                    {
                        builder.AppendLine("管理者に依頼して、ライセンス管理ツールで再認証を行ってください。");
                    }
                    // Leaves a blank line between the instruction and the support contact
                    // sentence.
                    builder.AppendLine();
                    builder.Append("ご不明な点はサポートセンターまでお問い合わせください。");
                    throw new SubscriptionException(builder.ToString(), result);
                }
                // Every other error code is raised with the server result alone.
                throw new SubscriptionException(result);
            }
        }

        /// <summary>
        /// ライセンス管理ツールから全てのサブスクリプションライセンス情報を取得します。
        /// </summary>
        public List<SubscriptionLicense> GetCurrentLicenses()
        {
            // This method throws instead of returning empty for products outside license
            // management. Its callers within this class reach it only after checking
            // LMClientEnabled.
            if (!this.IsLicenseManagerTarget) throw new InvalidOperationException("この操作はライセンス管理ツールを利用するサブスクリプション製品のみ呼び出し可能です。");

            // In fake mode, the licenses stored with the activated product are returned directly,
            // with no server call and no caching.
            if (this.UseFakeLicense)
            {
                return this.ActivatedProductInfo.CurrentProduct.Licenses;
            }
            // The first successful fetch is kept in CurrentLicenses and only assigned here, so it
            // is reused for the facade's lifetime. A failed fetch leaves the cache null, so the
            // next call tries again.
            if (this.CurrentLicenses == null)
            {
                var result = LMClient.FindLicense(new FindLicenseMethodArgs
                {
                    AppId = this.ProductInfo.AppId,
                    AppAlias = this.ProductInfo.TargetAppAlias,
                    IsUserInteractive = this.IsUserInteractive
                });
                if (result.Status == BusinessStatus.Exception)
                {
                    throw new SubscriptionException(result);
                }

                // A non-error result with a null value is also a failure, reported with the
                // product's Caption and AppName.
                this.CurrentLicenses = result.BusinessValue ?? throw new
                                           SubscriptionException(this.ProductInfo.Caption + " '" + this.ProductInfo.AppName + "' のライセンス情報が見つかりません。");
            }
            return this.CurrentLicenses;
        }

        /// <summary>
        /// 現在使用中アプリケーションのサブスクリプションライセンス情報を取得します。
        /// </summary>
        public IEnumerable<SubscriptionLicense> GetAppLicenses()
        {
            // Filters the full list through the product info's IsMatch. An activated product keeps
            // Edition and Module licenses for its AppId and current alias. An option product keeps
            // EditionOption and ModuleOption licenses for its AppId, OptionId and alias.
            return this.GetCurrentLicenses().Where(this.ProductInfo.IsMatch);
        }

        /// <summary>
        /// 現在使用中アプリケーションの、最新のサブスクリプションライセンス情報を取得します。
        /// 取得した情報は更新する必要があるかを判断するための情報です。
        /// エラーがある場合はエラー表示を行いますが、このメソッドからは、どのライセンスエラーが発生しているかはわかりません。
        /// </summary>
        /// <returns>エラー時は次の優先順位で、最もふさわしくない情報を取得する。試用期間、利用期間無期限、利用期間終了、無効、利用終了（契約解除）</returns>
        public SubscriptionLicense GetLatestAppLicense()
        {
            // Picks the license with the lowest UsageStatus value and breaks ties by the latest
            // EndDate as an integer. For example, with two licenses of equal status, the one whose
            // EndDate has the larger integer value wins. No matching license yields null, which
            // callers treat as "no license found".
            return this.GetAppLicenses()
                .OrderBy(license => license.UsageStatus)
                .ThenByDescending(license => (int)license.EndDate)
                .FirstOrDefault();
        }

        /// <summary>
        /// 現在使用中製品のサブスクリプションライセンスが使用可能かどうかをライセンス管理ツールの情報から確認します。
        /// </summary>
        public bool CanAppStart()
        {
            // Products without license-manager access may always start.
            if (!this.LMClientEnabled) return true;

            // A single usable matching license is enough.
            return this.GetAppLicenses().Any(x => x.CanUse);
        }

        /// <summary>
        /// 現在の使用中のサブスクリプション製品のライセンス状況の確認し、利用不可能な場合は <see cref="SubscriptionException"/> エラーを発生させます。
        /// </summary>
        public void CheckAppStart()
        {
            if (!this.CanAppStart())
            {
                // This line is reached only when no matching license is usable. The representative
                // license is then either null or unusable, and its status selects the message.
                throw new SubscriptionException(this.GetErrorMessage(this.GetLatestAppLicense()));
            }
        }

        /// <summary>
        /// ライセンスの状態からエラーメッセージを取得します。
        /// </summary>
        private string GetErrorMessage(SubscriptionLicense license)
        {
            // Null means no license matched this product at all.
            if (license == null)
            {
                var builder = new System.Text.StringBuilder();
                builder.AppendLine("現在ご使用中の" + this.ProductInfo.Caption + " '" + this.ProductInfo.AppName + "' に対する有効なライセンス情報が見つかりませんでした。");
                if (this.IsAdministrator)
                {
                    builder.Append("ライセンス管理ツールで有効なサブスクリプションライセンス情報をご登録ください。");
                }
                else
                {
                    builder.Append("管理者に依頼して、サブスクリプションライセンスの登録状況をご確認ください。");
                }

                return builder.ToString();
            }
            if (license.UsageStatus == LMLicenseUsageStatus.CacheExpired)
            {
                // ライセンス管理サーバに対し、ライセンス情報の確認が行われていない状態が一定期間続いた状態を表します。
                var builder = new System.Text.StringBuilder();
                // ExpiredCacheElapsed is truncated to whole days, so 30.9 days is shown as 30.
                builder.AppendLine($"サブスクリプション認証が{(int)license.ExpiredCacheElapsed.TotalDays}日以上行われていません。");
                builder.Append("インターネット接続が行われていることをご確認ください。");
                return builder.ToString();
            }
            // An expired Visitor license gets the trial-ended text with no administrator variant.
            // Every other license type gets a renewal request worded by IsAdministrator.
            if (license.UsageStatus == LMLicenseUsageStatus.OutOfDate)
            {
                // 利用期間終了
                if (license.LicenseType == LMLicenseType.Visitor)
                {
                    var builder = new System.Text.StringBuilder();
                    builder.AppendLine("現在ご使用中の" + this.ProductInfo.Caption + " '" + this.ProductInfo.AppName + "' の体験利用期間が終了しました。");
                    builder.Append("製品のご用命は、販売店または弊社サイトをご参照ください。");
                    return builder.ToString();
                }
                else
                {
                    var builder = new System.Text.StringBuilder();
                    builder.AppendLine("現在ご使用中の" + this.ProductInfo.Caption + " '" + this.ProductInfo.AppName + "' の利用期間が終了しました。");
                    if (this.IsAdministrator)
                    {
                        builder.Append("至急、サブスクリプションライセンスの更新の手続きをお願いします。");
                    }
                    else
                    {
                        builder.Append("管理者に依頼して、至急、サブスクリプションライセンスの更新の手続きをお願いします。");
                    }
                    return builder.ToString();
                }
            }
            // A disabled license asks the user to check the contract, again worded by
            // IsAdministrator.
            if (license.UsageStatus == LMLicenseUsageStatus.Disabled)
            {
                // 無効なライセンス
                var builder = new System.Text.StringBuilder();
                builder.AppendLine("現在ご使用中の" + this.ProductInfo.Caption + " '" + this.ProductInfo.AppName + "' のライセンスが無効です。");
                if (this.IsAdministrator)
                {
                    builder.Append("サブスクリプションライセンスの契約状況をご確認ください。");
                }
                else
                {
                    builder.Append("管理者に依頼して、サブスクリプションライセンスの契約状況をご確認ください。");
                }
                return builder.ToString();
            }
            // Statuses other than the three handled above have no message. The resulting exception
            // reaches the caller of CheckAppStart or CheckAppStartWithUI.
            throw new InvalidOperationException($"状態 '{license.UsageStatus}' のサブスクリプションライセンスのエラーメッセージを作成することはできません。");
        }
        #endregion
        #region プライベートメソッド
        /// <summary>
        /// アクティベート済み製品情報にライセンス情報を付加し、現在のアクティベーション情報として保存を行います。
        /// 保存先はコンストラクタ時の<see cref="ITormetoLicenseConfig"/> に依存します。
        /// </summary>
        /// <exception cref="InvalidOperationException">アクティベート済み製品情報が存在しない場合。</exception>
        /// <exception cref="SubscriptionException">
        /// ライセンス情報の取得に失敗した場合。
        /// </exception>
        private void SaveLicenseConfig()
        {
            // The guard uses the same condition under which Initialize calls this method, so
            // fake-mode and unmanaged products are refused.
            if (!this.LMClientEnabled) throw new InvalidOperationException("この操作はライセンス管理ツールを利用するサブスクリプション製品のみ呼び出し可能です。");

            if (this.ActivatedProductInfo.CurrentProduct == null) throw new InvalidOperationException("事前にアクティベート済み製品情報が作成されていません。通常は、アクティベーションツールがライセンス管理ツールと連携して作成します。");

            // Goes through the cache, so during Initialize this is the server fetch that later
            // license queries reuse.
            var licenses = this.GetCurrentLicenses();
            // Cal sums CalNumber over matching, usable licenses only. For example, matching usable
            // licenses with 3 and 2 plus an unusable one with 5 give 5.
            this.ActivatedProductInfo.CurrentProduct.Cal = licenses.Where(x => this.ProductInfo.IsMatch(x) && x.CanUse).Sum(x => x.CalNumber);
            // The full, unfiltered list is stored, including licenses for other products, even
            // though Cal counts only the matching ones.
            this.ActivatedProductInfo.CurrentProduct.Licenses = licenses;
            this.ActivatedProductInfo.CurrentProduct.LicenseText = ActivationProduct.GetLicenseText(licenses);
            // The save goes through the config attached in the constructor, keyed by that config's
            // own rules.
            this.ActivatedProductInfo.LicenseConfig.Save(this.ActivatedProductInfo.CurrentProduct);
        }
        #endregion
        #region ユーザーインターフェース表示
        /// <summary>
        /// 現在使用中のサブスクリプション製品のライセンス状況の確認を行った結果を表示します。失敗時はライセンス認証エラー等のダイアログが表示されます。
        /// <see cref="ProductInfo"/> がライセンス管理共通IFを持たない場合は、常にエラーは無いとみなされ、true を戻値として返します。
        /// </summary>
        /// <param name="owner">ダイアログ親コントロール</param>
        /// <param name="caption">ダイアログキャプション</param>
        /// <returns>通常はエラーが存在しない場合、true を返します。体験版利用期限終了の場合ダイアログ表示後 false が返ります。エラー本文未確認でフォームがクローズされた場合、false が返ります。</returns>
        /// <remarks>
        /// 終了時に、有効期限が切れそうな場合は<seealso cref=" LicenseRemainDaysNotifyDialog"/> が表示されます。(<seealso cref="LicenseRemainDaysNotifyDialog"/> または <seealso cref="VisitorUseRemainDaysNotifyDialog"/> の戻値がfalseの場合、falseが結果として返ります。)
        /// </remarks>
        public bool CheckAppStartWithUI(IWin32Window owner, string caption)
        {
            // Uses the same early exit as CanAppStart: unmanaged or fake-mode products pass
            // without any dialog.
            if (!this.LMClientEnabled) return true;

            // One representative license decides which single dialog or message appears.
            var license = this.GetLatestAppLicense();

            // Expired licenses are handled before the generic usability check, so they get a
            // dedicated dialog instead of a message box. Paid and Free share one dialog, Visitor
            // gets the trial dialog, and any other type throws.
            if (license?.UsageStatus == LMLicenseUsageStatus.OutOfDate)
            {
                switch (license.LicenseType)
                {
                    case LMLicenseType.Paid:
                    case LMLicenseType.Free:
                        // タイトル  利用期間終了
                        // 本文 　　現在ご使用中の [利用期間終了した製品名] の利用期間が終了しました。　※プログラムのポーリング間隔（1分）毎にmax2回行われます。
                        ShowLicenseExpiredNotifyDialog(license.EndDate, this.MenuConfig, owner);
                        break;

                    case LMLicenseType.Visitor:
                        // タイトル  利用期間終了（体験版）
                        // 本文 　　現在ご使用中の [利用期間終了した製品名] の体験利用期間が終了しました。　※プログラムのポーリング間隔（1分）毎にmax2回行われます。
                        ShowVisitorUseExpiredNotifyDialog(license.EndDate, this.MenuConfig, owner);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                // After either expiry dialog closes, the check fails whatever the user did in it.
                return false;
            }
            // A null license or any other unusable state shows a message box built by
            // GetErrorMessage and fails the check.
            if (license == null || !license.CanUse)
            {
                // エラー種別に合わせてエラーメッセージを生成。
                TormetoMessageBox.ShowInformation(owner, this.GetErrorMessage(license), caption);
                return false;
            }

            /* 以下、license!=null && usageStatus==利用可能の場合のみ */
            if (this.IsAdministrator)
            {
                // Remaining-days and unread notices are shown only to administrators, so a
                // non-administrator with a usable license gets true with no dialog. The
                // remaining-days dialog appears for every Available license. Other usable statuses
                // go to the unread-notice check instead.
                if (license.UsageStatus == LMLicenseUsageStatus.Available)
                {
                    // Today counts as a remaining day: an EndDate of today gives 0 + 1 = 1, and
                    // tomorrow gives 2.
                    var remainDays = (license.EndDate - DateTime.Today).Days + 1;
                    switch (license.LicenseType)
                    {
                        case LMLicenseType.Paid:
                        case LMLicenseType.Free:
                            // タイトル　利用期間残りわずか
                            // 本文　 現在ご使用中の [利用期間終了した製品名] の利用期間残りわずかです。[残りN日間] 終了後は利用できなくなります。速やかに契約更新の手続きをお願いします。
                            if (!this.ShowLicenseRemainDaysNotifyDialog(remainDays, this.MenuConfig, owner))
                            {
                                // Closing the dialog with anything other than OK makes the whole
                                // start check fail.
                                return false;
                            }
                            break;

                        case LMLicenseType.Visitor:
                            // タイトル　利用期間残りわずか（体験版）
                            // 本文　 現在ご使用中の [利用期間終了した製品名] の体験利用期間残りわずかです。[残りN日間] 終了後は利用できなくなります。速やかに契約更新の手続きをお願いします。
                            if (!this.ShowVisitorUseRemainDaysNotifyDialog(remainDays, this.MenuConfig, owner))
                            {
                                return false;
                            }
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                }

                // 残り日数のダイアログを表示したあとに未読通知が表示されない(ダイアログ同士が重なりあわない)ようにelse処理。
                else
                {
                    // 通知ボードの新着状況取得
                    var notifyMessagesCountResult = LMClient.GetNotifyMessagesCount(new GetNotifyMessagesCountMethodArgs()
                    {
                        AppId = this.ProductInfo.AppId,
                        AppAlias = this.ProductInfo.TargetAppAlias
                    });
                    // 取得できたら「ライセンス可能かどうかをライセンス情報で判断」
                    if (notifyMessagesCountResult.Status == BusinessStatus.Success)
                    {
                        // The unread count is read only after a Success status, so BusinessValue
                        // is not used on failure.
                        var notifyMessagesCount = notifyMessagesCountResult.BusinessValue;
                        // Only a positive unread count opens the dialog, which matches the
                        // precondition ConfirmNotifyMessage enforces.
                        if (notifyMessagesCount.UnReadCount > 0)
                        {
                            ConfirmNotifyMessage(notifyMessagesCount, owner);
                        }
                    }
                    // 取得できなければ「エラー情報取得できませんでした」でメッセージ出して、通常処理に戻る。
                    else
                    {
                        // A failed count lookup is shown as an error box but does not fail the
                        // start check; execution still reaches the true return.
                        TormetoBusinessErrorBox.Show(owner, notifyMessagesCountResult, caption);
                    }
                }
            }
            // Reached only with a usable license, after any administrator notices were confirmed
            // or not needed.
            return true;
        }

        /// <summary>
        /// 利用期間終了ダイアログを表示します。
        /// </summary>
        /// <remarks>フォームは終了ボタンでは閉じることが出来ません。プログラムのポーリング間隔（デフォルト1分）毎に最大2回行われます。</remarks>
        private static void ShowLicenseExpiredNotifyDialog(IntDate endDate, MenuConfig menuConfig, IWin32Window owner)
        {
            using (var form = new LicenseExpiredNotifyDialog
            {
                EndDate = endDate
            })
            {
                // The application icon is applied only when a menu config with graphics is
                // present. Otherwise the dialog keeps its own icon.
                if (menuConfig?.Graphics != null)
                {
                    using (var icon = menuConfig.GetAppIcon())
                    {
                        form.Icon = icon.Icon;
                    }
                }
                // The dialog result is ignored, because the caller returns false after any expiry
                // dialog.
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// 利用期間終了ダイアログを表示します。（体験利用）
        /// </summary>
        /// <remarks>フォームは終了ボタンでは閉じることが出来ません。プログラムのポーリング間隔（デフォルト1分）毎に最大2回行われます。</remarks>
        private static void ShowVisitorUseExpiredNotifyDialog(IntDate endDate, MenuConfig menuConfig, IWin32Window owner)
        {
            // Same flow as the regular expiry dialog, using the trial form.
            using (var form = new VisitorUseExpiredNotifyDialog
            {
                EndDate = endDate
            })
            {
                if (menuConfig?.Graphics != null)
                {
                    using (var icon = menuConfig.GetAppIcon())
                    {
                        form.Icon = icon.Icon;
                    }
                }
                form.ShowDialog(owner);
            }
        }

        /// <summary>
        /// 利用期間残りわずかダイアログを表示します。
        /// </summary>
        /// <returns>ダイアログ結果が<see cref="DialogResult.OK"/>の場合は true。それ以外は false。</returns>
        private bool ShowLicenseRemainDaysNotifyDialog(int remainDays, MenuConfig menuConfig, IWin32Window owner)
        {
            using (var dialog = new LicenseRemainDaysNotifyDialog
            {
                RemainDays = remainDays
            })
            {
                if (menuConfig?.Graphics != null)
                {
                    using (var icon = menuConfig.GetAppIcon())
                    {
                        dialog.Icon = icon.Icon;
                    }
                }

                // Only DialogResult.OK counts as confirmation. Any other close makes
                // CheckAppStartWithUI return false.
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// 利用期間残りわずかダイアログを表示します。（体験利用）
        /// </summary>
        /// <returns>ダイアログ結果が<see cref="DialogResult.OK"/>の場合は true。それ以外は false。</returns>
        private bool ShowVisitorUseRemainDaysNotifyDialog(int remainDays, MenuConfig menuConfig, IWin32Window owner)
        {
            using (var dialog = new VisitorUseRemainDaysNotifyDialog
            {
                RemainDays = remainDays
            })
            {
                if (menuConfig?.Graphics != null)
                {
                    using (var icon = menuConfig.GetAppIcon())
                    {
                        dialog.Icon = icon.Icon;
                    }
                }

                // Same confirmation rule as the regular remaining-days dialog.
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// 通知情報確認ダイアログを表示します。
        /// </summary>
        /// <param name="notifyMessagesCount">通知メッセージ数更新情報</param>
        /// <param name="owner">ダイアログ親コントロール</param>
        /// <exception cref="ArgumentNullException"><paramref name="notifyMessagesCount"/> が null の場合。</exception>
        /// <exception cref="InvalidOperationException">
        /// ・<see cref="NotifyMessagesCount.UnReadCount"/> に 1 以上の数値が設定されていない場合。
        /// ・<see cref="NotifyMessagesCount.NotifyPageUrl"/> に値が設定されていない場合。
        /// </exception>
        private static void ConfirmNotifyMessage(NotifyMessagesCount notifyMessagesCount, IWin32Window owner)
        {
            // The three guards make this method usable only with a count result that holds unread
            // messages and a page address.
            if (notifyMessagesCount == null) throw new ArgumentNullException(nameof(notifyMessagesCount));

            if (notifyMessagesCount.UnReadCount <= 0) throw new InvalidOperationException("未読メッセージが存在しません。");

            if (string.IsNullOrEmpty(notifyMessagesCount.NotifyPageUrl)) throw new InvalidOperationException("通知メッセージページのURLが設定されていません。");

            using (var dialog = new ConfirmNotifyMessageDialog())
            {
                dialog.UnReadMessagesCount = notifyMessagesCount.UnReadCount;
                // The address must be an absolute URI, or the Uri constructor throws
                // UriFormatException before the dialog opens.
                dialog.NotifyPageUrl = new Uri(notifyMessagesCount.NotifyPageUrl);
                // The dialog result is ignored, and the start check continues regardless.
                dialog.ShowDialog(owner);
            }
        }
        #endregion
    }
}
