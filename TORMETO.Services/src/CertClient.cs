/*
 * Signs the application in to a cloud service and collects the license information that follows
 * from the sign-in. CertifyAppService runs the sequence: it closes any open connection, then signs
 * in. Interactive sign-in tries the saved cookie, then an ID/password dialog, then an optional
 * forced password change and a second sign-in; non-interactive sign-in reads a
 * connection-string-style credential string. It then loads user information for the app or for
 * each module and checks validity and the contract period against the sign-in date. Every sign-in
 * path first appends named parameters to the shared IServiceManager and only then calls Certify.
 * Results live in properties that CloseCertService clears; the option, extra-service and
 * maintenance lookups need CertResult set, and SaveSessionTo copies everything into a session.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TORMETO.BaseFramework;
using TORMETO.UITools;

namespace TORMETO.Services
{
	public class CertClient
	{
		/// <summary>UIによる対話を行いながら認証を行うかどうかを示す値を取得します。</summary>
		private bool UIInteractive { get; }

		/// <summary>UIによる対話を行わずに認証を行う際に使用した認証文字列を取得します。</summary>
		private string CertString { get; }

		/// <summary>クラウドサービスへ認証を要求する際に使用する ServiceManager を取得します。</summary>
		protected IServiceManager ServiceManager { get; }

		/// <summary>クラウドサービスへ認証を要求する際に使用する ICertClientSession を取得します。</summary>
		protected ICertClientSession Session { get; }

		/// <summary>クラウドサービスの設定を取得するための RegistrySource を取得します。</summary>
		protected RegistrySource RegistrySetting { get; }

		/// <summary>クラウドサービスの認証結果を取得します。認証が行われていない場合は null です。</summary>
		public ICertResult CertResult { get; protected set; }

		/// <summary>クラウドサービスの認証結果により得られた、サービスユーザー情報を取得します。認証が行われていない場合は null です。</summary>
		public IServiceUserInformation AppInfo { get; protected set; }
		/// <summary>
		/// Per-module user information keyed by module name, holding only the modules whose lookup
		/// returned information; set only when ModuleNames is non-empty, otherwise null.
		/// </summary>
		public Dictionary<string, IServiceUserInformation> ModuleInfos { get; protected set; }

		/// <summary>
		/// Filled by the caller before CertifyAppService; a non-empty list switches the app lookup
		/// to one request per module and adds each module's option templates in GetOptionServices.
		/// CloseCertService does not clear it.
		/// </summary>
		public List<string> ModuleNames { get; } = new List<string>();

		/// <summary>クラウドサービスの認証結果より得られた認証ユーザー ID を取得します。認証が行われていない場合、もしくはユーザーが入力を行わず認証を行った場合は null です。</summary>
		public string InputCertId { get; protected set; }

		/// <summary>クラウドサービスのオプションの一覧情報を取得します。取得が行われていない場合は null です。</summary>
		public List<OptionService> OptionServices { get; protected set; }

		/// <summary>クラウドサービスの RSA SecurID サービス情報を取得します。取得が行われていない場合は null です。</summary>
		public IServiceUserInformation RSASecurIdInfo { get; protected set; }

		/// <summary>現在のサービスのメンテナンススケジュールの一覧を取得します。メンテナンススケジュールが存在しない場合、もしくは取得が行われていない場合は空のリストです。</summary>
		public List<MaintenanceSchedule> CurrentServiceMaintenances { get; private set; }

		/// <summary>
		/// Placed in the appdetail sign-in parameter after the bracketed AppId; null is written as
		/// an empty string.
		/// </summary>
		public string AppName { get; set; }

		/// <summary>モジュールごとの認証が必要かどうかを取得します。</summary>
		public bool IsModuleRequired => this.ModuleNames.Any();

		/// <summary>CertResultプロパティ、AppInfoプロパティが空ではない場合、認証済みであることを意味します。</summary>
		public bool IsCertified => this.CertResult != null && this.AppInfo != null;

		/// <summary>
		/// Builds the default collaborators: a new ServiceManager, the session currently selected
		/// in ServiceUserSelector.Instance, and a new RegistrySource.
		/// </summary>
		public CertClient(bool uiInteractive, string certString = null)
			: this(uiInteractive, new ServiceManager(), ServiceUserSelector.Instance.SelectedSession, new RegistrySource(), certString) { }

		/// <summary>
		/// Manager, session and registry source are required; certString is only needed for
		/// non-interactive sign-in and is checked later, in CertifyWithoutUI.
		/// </summary>
		internal CertClient(bool uiInteractive, IServiceManager serviceManager, ICertClientSession session, RegistrySource registrySetting, string certString = null)
		{
			// 引数のチェック
			if (serviceManager == null) throw new ArgumentNullException(nameof(serviceManager));
			if (session == null) throw new ArgumentNullException(nameof(session));
			if (registrySetting == null) throw new ArgumentNullException(nameof(registrySetting));

			// 値のキャッシュ
			this.UIInteractive = uiInteractive;
			this.ServiceManager = serviceManager;
			this.Session = session;
			this.RegistrySetting = registrySetting;
			this.CertString = certString;
		}

		/// <summary>クラウドサービスへの認証を行います。認証処理に失敗した場合は、エラー メッセージの表示を行います。</summary>
		public virtual bool CertifyAppService()
		{
			// バックグラウンドで開いている認証を全て閉じる
			this.CloseCertService();

			// If the session has no cookie, the first CertifyWithUI call already shows the dialog,
			// and cancelling it returns false with explictRequired still false, so sign-in ends
			// there without a second dialog.
			if (this.UIInteractive)
			{
				// The context carries ID and passwords through the dialog, the password-type
				// check, the change dialog and the re-sign-in; it starts from the session's last
				// ID and the partner id read from the registry settings.
				var passwordContext = new CertPasswordContext(this.Session.ServiceCertId, this.RegistrySetting.GetPartnerId("TORMETO"));
				// 認証クッキーによる認証を試みる
				if (!this.CertifyWithUI(this.Session.CertCookie, out var explictRequired, passwordContext))
				{
					// 認証クッキーが無効だった場合
					if (!explictRequired) return false;
					// 認証クッキーによる認証に失敗した場合、認証クッキーを破棄してもう一度ユーザーに認証を要求する
					if (!this.CertifyWithUI(null, out explictRequired, passwordContext)) return false;
				}

				// サービス認証用パスワードチェック
				if (!this.VerifyCertPasswordType(passwordContext))
				{
					// A cancelled change dialog ends sign-in; after a successful change the
					// service is signed into again with the new password so CertResult comes from
					// that sign-in.
					if (!this.ChangeCertPassword(passwordContext)) return false;
					if (!this.CertifyWithNewPassword(passwordContext)) return false;
				}
			}
			else
			{
				// UIが表示されない状態で認証に失敗した場合
				if (!this.CertifyWithoutUI()) return false;
			}

			// 認証されているアプリケーションの取得
			if (!this.GetServiceAppInfo())
			{
				// エラーが発生した場合、接続中の認証サービス情報を破棄
				this.CloseCertService();
				// Only this failure closes the connection; a false from ValidateAppAvailable below
				// leaves CertResult and AppInfo set.
				return false;
			}

			// 使用アプリケーションが使用可能かどうかを判定する
			if (!this.ValidateAppAvailable()) return false;

			return true;
		}

		/// <summary>利用可能な IPasswordClient を作成します。</summary>
		protected virtual IPasswordClient CreatePasswordClient()
			=> new PasswordClient(Session.GetCertServiceUrl(null));

		/// <summary>
		/// Returns true to continue sign-in and false when the password must be changed first. An
		/// empty ID skips the check, and a service error is shown but still lets sign-in continue.
		/// Initial and ForceChange show a message before returning false; any other non-Normal type
		/// returns false without one.
		/// </summary>
		private bool VerifyCertPasswordType(CertPasswordContext context)
		{
			//認証サービスの認証パスワードが未設定の場合は変更の必要なしとして処理を続行する
			var id = context.Id;
			var partnerId = context.PartnerId;
			if (string.IsNullOrEmpty(id)) return true;

			var passwordTypeResult = CreatePasswordClient().GetPasswordType(id, partnerId);
			//認証サービス接続切断時は継続
			if (passwordTypeResult.Status == BusinessStatus.Error)
			{
				ShowExclamation(passwordTypeResult.ErrorMessage);
				return true;
			}
			//認証サービスの認証パスワードが通常の場合は処理を継続
			if (passwordTypeResult.BusinessValue == ServicePasswordType.Normal) return true;

			//認証サービスの認証パスワードが通常以外の場合はメッセージを表示して処理を中断する
			var message = new StringBuilder();
			if (passwordTypeResult.BusinessValue == ServicePasswordType.Initial)
			{
				message.AppendLine("現在のサービス認証パスワードは、TORMETO が発行した仮パスワードとなります。");
				message.Append("サービス認証パスワードを変更してから PCAクラウド をご利用ください。");
				ShowInformation(message.ToString());
			}
			else if (passwordTypeResult.BusinessValue == ServicePasswordType.ForceChange)
			{
				message.AppendLine("現在のサービス認証パスワードは、TORMETO によって新しく変更するように設定されています。");
				message.Append("サービス認証パスワードを変更してから PCAクラウド をご利用ください。");
				ShowExclamation(message.ToString());
			}
			return false;
		}

		/// <summary>
		/// The change request runs in the FormClosing handler so a failed request can cancel the
		/// close and keep the dialog open for another try; true therefore means the service
		/// accepted the new password.
		/// </summary>
		protected virtual bool ChangeCertPassword(CertPasswordContext context)
		{
			using (var dialog = new ServiceCertPasswordChangeDialog())
			{
				// After cookie sign-in no password was typed, so CurrentPassword is empty and the
				// dialog shows a field to ask for it; otherwise the password from the sign-in
				// dialog is reused and the field stays hidden.
				dialog.CurrentPasswordVisible = string.IsNullOrEmpty(context.CurrentPassword);
				dialog.CurrentPassword = context.CurrentPassword;

				dialog.FormClosing += (sender, e) =>
				{
					if (dialog.DialogResult == DialogResult.OK)
					{
						dialog.Cursor = Cursors.WaitCursor;
						try
						{
							// Only a non-empty entry replaces the stored current password, so the
							// reused one survives when the field is hidden.
							if (!string.IsNullOrEmpty(dialog.CurrentPassword)) context.CurrentPassword = dialog.CurrentPassword;
							context.NewPassword = dialog.NewPassword;

							var result = this.ChangeCertPasswordCore(context);
							if (result.Status == BusinessStatus.Error)
							{
								TormetoMessageBox.ShowExclamation(dialog, result.ErrorMessage, ServiceHelper.MessageCaption);
								dialog.FocusFirstControl();
								// Cancelling the close keeps the dialog open, with focus back on
								// its first control after the error message.
								e.Cancel = true;
								return;
							}
							TormetoMessageBox.ShowInformation(dialog, "サービス認証パスワードの変更に成功しました。", ServiceHelper.MessageCaption);
						}
						finally
						{
							dialog.Cursor = Cursors.Default;
						}
					}
				};
				dialog.ShowDialog();
				return dialog.DialogResult == DialogResult.OK;
			}
		}

		/// <summary>
		/// Sends ID, partner id, current and new password from the context through a freshly
		/// created password client; the caller inspects Status and ErrorMessage of the returned
		/// result.
		/// </summary>
		protected BusinessResult ChangeCertPasswordCore(CertPasswordContext context)
		{
			var id = context.Id;
			var partnerId = context.PartnerId;
			var currentPassword = context.CurrentPassword;
			var newPassword = context.NewPassword;

			return CreatePasswordClient().ChangePassword(id, partnerId, currentPassword, newPassword);
		}

		/// <summary>
		/// Signs in again with the new password via the hidden form with cookies disabled, so a
		/// failure shows its message and leaves CertResult null.
		/// </summary>
		private bool CertifyWithNewPassword(CertPasswordContext context)
		{
			var partnerId = context.PartnerId;
			var id = context.Id;
			var password = context.NewPassword;

			this.ServiceManager.AppendCertParameter("partner", partnerId);
			this.ServiceManager.AppendCertParameter("id", id);
			this.ServiceManager.AppendCertParameter("pass", password);
			this.AppendAdditionalCertParameters();

			this.CertResult = null;
			this.CertResult = this.CertifyInHiddenForm(false, out _);

			return this.CertResult != null;
		}

		/// <summary>隠し フォーム上で ICertClientSession.Certify を呼び出して認証を行います。認証に失敗した場合はメッセージ ボックスで認証エラーの内容を表示します。</summary>
		protected virtual ICertResult CertifyInHiddenForm(bool cookieEnabled, out bool explictRequired)
		{
			ICertResult result = null;
			// C# forbids using an out parameter inside a lambda, so the flag is captured in this
			// local and copied to explictRequired once the hidden-form call returns.
			var tmp_ExplicitRequired = false;

			ServiceHelper.InvokeInHiddenForm(_ =>
			{
				Action<TormetoServiceException> showExclamation = (ex) =>
				{
					ShowExclamation(ex.Message);
				};

				// The finally block restores the cursor even when CertifyCore throws an exception
				// type it does not catch.
				Cursor.Current = Cursors.WaitCursor;
				try
				{
					result = this.CertifyCore(showExclamation, cookieEnabled, out tmp_ExplicitRequired);
				}
				finally
				{
					Cursor.Current = Cursors.Default;
				}
			});

			explictRequired = tmp_ExplicitRequired;
			return result;
		}

		/// <summary>
		/// With a cookie, signs in silently and reports through explictRequired whether the cookie
		/// was rejected. Without one, shows the sign-in dialog, whose FormClosing handler signs in
		/// and keeps it open until success or cancel. Returns true only when CertResult was set.
		/// </summary>
		protected virtual bool CertifyWithUI(string certCookie, out bool explictRequired, CertPasswordContext passwordContext)
		{
			this.CertResult = null;
			explictRequired = false;

			if (!string.IsNullOrEmpty(certCookie))
			{
				this.ServiceManager.AppendCertParameter("cookie", certCookie);
				this.AppendAdditionalCertParameters();

				this.CertResult = this.CertifyInHiddenForm(true, out explictRequired);
			}
			else
			{
				// ユーザーの認証情報を入力する
				using (var dialog = new ServiceCertDialog())
				{
					dialog.FormClosing += this.ServiceCertDialog_Certify;
					// Tag hands the password context to ServiceCertDialog_Certify, which stores
					// the typed ID and password in it.
					dialog.Tag = passwordContext;
					if (dialog.ShowDialog() != DialogResult.OK) return false;
				}
			}

			return this.CertResult != null;
		}

		/// <summary>
		/// Reads CertString as a connection string: "Cookie=true" uses the session's saved cookie,
		/// while "ID=u1;Pass=p1" sends those credentials with the registry partner id. Service
		/// errors from Certify are not caught here and reach the caller.
		/// </summary>
		protected bool CertifyWithoutUI()
		{
			if (string.IsNullOrEmpty(CertString)) throw new InvalidOperationException("UIによる対話が無効の状態で、認証文字列が指定されずに Certify メソッドが呼び出されました。");

			this.CertResult = null;

			bool cookieEnabled = false;
			var builder = new DbConnectionStringBuilder();
			builder.ConnectionString = CertString;
			// DbConnectionStringBuilder looks keys up case-insensitively; a missing key or a value
			// bool.TryParse rejects, such as "yes", leaves cookieEnabled false, so the ID and
			// password are used.
			if (builder.TryGetValue("Cookie", out object value) && !bool.TryParse((string)value, out cookieEnabled)) cookieEnabled = false;

			if (cookieEnabled)
			{
				var certCookie = this.Session.CertCookie;
				// Cookie sign-in needs a cookie saved by an earlier sign-in, so an empty one is
				// reported as expired.
				if (string.IsNullOrEmpty(certCookie)) throw new TormetoServiceException(ServiceErrorType.CookieExpired, "初回のサービス認証では認証クッキーを利用することができません。");

				// 認証クッキーの指定
				this.ServiceManager.AppendCertParameter("cookie", certCookie);
			}
			else
			{
				var partnerId = this.RegistrySetting.GetPartnerId("TORMETO");
				string id = string.Empty, password = string.Empty;
				// A missing ID or Pass key is sent as an empty string.
				if (builder.TryGetValue("ID", out object idValue)) id = (string)idValue;
				if (builder.TryGetValue("Pass", out object passValue)) password = (string)passValue;

				// 認証ユーザー ID とパスワードの指定
				this.ServiceManager.AppendCertParameter("partner", partnerId);
				this.ServiceManager.AppendCertParameter("id", id);
				this.ServiceManager.AppendCertParameter("pass", password);
				// Recorded so SaveSessionTo can store it as the session's ServiceCertId; cookie
				// sign-in leaves it null.
				this.InputCertId = id;
			}

			this.AppendAdditionalCertParameters();

			this.CertResult = this.ServiceManager.Certify();

			return true;
		}

		/// <summary>指定された認証文字列で ICertClientSession.Certify を呼び出して認証を行います。認証に失敗した場合は指定されたデリゲートを経由して認証エラーの内容を表示します。</summary>
		protected ICertResult CertifyCore(Action<TormetoServiceException> showExclamation, bool cookieEnabled, out bool explictRequired)
		{
			explictRequired = false;
			ICertResult result = null;
			try
			{
				result = this.ServiceManager.Certify();
			}
			catch (TormetoServiceException ex)
			{
				if (cookieEnabled && (ex.ErrorType == ServiceErrorType.CertFailed || ex.ErrorType == ServiceErrorType.CookieExpired)) explictRequired = true;

				// 認証クッキーの期限切れの場合は特別なエラーメッセージは表示しない
				if (!(ex.ErrorType == ServiceErrorType.CookieExpired && cookieEnabled)) showExclamation(ex);
			}
			return result;
		}

		/// <summary>
		/// FormClosing handler of the sign-in dialog: closes other than OK pass through, and on
		/// failure the close is cancelled so the user can retry. A null ID or password from the
		/// dialog is sent as an empty string.
		/// </summary>
		private void ServiceCertDialog_Certify(object sender, FormClosingEventArgs e)
		{
			var dialog = sender as ServiceCertDialog;
			if (dialog.DialogResult != DialogResult.OK) return;

			// 認証情報
			var partnerId = this.RegistrySetting.GetPartnerId("TORMETO");
			var id = dialog.Id ?? string.Empty;
			var pass = dialog.Password ?? string.Empty;

			this.ServiceManager.AppendCertParameter("partner", partnerId);
			this.ServiceManager.AppendCertParameter("id", id);
			this.ServiceManager.AppendCertParameter("pass", pass);
			this.InputCertId = id;

			var context = dialog.Tag as CertPasswordContext;
			if (context != null)
			{
				// The context keeps the typed ID and password so the later password-type check and
				// change dialog work with these values.
				context.Id = InputCertId;
				context.CurrentPassword = pass;
			}

			this.AppendAdditionalCertParameters();

			// The dialog is the message owner, so errors appear over it.
			Action<TormetoServiceException> showExclamation = (ex) =>
			{
				TormetoMessageBox.ShowExclamation(dialog, ex.Message, ServiceHelper.MessageCaption);
			};

			Cursor.Current = Cursors.WaitCursor;
			try
			{
				this.CertResult = this.CertifyCore(showExclamation, false, out _);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}

			// 認証に失敗した場合はダイアログを延長
			if (this.CertResult == null)
			{
				dialog.FocusFirst();
				e.Cancel = true;
			}
		}

		/// <summary>認証が成功している状態で IServiceManager.GetServiceUserInformation を呼び出してアプリケーションの情報を取得します。取得に失敗した場合は警告を表示します。</summary>
		protected bool GetServiceAppInfo()
		{
			// Both are reset first, so any failure leaves them null.
			this.AppInfo = null;
			this.ModuleInfos = null;
			try
			{
				if (!this.IsModuleRequired)
				{
					// 通常のサービスユーザー情報の取得
					this.AppInfo = this.ServiceManager.GetServiceUserInformation(this.CertResult.ServiceUserId, this.Session.AppId);
				}
				else
				{
					IServiceUserInformation commonUserInfo = null;
					var mergeUserInfo = new Dictionary<string, IServiceUserInformation>();

					foreach (var moduleName in this.ModuleNames)
					{
						// Each module is looked up under AppId followed by the module name, for
						// example AppId "X" and module "A" give "XA"; modules without information
						// are left out of the dictionary.
						var moduleAppId = this.Session.AppId + moduleName;
						var userInfo = this.ServiceManager.GetServiceUserInformation(this.CertResult.ServiceUserId, moduleAppId);
						if (userInfo != null)
						{
							mergeUserInfo[moduleName] = userInfo;
							if (commonUserInfo == null)
							{
								// The first module found supplies the base of the merged
								// information, as a clone so that editing it does not change that
								// module's dictionary entry.
								commonUserInfo = userInfo.Clone() as IServiceUserInformation;
							}
						}
					}

					// Merge rules are: valid if any module is valid, the earliest start date, and
					// the latest end date with 0 meaning no end. Example: end dates d and 0 map to
					// d and Int32.MaxValue; the max is Int32.MaxValue, which is turned back into
					// 0, so the merged contract has no end.
					if (commonUserInfo != null && 0 < mergeUserInfo.Count)
					{
						if (mergeUserInfo.Values.Any(m => m.ServiceValid == ServiceValid.Valid)) commonUserInfo.ServiceValid = ServiceValid.Valid;
						if (mergeUserInfo.Values.Any(m => m.ServiceAppValid == ServiceValid.Valid)) commonUserInfo.ServiceAppValid = ServiceValid.Valid;
						commonUserInfo.StartDate = mergeUserInfo.Values.Min(m => m.StartDate);
						commonUserInfo.EndDate = mergeUserInfo.Values.Max(m => (m.EndDate == 0 ? Int32.MaxValue : m.EndDate));
						if (commonUserInfo.EndDate == Int32.MaxValue) commonUserInfo.EndDate = 0;
					}

					this.AppInfo = commonUserInfo;
					this.ModuleInfos = mergeUserInfo;
					// No module returned information; the exception is caught below, shown, and
					// reported as false.
					if (this.AppInfo == null) throw new TormetoServiceException(ServiceErrorType.AppNotAvailable);
				}
			}
			catch (TormetoServiceException e)
			{
				this.ShowExclamation(e.Message);
				return false;
			}
			return true;
		}

		/// <summary>使用が可能なサービスであるかを判定し、結果によって警告を表示します。</summary>
		protected bool ValidateAppAvailable()
		{
			// Needs a finished sign-in and app lookup; a value of 0 on either validity flag counts
			// as unavailable.
			if (this.CertResult == null || this.AppInfo == null) throw new InvalidOperationException("意図していないタイミングで ValidateAvailable メソッドが呼び出されました。");

			// 契約情報の利用可能チェック
			if (AppInfo.ServiceValid == 0 || AppInfo.ServiceAppValid == 0)
			{
				var message = "このアプリケーションのサービスは、現在利用することができません。" + Environment.NewLine
					+ "契約内容を確認の上、お手数ですが顧客サポートまでお問い合わせください。";
				this.ShowExclamation(message);
				return false;
			}

			// 認証日時を基準にして、契約期間内かどうか判定
			var validDate = new IntDate(this.CertResult.CertDate);
			var startDate = new IntDate(this.AppInfo.StartDate);
			var endDate = new IntDate(this.AppInfo.EndDate);
			// The period is checked against the sign-in date from CertResult, not the local clock.
			// An empty start or end leaves that side open, and && binds tighter than ||, so both
			// boundary days count as inside the period.
			if (startDate != IntDate.Empty && validDate < startDate || endDate != IntDate.Empty && endDate < validDate)
			{
				var message = "このアプリケーションのサービスは、現在利用可能な契約期間ではありません。" + Environment.NewLine
					+ "契約内容を確認の上、お手数ですが顧客サポートまでお問い合わせください。";
				this.ShowExclamation(message);
				return false;
			}

			return true;
		}

		/// <summary>IpManager.Certify で追加に指定可能なパラメーターを指定します。</summary>
		protected void AppendAdditionalCertParameters()
		{
			// 現在の製品と成果物のバージョン情報より生成されたアプリケーション詳細
			var appDetailParameter = this.GetAppDetailParameter();
			// Each extra parameter is appended only when non-empty.
			if (!string.IsNullOrEmpty(appDetailParameter))
			{
				this.ServiceManager.AppendCertParameter("appdetail", appDetailParameter);
			}

			// MAC アドレス
			var macAddress = this.GetMacAddress();
			if (!string.IsNullOrEmpty(macAddress))
			{
				this.ServiceManager.AppendCertParameter("macaddress", macAddress);
			}

			// マシン名
			var machineName = this.GetMachineName();
			if (!string.IsNullOrEmpty(machineName))
			{
				this.ServiceManager.AppendCertParameter("machinename", machineName);
			}

			// ログイン情報
			var certTokenCache = this.GetCertTokenCacheAndDelete();
			// The helper returns the cached login token and invalidates it, so a cached token is
			// sent with one sign-in attempt.
			if (!string.IsNullOrEmpty(certTokenCache))
			{
				this.ServiceManager.AppendCertParameter("certtokenid", certTokenCache);
			}
		}

		/// <summary>認証が成功している状態で IServiceManager.GetServiceUserInformation を複数回呼び出してオプションの情報を取得します。取得に失敗した場合は警告を表示します。</summary>
		public virtual bool GetOptionServices()
		{
			// Needs a signed-in CertResult; OptionServices is reset so a failure leaves it null.
			if (this.CertResult == null) throw new InvalidOperationException("意図していないタイミングで GetOptionServices メソッドが呼び出されました。");

			this.OptionServices = null;
			try
			{
				var list = new List<OptionService>();
				var srcOptionLicenseList = new List<BECommonOptionLicenseTemplate>();

				// PCA共通update、モジュールのオプション認証情報更新時に修正が不要なようにここでリストに追加しておく
				// 共通オプションを取得
				srcOptionLicenseList.AddRange(BECommonEditionInfo.OptionLicenseTemplates);
				// 管理者やドックに必要なモジュール固有のオプションは、登録のタイミングに合わせて参照するためこちらで定義されたオプションリストを参照する
				foreach (var moduleName in this.ModuleNames)
				{
					// Module-specific templates are added only for modules that have an entry;
					// other module names are skipped.
					if (BECommonEditionInfo.ModuleOptionLicenseTemplates.TryGetValue(moduleName, out List<BECommonOptionLicenseTemplate> moduleOptionList))
					{
						srcOptionLicenseList.AddRange(moduleOptionList);
					}
				}

				foreach (var optionLicense in srcOptionLicenseList)
				{
					var option = new OptionService(optionLicense);
					// Each option is looked up under AppId followed by the template's OptionId.
					var optionAppId = this.Session.AppId + option.Template.OptionId;
					option.LicenseInfo = this.ServiceManager.GetServiceUserInformation(this.CertResult.ServiceUserId, optionAppId);
					list.Add(option);
				}

				// 認証日時を基準にして、契約期間内かどうか判定
				var validDate = new IntDate(this.CertResult.CertDate);
				foreach (var option in list)
				{
					var startDate = new IntDate(option.LicenseInfo.StartDate);
					var endDate = new IntDate(option.LicenseInfo.EndDate);
					// Same period rule as ValidateAppAvailable; an option outside its period is
					// marked Invalid but stays in the list.
					if (startDate != IntDate.Empty && validDate < startDate || endDate != IntDate.Empty && endDate < validDate)
					{
						// 契約期間外
						option.LicenseInfo.ServiceAppValid = ServiceValid.Invalid;
					}
				}

				this.OptionServices = list;
			}
			catch (TormetoServiceException e)
			{
				this.ShowExclamation(e.Message);
				return false;
			}
			return true;
		}

		/// <summary>認証が成功している状態で IServiceManager.GetServiceUserInformation を呼び出してサービス情報を取得します。取得に失敗した場合は警告を表示します。</summary>
		public virtual bool GetRSASecurIdService()
		{
			if (CertResult == null) throw new InvalidOperationException("意図していないタイミングで GetRSASecurIdService メソッドが呼び出されました。");

			this.RSASecurIdInfo = null;
			try
			{
				// Looked up under a fixed application id rather than one derived from
				// Session.AppId; a failure shows the message and leaves the property null.
				this.RSASecurIdInfo = this.ServiceManager.GetServiceUserInformation(this.CertResult.ServiceUserId, "RSASecurID");
			}
			catch (TormetoServiceException e)
			{
				this.ShowExclamation(e.Message);
				return false;
			}
			return true;
		}

		/// <summary>認証結果と取得した各種サービス情報を、指定したセッションへ保存します。</summary>
		internal virtual void SaveSessionTo(ICertClientSessionInternal session)
		{
			if (session == null) throw new ArgumentNullException(nameof(session));
			// Needs CertResult and AppInfo. The cert result is stored with a flag that is true for
			// non-interactive sign-in, and module information goes along only when modules are
			// required. ServiceCertId changes only when an ID was typed, so cookie sign-in keeps
			// the previous one.
			if (this.CertResult == null || this.AppInfo == null) throw new InvalidOperationException("意図していないタイミングで SaveSessionTo メソッドが呼び出されました。");

			// 認証情報の保存
			session.SetCertResult(this.CertResult, this.UIInteractive ? false : true);

			// ユーザ毎契約情報の保存
			if (!this.IsModuleRequired)
			{
				session.SetAppInfo(this.AppInfo);
			}
			else
			{
				session.SetAppInfo(this.AppInfo, this.ModuleInfos);
			}

			// サービス認証 ID を更新する
			if (!string.IsNullOrEmpty(InputCertId)) session.ServiceCertId = InputCertId ?? string.Empty;

			// URL 自動切替を有効にする
			session.DefaultCertUrlType = "SCertUrl";

			// オプション情報の保存
			if (this.OptionServices != null)
			{
				// Option and extra-service information are stored only when their lookups have run
				// since sign-in.
				foreach (var service in this.OptionServices)
				{
					var optionId = service.Template.OptionId;
					var licenseInfo = service.LicenseInfo;
					session.SetOptionInfo(optionId, licenseInfo);
				}
			}

			// RSA SecurID サービス情報の保存
			if (this.RSASecurIdInfo != null)
			{
				session.SetRSASecurIdInfo(this.RSASecurIdInfo);
			}
		}

		/// <summary> クラウドサービスへの接続が可能かどうかを試験を行い、試験の結果を返します。</summary>
		public virtual bool AccessTest(out string errorMessage)
		{
			// True when AccessTest for Session.AppId does not throw; a TormetoServiceException
			// gives false with its message, and other exceptions propagate.
			bool available = false;
			errorMessage = null;

			if (this.ServiceManager != null)
			{
				try
				{
					this.ServiceManager.AccessTest(this.Session.AppId);
					available = true;
				}
				catch (TormetoServiceException e)
				{
					errorMessage = e.Message;
				}
			}
			return available;
		}

		/// <summary> クラウドサービスを使用してアプリケーションが使用可能かどうかを取得し、結果に応じた値を返します。</summary>
		public virtual bool CheckAppAvailable(int timeout, int retryCount, int retryWait)
		{
			if (this.CertResult == null) throw new InvalidOperationException("意図していないタイミングで CheckAppAvailable メソッドが呼び出されました。");
			if (timeout < 0) throw new ArgumentException("timeout にマイナス値は指定できません。", nameof(timeout));
			if (retryCount < 0) throw new ArgumentException("retryCount にマイナス値は指定できません。", nameof(retryCount));
			if (retryWait < 0) throw new ArgumentException("retryWait にマイナス値は指定できません。", nameof(retryWait));

			bool available = false;
			// Waits for the network with timeout * 1000, then tries up to retryCount + 1 times,
			// sleeping retryWait seconds after every failure, the last included. Example:
			// retryCount 2 and retryWait 3 give at most three attempts and up to 9 seconds of
			// sleep.
			if (Tool.WaitForNetworkAvailable(timeout * 1000) && this.ServiceManager != null && this.CertResult != null)
			{
				for (int i = 0; i < retryCount + 1; i++)
				{
					try
					{
						this.ServiceManager.CheckAppAvailable(this.CertResult.ServiceUserId);
						this.ServiceManager.AccessTest(this.Session.AppId);
						available = true;
					}
					catch (TormetoServiceException)
					{
						Thread.Sleep(retryWait * 1000);
						continue;
					}
					// Reached only when both calls succeed; a failure goes on to the next attempt.
					break;
				}
			}
			return available;
		}

		/// <summary>サービス認証接続の切断を行います。接続が行われていない場合は何もしません。</summary>
		public virtual void CloseCertService()
		{
			try
			{
				// Errors from Finish are ignored so closing never throws, and the finally block
				// clears all sign-in results either way; ModuleNames and AppName are kept.
				if (this.ServiceManager != null && this.CertResult != null) this.ServiceManager.Finish(this.CertResult.CertTokenId);
			}
			catch { }
			finally
			{
				this.CertResult = null;
				this.AppInfo = null;
				this.ModuleInfos = null;
				this.InputCertId = null;
				this.OptionServices = null;
				this.RSASecurIdInfo = null;
			}
		}

		/// <summary>メッセージ ボックスで警告を表示します。</summary>
		protected virtual void ShowExclamation(string message)
			=> ServiceHelper.ShowExclamation(message);

		protected virtual void ShowInformation(string message)
			=> ServiceHelper.ShowInformation(message);

		/// <summary>IpManager.Certify に渡すアプリケーション詳細を返します。</summary>
		protected virtual string GetAppDetailParameter()
		{
			// With version settings the value looks like "[AppId]AppName
			// PublicVersion-PublicRevision(Build.PublicBuild Patch.FormattedUpdatePatch)",
			// otherwise just "[AppId]AppName".
			if (VersionSettings.Exists())
			{
				var version = VersionSettings.FromFile();
				// 定義したフォーマットに値を当て込め
				return $"[{this.Session.AppId}]{this.AppName ?? string.Empty} {version.PublicVersion}-{version.PublicRevision}(Build.{version.PublicBuild} Patch.{version.FormattedUpdatePatch})";
			}
			else
			{
				return $"[{this.Session.AppId}]{this.AppName ?? string.Empty}";
			}
		}

		/// <summary>IpManager.Certify に渡すコンピューター名を返します。</summary>
		protected virtual string GetMachineName()
			=> Environment.MachineName;

		/// <summary>IpManager.Certify に渡す MAC アドレスを返します。</summary>
		protected virtual string GetMacAddress()
		{
			string macAddress = null;

			// Takes the first adapter in the order GetAllNetworkInterfaces returns, whatever its
			// type or state. PhysicalAddress.ToString gives hex digits without separators and may
			// be empty, in which case no macaddress parameter is sent.
			var network = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault();
			if (network != null)
			{
				macAddress = network.GetPhysicalAddress().ToString();
			}

			return macAddress;
		}

		/// <summary> CertToken (ログイン情報) を取得し、その値を無効にします。</summary>
		protected virtual string GetCertTokenCacheAndDelete()
			=> ServiceHelper.GetCertTokenCacheAndDelete();

		/// <summary> クラウドサービスのメンテナンススケジュールの一覧を取得します。取得に失敗した場合は警告を表示し、空の一覧を設定します。</summary>
		public virtual async Task<bool> GetServiceMaintenancesAsync()
		{
			// Needs a signed-in CertResult.
			if (CertResult == null) throw new InvalidOperationException("意図していないタイミングで GetServiceMaintenances メソッドが呼び出されました。");
			try
			{
				String json;
				var maintenances = new List<MaintenanceSchedule>();
				var basePath = AppDomain.CurrentDomain.BaseDirectory;
				var dumyFilePath = Path.Combine(basePath, "ServiceMaintenance.Dummy.json");
				// A ServiceMaintenance.Dummy.json file in the application base directory replaces
				// the service call. An error reading or parsing it is shown, the list stays empty,
				// and the method still returns true.
				if (File.Exists(dumyFilePath))
				{
					try
					{
						json = string.Empty;
						Tool.ActionWithAggregatedException(() => { json = File.ReadAllText(dumyFilePath, Encoding.UTF8); });
						var dumyMaintenances = JsonConvert.DeserializeObject<List<MaintenanceSchedule>>(json);
						if (dumyMaintenances != null)
						{
							maintenances.AddRange(dumyMaintenances);
						}
					}
					catch (Exception e)
					{
						this.ShowExclamation("ServiceMaintenance.Dummy.jsonの読込中にエラーが発生しました。データの書式などが正しいか確認してください。" + Environment.NewLine
									+ Environment.NewLine + e.Message);
					}
				}
				else
				{
					// ConfigureAwait(false) lets the rest of the method resume without the
					// captured context.
					var serviceMaintenances = await this.ServiceManager.GetServiceMaintenancesAsync(this.CertResult.ServiceUserId).ConfigureAwait(false);
					maintenances.AddRange(serviceMaintenances);
				}

				// Sorted by StartDateTime ascending; List.Sort is not stable, so entries with
				// equal start times may change order.
				maintenances.Sort((m1, m2) => m1.StartDateTime < m2.StartDateTime
											? -1
											: m1.StartDateTime > m2.StartDateTime ? 1 : 0);
				CurrentServiceMaintenances = maintenances;
			}
			catch (TormetoServiceException e)
			{
				// Only service errors are caught: an error-code line is added when a code exists,
				// and the list is set empty while the sign-in stays open. Other exceptions
				// propagate.
				var errorCode = string.IsNullOrEmpty(e.ErrorCode) ? "" : "エラーコード:" + e.ErrorCode;
				this.ShowExclamation(errorCode + Environment.NewLine + e.Message);
				// サービスの認証は取り消さずに、空のメンテナンススケジュールを設定しておく
				CurrentServiceMaintenances = new List<MaintenanceSchedule>();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Pairs an option template with the license information GetOptionServices looked up for
		/// it.
		/// </summary>
		public class OptionService
		{
			public BECommonOptionLicenseTemplate Template { get; }
			public IServiceUserInformation LicenseInfo { get; internal set; }

			public OptionService(BECommonOptionLicenseTemplate template)
				=> Template = template;
		}

		/// <summary>
		/// Mutable holder shared by the interactive sign-in steps; the sign-in dialog fills Id and
		/// CurrentPassword, and the change dialog fills NewPassword.
		/// </summary>
		protected class CertPasswordContext
		{
			public string Id { get; set; }
			public string PartnerId { get; set; }
			public string CurrentPassword { get; set; }
			public string NewPassword { get; set; }

			public CertPasswordContext(string id, string partnerId)
			{
				this.Id = id;
				this.PartnerId = partnerId;
			}
		}
	}
}
