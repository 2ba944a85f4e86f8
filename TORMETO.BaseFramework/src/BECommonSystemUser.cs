/*
 * Holds one system user shared by several applications, plus a list of per-application entries in
 * AppUsers. The per-application properties (level, account use, role, OTP and passwordless flags)
 * read and write the entry whose AppId equals this user's AppId, so AddAppUser must run before
 * those setters or they throw. Passwords are stored as a hash of the plain text and Salt. Built-in
 * users, whose IDs start with "@", are read from an XML file in the application base directory
 * into static caches guarded by one lock. Static Validate* methods check single values, and the
 * instance Validate gathers every failure instead of stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// 共通モジュールのビジネスエンティティです。
    /// </summary>
    [Serializable]
    public class BECommonSystemUser : BusinessEntityBase, IMasterStringId, IEntityUpdateTime
    {
        /// <summary>
        /// エンティティ名。
        /// </summary>
        public const string EntityName = "システムユーザー";

        /// <summary>
        /// ロック名。
        /// </summary>
        public const string LockName = "SystemUser";

        /// <summary>
        /// ビルトインユーザー設定ファイル
        /// </summary>
        public const string BuiltinConfigFile = "TORMETO.BuiltinUser.config";

        /// <summary>
        /// アプリケーション識別ID
        /// </summary>
        public const string AppIdCaption = "アプリケーション識別ID";

        /// <summary>
        /// ユーザーID
        /// </summary>
        public const string UserIdCaption = "ユーザーID";

        /// <summary>
        /// ユーザー名
        /// </summary>
        public const string NameCaption = "ユーザー名";

        /// <summary>
        /// ユーザー略称
        /// </summary>
        public const string ShortNameCaption = "ユーザー略称";

        /// <summary>
        /// アプリケーション認証方法
        /// </summary>
        public const string AppCertifyCaption = "アプリケーション認証方法";

        /// <summary>
        /// Salt値
        /// </summary>
        public const string SaltCaption = "Salt値";

        /// <summary>
        /// パスワード
        /// </summary>
        public const string PasswordCaption = "パスワード";

        /// <summary>
        /// パスワード更新日
        /// </summary>
        public const string PasswordUpdateTimeCaption = "パスワード更新日";

        /// <summary>
        /// パスワード有効区分
        /// </summary>
        public const string PasswordEnabledCaption = "パスワード有効区分";

        /// <summary>
        /// ユーザースコープ
        /// </summary>
        public const string UserScopeCaption = "ユーザースコープ";

        /// <summary>
        /// RSAトークンユーザーID
        /// </summary>
        public const string RSATokenUserIdCaption = "RSAトークンユーザーID";

        /// <summary>
        /// 作成日時
        /// </summary>
        public const string CreateTimeCaption = "作成日時";

        /// <summary>
        /// 更新日時
        /// </summary>
        public const string UpdateTimeCaption = "更新日時";

        /// <summary>
        /// 製品別システムユーザーリスト
        /// </summary>
        public const string AppUsersCaption = "製品別システムユーザーリスト";

        /// <summary>
        /// アプリケーション識別IDの文字数
        /// </summary>
        public const int AppIdLength = 10;

        /// <summary>
        /// ユーザーIDの文字数
        /// </summary>
        public const int UserIdLength = 90;

        /// <summary>
        /// ユーザー名の文字数
        /// </summary>
        public const int NameLength = 50;

        /// <summary>
        /// ユーザー略称
        /// </summary>
        public const int ShortNameLength = 6;

        /// <summary>
        /// Salt値の文字数
        /// </summary>
        public const int SaltLength = 8;

        /// <summary>
        /// 認証方式が「RDBMS認証」の場合のパスワードの文字数
        /// </summary>
        public const int PasswordLength = 128;

        /// <summary>
        /// パスワード入力画面でのパスワードの入力文字数
        /// </summary>
        public const int PasswordInputLength = 16;

        /// <summary>
        /// RSASecurIDのRSAトークンユーザーIDの文字数
        /// </summary>
        public const int RSATokenUserIdLength = 18;

        /// <summary>
        /// RSA SecurIDのワンタイムパスワード秘密鍵
        /// </summary>
        public const string OTPSecretKeyCaption = "ワンタイムパスワード秘密鍵";

        /// <summary>
        /// 組み込みユーザーのユーザーIDリストのキャッシュ
        /// </summary>
        private static List<string> s_BuiltinUserIdsCache;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BECommonSystemUser()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// メンバー変数
        /// </summary>
        private string m_InvalidMessage = string.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BECommonSystemUser(string appId)
        {
            // AppId picks which AppUsers entry the per-application properties use; the
            // parameterless constructor passes an empty string, and AddAppUser() rejects an empty
            // AppId, so AppId must be set before an entry for this user can be added.
            AppId = appId;
            UserId = string.Empty;
            Name = string.Empty;
            ShortName = string.Empty;
            // A new user starts with the password enabled; other value-type properties keep their
            // defaults until set.
            PasswordEnabled = true;
            RSATokenUserId = string.Empty;
            // This is the only place AppUsers is assigned (its setter is private), so the other
            // members use this list without null checks.
            AppUsers = new List<BECommonAppSystemUser>();
            OTPSecretKey = string.Empty;
        }

        #region プロパティー

        /// <summary>
        /// アプリケーション識別ID
        /// </summary>
        public string AppId
        {
            get;
            set;
        }

        /// <summary>
        /// ユーザーID
        /// </summary>
        [OperationLogDetailItem]
        [ToStringParameter]
        public string UserId
        {
            get;
            set;
        }

        /// <summary>
        /// ユーザー名
        /// </summary>
        [OperationLogDetailItem]
        [ToStringParameter]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// ユーザー略称
        /// </summary>
        [OperationLogDetailItem]
        public string ShortName
        {
            get;
            set;
        }

        /// <summary>
        /// アプリケーション認証方法
        /// </summary>
        public ApplicationCertifyType AppCertify
        {
            get;
            set;
        }

        /// <summary>
        /// Salt値
        /// </summary>
        /// <remarks>
        /// パスワードを生成するときに使います。
        /// </remarks>
        public byte[] Salt
        {
            get;
            set;
        }

        /// <summary>
        /// パスワード
        /// </summary>
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// パスワード更新日
        /// </summary>
        public DateTime PasswordUpdateTime
        {
            get;
            set;
        }

        /// <summary>
        /// パスワード有効区分
        /// </summary>
        [OperationLogDetailItem(ConversionExplicitly = true)]
        public bool PasswordEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// ユーザースコープ
        /// </summary>
        public SystemUserScope UserScope
        {
            get;
            set;
        }

        /// <summary>
        /// RSA SecurID のユーザーID
        /// </summary>
        [OperationLogDetailItem(Important = true)]
        public string RSATokenUserId
        {
            get;
            set;
        }

        /// <summary>
        /// ワンタイムパスワード秘密鍵
        /// </summary>
        public string OTPSecretKey
        {
            get;
            set;
        }

        /// <summary>
        /// 作成日時
        /// </summary>
        public DateTime CreateTime
        {
            get;
            set;
        }

        /// <summary>
        /// 更新日時
        /// </summary>
        public DateTime UpdateTime
        {
            get;
            set;
        }

        /// <summary>
        /// ユーザーレベル
        /// </summary>
        [OperationLogDetailItem("ユーザーレベル", Important = true)]
        [ToStringParameter]
        public SystemUserLevel AppUserLevel
        {
            get
            {
                // Looks up the entry for this user's own AppId; with no entry the getter returns
                // NotSetting, so it is safe to read before AddAppUser.
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    return SystemUserLevel.NotSetting;
                }
                return appUser.AppUserLevel;
            }
            set
            {
                // The setter has no entry to store into when none matches AppId, so it throws
                // InvalidOperationException; call AddAppUser() first.
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    throw new InvalidOperationException();
                }
                appUser.AppUserLevel = value;
            }
        }

        /// <summary>
        /// アカウント利用区分
        /// </summary>
        [OperationLogDetailItem("アカウント利用区分", Important = true)]
        public AccountUse AccountUse
        {
            get
            {
                // Same lookup as AppUserLevel: a missing entry reads as AccountUse.NotSetting, and
                // writing without an entry throws.
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    return AccountUse.NotSetting;
                }
                return appUser.AccountUse;
            }
            set
            {
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    throw new InvalidOperationException();
                }
                appUser.AccountUse = value;
            }
        }

        /// <summary>
        /// ユーザーの役割
        /// </summary>
        [OperationLogDetailItem("ユーザーの役割", ConversionExplicitly = true)]
        public SystemUserRole AppUserRole
        {
            get
            {
                // Unlike the other per-application getters, a missing entry yields
                // SystemUserRole.Full rather than a "not set" value.
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    return SystemUserRole.Full;
                }
                return appUser.UserRole;
            }
            set
            {
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    throw new InvalidOperationException();
                }
                appUser.UserRole = value;
            }
        }

        /// <summary>
        /// RSA SecurID サービス 利用区分
        /// </summary>
        [OperationLogDetailItem("RSA SecurID サービス 利用区分", Important = true)]
        public OnetimePasswordUse OTPUse
        {
            get
            {
                // A missing entry reads as NotUse; the setter below throws in that case.
                var appUser = AppUsers.Find(user => user.AppId == AppId);

                if (appUser == null)
                {
                    return OnetimePasswordUse.NotUse;
                }
                return appUser.OTPUse;
            }
            set
            {
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser == null)
                {
                    throw new InvalidOperationException();
                }
                appUser.OTPUse = value;
            }
        }

        /// <summary>
        /// パスワードレス認証利用区分
        /// </summary>
        [OperationLogDetailItem("パスワードレス認証利用区分", Important = true)]
        public PasswordlessUse PasswordlessUse
        {
            get
            {
                // Same pattern: a missing entry reads as PasswordlessUse.NotUse, and the setter
                // throws without an entry.
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser is null)
                {
                    return PasswordlessUse.NotUse;
                }
                return appUser.PasswordlessUse;
            }
            set
            {
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser is null)
                {
                    throw new InvalidOperationException();
                }
                appUser.PasswordlessUse = value;
            }
        }

        /// <summary>
        /// 認証アプリケーション 利用区分
        /// </summary>
        [OperationLogDetailItem("認証アプリケーション 利用区分", Important = true)]
        public OnetimePasswordUse AuthenticatorOTPUse
        {
            get
            {
                // Same pattern: a missing entry reads as NotUse, and the setter throws without an
                // entry.
                var appUser = AppUsers.Find(user => user.AppId == AppId);

                if (appUser is null)
                {
                    return OnetimePasswordUse.NotUse;
                }
                return appUser.AuthenticatorOTPUse;
            }
            set
            {
                var appUser = AppUsers.Find(user => user.AppId == AppId);
                if (appUser is null)
                {
                    throw new InvalidOperationException();
                }
                appUser.AuthenticatorOTPUse = value;
            }
        }


        /// <summary>
        /// 製品別システムユーザーの配列
        /// </summary>
        public List<BECommonAppSystemUser> AppUsers
        {
            get;
            private set;
        }
        #endregion

        #region メソッド

        /// <summary>
        /// 製品別システムユーザーが存在するか調べます
        /// </summary>
        /// <param name="appId">検索するアプリケーション識別ID</param>
        /// <returns>存在する場合はtrue</returns>
        public bool ExistsAppUser(string appId)
        {
            // Matches AppId with ordinal, case-sensitive string equality, the same test the
            // per-application properties use.
            return AppUsers.Exists(user => user.AppId == appId);
        }

        /// <summary>
        /// 製品別システムユーザーを検索
        /// </summary>
        /// <param name="appId">検索するアプリケーション識別ID</param>
        /// <returns>製品別システムユーザー</returns>
        public BECommonAppSystemUser FindAppUser(string appId)
        {
            // Returns the first entry with that AppId, or null when none exists.
            return AppUsers.Find(user => user.AppId == appId);
        }

        /// <summary>
        /// 自アプリケーションの製品別システムユーザーを追加
        /// </summary>
        /// <returns>製品別システムユーザー</returns>
        public BECommonAppSystemUser AddAppUser()
        {
            // Adds the entry for this user's own AppId, which the per-application setters need
            // before they can be used.
            return AddAppUser(AppId);
        }

        /// <summary>
        /// 任意のアプリケーションの製品別システムユーザーを追加
        /// </summary>
        /// <param name="appId">アプリケーション識別ID</param>
        /// <returns>製品別システムユーザー</returns>
        public BECommonAppSystemUser AddAppUser(string appId)
        {
            // An empty AppId or one already present is refused, so each AppId appears at most once
            // and the Find-based properties see a single entry.
            if (String.IsNullOrEmpty(appId) || ExistsAppUser(appId))
            {
                throw new InvalidOperationException();
            }

            var appUser = new BECommonAppSystemUser();
            AppUsers.Add(appUser);
            appUser.AppId = appId;
            // The new entry copies the current UserId. Later changes to UserId are not copied into
            // entries, except by ReplaceDomainIfLocalUser, and Validate reports any mismatch.
            appUser.UserId = UserId;
            return appUser;
        }

        /// <summary>
        /// 自アプリケーションの製品別システムユーザー
        /// </summary>
        /// <returns>存在しない場合はnull</returns>
        public BECommonAppSystemUser CurrentAppUser
        {
            get
            {
                // Null when no entry for this user's AppId has been added yet.
                return AppUsers.Find(user => user.AppId == AppId);
            }
        }

        /// <summary>
        /// ユーザーIDが同じであるか調べます。<br/>
        /// 同じなら true 違うなら false。<br/>
        /// </summary>
        /// <param name="beOther"></param>
        /// <returns></returns>
        public bool EqualsUserId(BECommonSystemUser beOther, DatabaseCollationType collation)
        {
            // A null other user is never equal.
            if (beOther == null)
            {
                return false;
            }

            return EqualsUserId(beOther.UserId, collation);
        }

        /// <summary>
        /// ユーザーIDが同じであるか調べます。<br/>
        /// 同じなら true 違うなら false。<br/>
        /// </summary>
        /// <param name="otherUserId"></param>
        /// <returns></returns>
        public bool EqualsUserId(string otherUserId, DatabaseCollationType collation)
        {
            // Equality follows the given database collation: StringTool.Compare returning 0 counts
            // as the same ID.
            return StringTool.Compare(UserId, otherUserId, collation) == 0;
        }

        /// <summary>
        /// システムユーザーのユーザーエリアキャッシュ項目が変更されているか
        /// </summary>
        /// <param name="beSource"></param>
        /// <returns></returns>
        public bool IsModifiedAreaUserCacheFields(BECommonSystemUser beSource)
        {
            // Compares only the name, short name and per-application level. Each side's level is
            // read through its own AppId entry, and the check returns true at the first
            // difference.
            if (Name != beSource.Name)
            {
                return true;
            }
            if (ShortName != beSource.ShortName)
            {
                return true;
            }
            if (AppUserLevel != beSource.AppUserLevel)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 管理者が設定する項目が変更されているかどうか
        /// </summary>
        /// <param name="beSource">比較元の共通システムユーザーのデータ</param>
        /// <returns></returns>
        public bool IsModifiedAdminFields(BECommonSystemUser beSource)
        {
            // Covers scope, password flag, RSA token ID and the per-application level, account
            // use, role and OTP use. Missing entries compare as the getters' defaults.
            if (UserScope != beSource.UserScope)
            {
                return true;
            }
            if (PasswordEnabled != beSource.PasswordEnabled)
            {
                return true;
            }
            if (AppUserLevel != beSource.AppUserLevel)
            {
                return true;
            }
            if (AccountUse != beSource.AccountUse)
            {
                return true;
            }
            if (AppUserRole != beSource.AppUserRole)
            {
                return true;
            }
            if (RSATokenUserId != beSource.RSATokenUserId)
            {
                return true;
            }
            if (OTPUse != beSource.OTPUse)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Salt値を設定
        /// </summary>
        /// <remarks>
        /// Salt値に設定する値を正しいやり方で設定する
        /// </remarks>
        public void CreateSalt()
        {
            // A new salt makes the existing Password hash unusable, so a password should be
            // re-hashed afterwards.
            Salt = StringTool.CreateSalt();
        }

        /// <summary>
        /// ユーザーIDを元にSalt値を生成
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        public static byte[] CreateSaltByUserId(string userId)
        {
            // The result depends only on userId, so the same ID always yields the same salt;
            // built-in users use this instead of a stored random salt.
            if (string.IsNullOrEmpty(userId))
            {
                throw new InvalidOperationException("Salt値を生成するためのユーザーIDが指定されていません。");
            }

            using (var sha512 = new SHA512Managed())
            {
                var buff = Encoding.UTF8.GetBytes(userId);
                // Example: the UTF-8 bytes of the ID go through SHA-512, which gives 64 bytes, and
                // only the first SaltLength (8) of them are kept as the salt.
                var hashedBuff = sha512.ComputeHash(buff);
                var saltBuff = new byte[SaltLength];
                Array.Copy(hashedBuff, saltBuff, saltBuff.Length);
                return saltBuff;
            }
        }

        /// <summary>
        /// ビジネスエンティティが持つパスワードをハッシュ化
        /// </summary>
        /// <param name="newSaltCreation">新しいSalt値を生成する場合はtrue</param>
        public void ConvertToPasswordHash(string plainPassword, bool newSaltCreation)
        {
            // With false, the current Salt is reused, so it must already have been set by
            // CreateSalt, CreateSaltByUserId or loading.
            if (newSaltCreation)
            {
                CreateSalt();
            }

            // Password now holds the hash and no longer the plain text.
            Password = StringTool.ConvertToPasswordHash(plainPassword, Salt);
        }

        /// <summary>
        /// パスワードを削除（「RDBMS認証」を「OS認証」にする場合に呼ばれます）
        /// </summary>
        public void ClearPassword()
        {
            Password = string.Empty;
        }

        /// <summary>
        /// ローカルユーザーならドメイン部分を*に置き換え
        /// </summary>
        /// <param name="serverComputer">DBサーバー名（省略時はローカルコンピューター名）</param>
        public void ReplaceDomainIfLocalUser(string serverComputer)
        {
            if (AppCertify != ApplicationCertifyType.OSAuth)
            {
                return;
            }

            string replacedUserId;
            // UserId and every AppUsers entry change only when the machine part matched.
            if (ReplaceDomainCore(UserId, serverComputer, out replacedUserId))
            {
                UserId = replacedUserId;
                if (AppUsers != null)
                {
                    // Keeps each per-application entry on the same ID, which
                    // ValidateAppUsersUserId requires.
                    AppUsers.ForEach(appUser => appUser.UserId = UserId);
                }
            }
        }

        /// <summary>
        /// ローカルユーザーならドメイン部分を*に置き換え
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        /// <param name="serverComputer">DBサーバー名（省略時はローカルコンピューター名）</param>
        public static string ReplaceDomainIfLocalUser(string userId, string serverComputer)
        {
            // Unlike the instance method, this one ignores the authentication type and returns the
            // input unchanged when no rewrite applies.
            string replacedUserId;
            if (!ReplaceDomainCore(userId, serverComputer, out replacedUserId))
            {
                return userId;
            }
            return replacedUserId;
        }

        /// <summary>
        /// ローカルユーザーならドメイン部分を*に置き換え
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        /// <param name="serverComputer">DBサーバー名（省略時はローカルコンピューター名）</param>
        /// <param name="replacedUserId">
        /// 置き換えたユーザーID（置き換えなしの場合はnull）
        /// </param>
        /// <returns>置き換えたらtrue、置き換えなしならfalse</returns>
        private static bool ReplaceDomainCore(
            string userId, string serverComputer, out string replacedUserId)
        {
            const string SeparatorStr = "\\";
            // Empty pieces are dropped, so "PC01\taro" gives ["PC01","taro"], while "\taro" gives
            // one piece and "a\b\c" gives three; neither of those is rewritten.
            var parts = userId.Split(new string[] { SeparatorStr }, StringSplitOptions.RemoveEmptyEntries);
            replacedUserId = null;
            if (parts.Length != 2)
            {
                return false;
            }
            // The local machine name is the default; a non-empty serverComputer replaces it.
            var serverName = Environment.MachineName;
            if (!string.IsNullOrEmpty(serverComputer))
            {
                serverName = serverComputer;
            }
            // The machine part is compared ordinally, ignoring case, so "pc01\taro" matches
            // machine "PC01".
            if (string.Compare(
                    parts[0],
                    serverName,
                    StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            // Example: "PC01\taro" becomes "*\taro". Because empty pieces were dropped, a doubled
            // separator also comes out as a single one.
            parts[0] = "*";
            replacedUserId = string.Join(SeparatorStr, parts);
            return true;
        }

        /// <summary>
        /// ユーザー名を切り取り、ユーザー略称の候補を取得
        /// </summary>
        /// <param name="name">ユーザー名</param>
        /// <returns>ユーザー略称の候補</returns>
        public static string CreateShortName(string name)
        {
            // Takes the leading part of the name, limited to ShortNameLength (6), as a suggested
            // short name.
            return StringTool.GetStartSubString(name,
                ShortNameLength);
        }

        /// <summary>
        /// 組み込みユーザーであるか調べます。<br/>
        /// </summary>
        public bool IsBuiltin
        {
            get
            {
                // Decided only by the "@" prefix rule below; the config file is not consulted.
                return IsBuiltinUserId(UserId);
            }
        }

        /// <summary>
        /// 組み込みユーザーであるか調べます。<br/>
        /// </summary>
        public static bool IsBuiltinUserId(string userId)
        {
            // Null or empty IDs are never built-in.
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            // An ordinal prefix check, so only a literal "@" as the first character counts.
            return userId.StartsWith("@", StringComparison.Ordinal);
        }

        /// <summary>
        /// TORMETO.BuiltinUser.config ファイルから組み込みユーザーのユーザーIDのリストを取得する
        /// </summary>
        /// <returns></returns>
        public static List<string> FindBuiltinUserIds()
        {
            // Loaded once and cached. Callers all receive the same list instance, so changing it
            // changes the cache until ResetBuiltinUsers.
            lock (m_SyncLock)
            {
                if (s_BuiltinUserIdsCache == null)
                {
                    s_BuiltinUserIdsCache = FindBuiltinUserIdsFromConfig();
                }
                return s_BuiltinUserIdsCache;
            }
        }

        /// <summary>
        /// ビルトインユーザー設定ファイルから、ビルトインユーザーのユーザーIDのリストを取得する
        /// </summary>
        /// <returns>ビルトインユーザーのIDリスト</returns>
        private static List<string> FindBuiltinUserIdsFromConfig()
        {
            // Stays empty when the file does not exist, and that empty result is cached too.
            var builtinUserIds = new List<string>();

            // TORMETO.BuiltinUser.configファイルのパスを作る
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BuiltinConfigFile);
            if (File.Exists(path))
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                // Selects BuiltinUser elements directly under configuration that carry a UserId
                // attribute.
                foreach (XmlNode node in xmlDoc.SelectNodes("/configuration/BuiltinUser[@UserId]"))
                {
                    var userId = node.Attributes["UserId"].Value;
                    // Entries without the "@" prefix are skipped, so the list agrees with
                    // IsBuiltinUserId.
                    if (!string.IsNullOrEmpty(userId) && userId.StartsWith("@", StringComparison.Ordinal))
                    {
                        builtinUserIds.Add(userId);
                    }
                }
            }

            return builtinUserIds;
        }

        /// <summary>
        /// 組み込みユーザーのキャッシュの排他用オブジェクト
        /// </summary>
        private static readonly object m_SyncLock = new object();

        /// <summary>
        /// 組み込みユーザー#キャッシュ
        /// </summary>
        private static Dictionary<string/*appId + "." + userId*/, BECommonBuiltinUser> s_BuiltinUsersCache =
            new Dictionary<string, BECommonBuiltinUser>();

        /// <summary>
        /// ビルトインユーザーを設定ファイルからを読み込み、共通システムユーザービジネスエンティティとして返却する
        /// </summary>
        /// <param name="appId">アプリケーションID。共通システムユーザービジネスエンティティの場合はnullを指定する。</param>
        /// <param name="userId">ビルトインユーザーのユーザーID</param>
        /// <returns>
        /// <list type="bullet">
        ///   <item>対象のビルトインユーザーが存在する場合、共通システムユーザーのビジネスエンティティを返却する。</item>
        ///   <item>存在しない場合はnullを返却</item>
        /// </list>
        /// </returns>
        public static BECommonSystemUser LoadBuiltin(string appId, string userId)
        {
            // Shares m_SyncLock with FindBuiltinUserIds and ResetBuiltinUsers, so cache reads,
            // fills and clears do not interleave.
            lock (m_SyncLock)
            {
                // Example: appId "APP1" and userId "@admin" give "APP1.@admin"; a null appId gives
                // ".@admin", so common and per-application loads are cached separately.
                var cacheKey = string.Format("{0}.{1}", appId ?? string.Empty, userId ?? string.Empty);
                if (!s_BuiltinUsersCache.ContainsKey(cacheKey))
                {
                    // A null result (no file or no matching user) is cached too, so the file is
                    // not read again for that key until a reset.
                    s_BuiltinUsersCache[cacheKey] = LoadBuiltinFromConfig(appId, userId);
                }
                // A clone is returned, so callers can change it without touching the cached
                // object; a cached null stays null.
                return s_BuiltinUsersCache[cacheKey]?.Clone() as BECommonSystemUser;
            }
        }

        /// <summary>
        /// ビルトインユーザーを設定ファイルから共通システムユーザービジネスエンティティとして取得する
        /// </summary>
        /// <param name="appId">アプリケーションID。共通システムユーザービジネスエンティティの場合はnullを指定する。</param>
        /// <param name="userId">ビルトインユーザーのユーザーID</param>
        /// <returns>
        /// <list type="bullet">
        ///   <item>対象のビルトインユーザーが存在する場合、共通システムユーザーのビジネスエンティティを返却する。</item>
        ///   <item>存在しない場合はnullを返却</item>
        /// </list>
        /// </returns>
        private static BECommonBuiltinUser LoadBuiltinFromConfig(string appId, string userId)
        {
            // TORMETO.BuiltinUser.configファイルのパスを作る
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BuiltinConfigFile);
            // No config file means no built-in user.
            if (!File.Exists(path))
            {
                return null;
            }

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(path);
            XmlNode node = null;
            // Takes the first element whose UserId matches exactly with ordinal comparison; unlike
            // FindBuiltinUserIdsFromConfig, no "@" prefix is required here.
            foreach (XmlNode candidate in xmlDoc.SelectNodes("/configuration/BuiltinUser[@UserId]"))
            {
                if (candidate.Attributes["UserId"].Value == userId)
                {
                    node = candidate;
                    break;
                }
            }
            if (node == null)
            {
                return null;
            }

            // 空文字対策
            var getStringElement = new Func<string, string>(
                (string tag) =>
                    {
                        // Returns "(不明)" when the child element is missing or has no text;
                        // otherwise it returns the trimmed text.
                        var element = node.SelectSingleNode(tag);
                        if (element == null ||
                            string.IsNullOrEmpty(element.InnerText))
                        {
                            return "(不明)";
                        }

                        return element.InnerText.Trim();
                    });

            // Returns 0 when the child element is missing or its text is not an Int32.
            var getInt32Element = new Func<string, int>(
                (string tag) =>
                    {
                        int value;
                        var element = node.SelectSingleNode(tag);
                        if (element == null ||
                            !int.TryParse(element.InnerText, out value))
                        {
                            return 0;
                        }

                        return value;
                    });

            // ビルトインユーザービジネスエンティティを生成する
            var beUser = new BECommonBuiltinUser(appId);
            // The salt set next is derived from this ID, so a loaded built-in user always has the
            // same salt.
            beUser.UserId = userId;

            // saltの値をuseridを元に生成しておく
            beUser.Salt = CreateSaltByUserId(userId);

            // 持つ値
            beUser.Name = getStringElement("UserName");
            beUser.ShortName = getStringElement("UserShortName");
            // Password holds the result of Tool.DecodeByTripleDES on the file's text, not a hash;
            // ExistBuiltinUser hashes it before comparing.
            beUser.Password = Tool.DecodeByTripleDES(getStringElement("Password"));
            // Built-in users are always RDBMS-authenticated, so ValidatePassword applies its
            // required and length checks to them.
            beUser.AppCertify = ApplicationCertifyType.RDBMSAuth;
            // With an appId, AddAppUser runs first because the per-application setters throw
            // without an entry. With null, no entry exists and those getters return their
            // defaults.
            if (!string.IsNullOrEmpty(appId))
            {
                beUser.AddAppUser();
                beUser.AppUserLevel = SystemUserLevel.Admin;
                beUser.AccountUse = AccountUse.Valid;
                beUser.AppUserRole = SystemUserRole.Full;
            }

            // Missing or non-numeric AreaUserId becomes 0.
            beUser.AreaUserId = getInt32Element("AreaUserId");
            return beUser;
        }

        /// <summary>
        /// ユーザーが組み込みユーザー情報に存在するか
        /// </summary>
        /// <param name="userId">ユーザーID</param>
        /// <param name="hashedPassword">ハッシュ化したパスワード</param>
        /// <returns></returns>
        public static bool ExistBuiltinUser(string userId, string hashedPassword)
        {
            // The ID must be in the config-derived list (which needs the "@" prefix) before the
            // entity is loaded with a null appId.
            if (FindBuiltinUserIds().Any(x => x == userId))
            {
                var beBuiltinUser = LoadBuiltin(null, userId);
                if (beBuiltinUser != null)
                {
                    // The loaded clone holds the decoded password, which is hashed here with the
                    // ID-derived salt (false keeps that salt); only the clone changes, not the
                    // cache.
                    string plainPassword = beBuiltinUser.Password;
                    beBuiltinUser.ConvertToPasswordHash(plainPassword, false);

                    // Exact ordinal comparison of hash strings; any mismatch, missing user or
                    // missing file gives false.
                    if (beBuiltinUser.Password == hashedPassword)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// ビルトインユーザー情報のキャッシュをリフレッシュする
        /// </summary>
        /// <remarks>テスト用メンバ</remarks>
        internal static void ResetBuiltinUsers()
        {
            // Clears both caches under the shared lock, so the next calls reread the config file.
            lock (m_SyncLock)
            {
                s_BuiltinUserIdsCache = null;
                s_BuiltinUsersCache.Clear();
            }
        }
        #endregion

        #region バリデーション

        /// <summary>
        /// 製品別システムユーザーのユーザーIDのバリデーションを行います。
        /// </summary>
        /// <param name="appUsers">製品別システムユーザー</param>
        /// <param name="userId">ユーザーID</param>
        /// <returns></returns>
        public static bool ValidateAppUsersUserId(List<BECommonAppSystemUser> appUsers,
            string userId, bool throwOnError, Object tag)
        {
            // Every entry must carry exactly this UserId (ordinal comparison); the first mismatch
            // throws, and an empty list passes.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                        // ユーザーIDが一致しない製品別システムユーザーが存在しない事
                        foreach (var appUser in appUsers)
                        {
                            if (userId != appUser.UserId)
                            {
                                var message = string.Format(
                                    "共通システムユーザーのUserId [{0}] と一致しない製品別システムユーザー [{1}] が存在しています。",
                                    userId,
                                    appUser.UserId);
                                throw new TormetoBEException(
                                    BECommonSystemUser.AppUsersCaption,
                                    message,
                                    tag);
                            }
                        }
                    });
        }

        /// <summary>
        /// 製品別システムユーザーのアプリケーションIDのバリデーションを行います。
        /// </summary>
        public static bool ValidateAppUsersAppId(List<BECommonAppSystemUser> appUsers,
            string appId, bool throwOnError, Object tag)
        {
            // At least one entry must have this AppId, so an empty list fails.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                        // アプリケーションIDが一致する製品別システムユーザーが存在する事
                        if (!appUsers.Exists(appUser => appUser.AppId == appId))
                        {
                            var message = string.Format(
                                "共通システムユーザーに設定しているアプリケーション識別ID [{0}] に対応する製品別システムユーザーが存在しません。",
                                appId);
                            throw new TormetoBEException(
                                AppUsersCaption,
                                message,
                                tag);
                        }
                    });
        }

        /// <summary>
        /// アプリケーションIDのバリデーションを行います。
        /// </summary>
        public static bool ValidateAppId(string appId, bool throwOnError,
            Object tag)
        {
            // Checks run in this order: required, at most AppIdLength (10), not empty, half-width
            // characters; the first failing check throws.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // 入力必須
                        EntityValidator.CheckNull(
                            appId, AppIdCaption, tag);
                // 桁数チェック。
                        EntityValidator.CheckLength(
                            appId, AppIdLength, AppIdCaption, tag);
                // 空文字の禁止
                        EntityValidator.CheckEmpty(
                            appId, AppIdCaption, tag);
                // 半角文字。
                        EntityValidator.CheckHarfCharacters(
                            appId, AppIdCaption, tag);
                    });
        }

        /// <summary>
        /// ユーザーIDのバリデーションを行います。
        /// </summary>
        public static bool ValidateUserId(string userId, ApplicationCertifyType appCertify, bool throwOnError,
            Object tag)
        {
            // The length limit is UserIdLength (90). The later checks depend on the authentication
            // type.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // 入力必須
                        EntityValidator.CheckNull(
                            userId, UserIdCaption, tag);
                // 桁数チェック。
                        EntityValidator.CheckLength(
                            userId, UserIdLength, UserIdCaption, tag);
                // 空文字の禁止
                        EntityValidator.CheckEmpty(
                            userId, UserIdCaption, tag);
                // OS認証の場合は[domain]\[userid]の形式になります。
                        string pattern = (appCertify == ApplicationCertifyType.OSAuth) ?
                            @"^([^\\]+)\\([^\\]+)$" : @"^([^\\]+)$";
                        // OS authentication needs exactly one backslash with non-empty text on
                        // both sides, for example "DOMAIN\taro"; other types forbid a backslash
                        // anywhere.
                        EntityValidator.CheckStringByRegex(
                            userId, pattern, UserIdCaption, tag);

                // 禁止文字をチェックする
                        string regex = @"[\/]|[\[]|[\]]|[:]|[<]|[>]|[\+]|[=]|[;]|[\,]|[\?]|[\*]|[@]|[""]|[\|]";

                // 禁止文字チェック文字列
                        string targetString = userId;

                        // A verbatim string holding one backslash, used to find the "*\" prefix.
                        string separatorStr = @"\";

                // RDBMS認証の場合は「\」も禁止文字とし、OS認証で「*\」から始まる場合はユーザー部分のみを判定する。
                        if (appCertify == ApplicationCertifyType.RDBMSAuth)
                        {
                            // RDBMS IDs also forbid the backslash itself.
                            regex = regex + @"|[\\]";
                        }
                        else if (appCertify == ApplicationCertifyType.OSAuth)
                        {
                            // An ID rewritten by ReplaceDomainIfLocalUser starts with "*\", and
                            // "*" is forbidden, so only the user part is checked. Other OS IDs are
                            // checked whole, and the backslash is allowed there.
                            if (userId.StartsWith("*" + separatorStr))
                            {
                                var split = userId.Split(new string[] { separatorStr }, StringSplitOptions.None);
                                // Example: "*\taro" splits into ["*","taro"], and only "taro" is
                                // checked.
                                targetString = split[1];
                            }
                        }

                        var kinsokuRegex = new Regex(regex);
                        // Only the first forbidden character found is reported, and the pattern is
                        // passed along with the exception.
                        var match = kinsokuRegex.Match(targetString);
                        if (match.Success)
                        {
                            var message = string.Format(
                                "UserId [{0}] に禁則文字 [{1}] が含まれています。",
                                targetString,
                                match.Value);
                            throw new TormetoBEStringRegexException(
                                UserIdCaption,
                                message,
                                tag,
                                regex);
                        }
                    });
        }

        /// <summary>
        /// ユーザー名のバリデーションを行います。
        /// </summary>
        public static bool ValidateName(string name, bool throwOnError,
            Object tag)
        {
            // Checks required, at most NameLength (50) and not empty, in that order.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // 入力必須
                        EntityValidator.CheckNull(
                            name, NameCaption, tag);
                // 桁数チェック。
                        EntityValidator.CheckLength(
                            name, NameLength, NameCaption, tag);
                // 空文字の禁止
                        EntityValidator.CheckEmpty(
                            name, NameCaption, tag);
                    });
        }

        /// <summary>
        /// ユーザー略称のバリデーションを行います。
        /// </summary>
        public static bool ValidateShortName(string shortName, bool throwOnError,
            Object tag)
        {
            // Checks required, at most ShortNameLength (6) and not empty; CreateShortName produces
            // a candidate within that limit.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // 入力必須
                        EntityValidator.CheckNull(
                            shortName, ShortNameCaption, tag);
                // 桁数チェック。
                        EntityValidator.CheckLength(
                            shortName, ShortNameLength, ShortNameCaption, tag);
                // 空文字の禁止
                        EntityValidator.CheckEmpty(
                            shortName, ShortNameCaption, tag);
                    });
        }

        /// <summary>
        /// アプリケーション認証方法のバリデーションを行います。
        /// </summary>
        public static bool ValidateAppCertifyType(ApplicationCertifyType appCertify, bool throwOnError, Object tag)
        {
            // Rejects values that are not members of ApplicationCertifyType.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // アプリケーション認証方法の入力チェック
                        EntityValidator.CheckEnum(appCertify, typeof(ApplicationCertifyType), AppCertifyCaption, tag);
                    });
        }


        /// <summary>
        /// パスワードのバリデーションを行います。
        /// </summary>
        public static bool ValidatePassword(string password, ApplicationCertifyType appCertify, bool throwOnError,
            Object tag)
        {
            // Rules depend on authentication type; any other value has no password check.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                        // OS認証の場合はパスワードはNullか空でなければならない。
                        if (appCertify == ApplicationCertifyType.OSAuth)
                        {
                            // OS-authenticated users must have no password, which is the state
                            // ClearPassword leaves.
                            if (!string.IsNullOrEmpty(password))
                            {
                                var message = "OS認証のユーザーのパスワードはnull、または空文字でなければなりません。";
                                throw new TormetoBEException(
                                    PasswordCaption,
                                    message,
                                    tag);
                            }
                        }
                        else if (appCertify == ApplicationCertifyType.RDBMSAuth)
                        {
                            // 入力必須
                            EntityValidator.CheckNull(
                                password, PasswordCaption, tag);
                            // 桁数チェック。ハッシュ化してから正確な値になる。
                            EntityValidator.CheckLength(
                                password, PasswordLength, PasswordCaption, tag);
                            // 半角文字
                            EntityValidator.CheckHarfCharacters(
                                password, PasswordCaption, tag);
                        }
                    });
        }


        /// <summary>
        /// パスワード更新日のバリデーションを行います。
        /// </summary>
        public static bool ValidatePasswordUpdateTime(DateTime passwordUpdateTime, bool throwOnError, Object tag)
        {
            // Runs the required check for the password update time.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // 入力必須
                        EntityValidator.CheckNull(
                            passwordUpdateTime, PasswordUpdateTimeCaption, tag);
                    });
        }

        /// <summary>
        /// パスワード有効区分のバリデーションを行います。
        /// </summary>
        public static bool ValidatePasswordEnabled(bool passwordEnabled, bool throwOnError, Object tag)
        {
            // Runs the required check for the password-enabled flag.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                // 入力必須
                        EntityValidator.CheckNull(
                            passwordEnabled, PasswordEnabledCaption, tag);
                    });
        }

        /// <summary>
        /// ユーザースコープのバリデーションを行います。
        /// </summary>
        public static bool ValidateSystemUserScope(SystemUserScope userScope, bool throwOnError, Object tag)
        {
            // Rejects values that are not members of SystemUserScope.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                        // ユーザースコープの入力チェック
                        EntityValidator.CheckEnum(userScope, typeof(SystemUserScope), UserScopeCaption, tag);
                    });
        }

        /// <summary>
        /// RSAトークンユーザーIDのバリデーションを行います。
        /// </summary>
        public static bool ValidateRSATokenUserId(string rsaTokenUserId, bool throwOnError, Object tag)
        {
            // Required and at most RSATokenUserIdLength (18); the character pattern applies only
            // to a non-empty value.
            return ValidateItemHelper(throwOnError,
                () =>
                {
                    // 入力必須
                    EntityValidator.CheckNull(
                        rsaTokenUserId, RSATokenUserIdCaption, tag);
                    // 桁数チェック。
                    EntityValidator.CheckLength(
                        rsaTokenUserId, RSATokenUserIdLength, RSATokenUserIdCaption, tag);
                    // 半角英数と_と-のみ
                    if (!string.IsNullOrEmpty(rsaTokenUserId))
                    {
                        // Allows ASCII letters, digits, underscore and hyphen, for example
                        // "user_01-a".
                        string pattern = @"^[a-zA-Z0-9_-]+$";
                        EntityValidator.CheckStringByRegex(
                            rsaTokenUserId, pattern, RSATokenUserIdCaption, tag);
                    }
                });
        }

        /// <summary>
        /// 作成日時のバリデーションを行います。
        /// </summary>
        public static bool ValidateCreateTime(DateTime createTime, bool throwOnError, Object tag)
        {
            // Runs the required check for the creation time.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                        // 入力必須
                        EntityValidator.CheckNull(
                            createTime, CreateTimeCaption, tag);
                    });
        }

        /// <summary>
        /// 更新日時のバリデーションを行います。
        /// </summary>
        public static bool ValidateUpdateTime(DateTime updateTime, bool throwOnError, Object tag)
        {
            // Runs the required check for the update time.
            return ValidateItemHelper(throwOnError,
                () =>
                    {
                        // 入力必須
                        EntityValidator.CheckNull(
                            updateTime, UpdateTimeCaption, tag);
                    });
        }

        /// <summary>
        /// OTP秘密鍵のバリデーション
        /// </summary>
        /// <param name="otpSecretKey">OTP秘密鍵</param>
        /// <param name="throwOnError"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static bool ValidateOTPSecretKey(string otpSecretKey, bool throwOnError,Object tag)
        {
            // Required first; the character check then runs only for a non-empty key.
            return ValidateItemHelper(throwOnError, () =>
            {
                // 入力必須
                EntityValidator.CheckNull(
                    otpSecretKey, OTPSecretKeyCaption, tag);
                // 正規表現
                // （使用文字： A-Z、2-7）
                if (!string.IsNullOrEmpty(otpSecretKey))
                {
                    // Only uppercase A–Z and digits 2–7 are allowed (the Base32 alphabet), so a
                    // lowercase key fails.
                    string pattern = @"^[A-Z2-7]*$";
                    EntityValidator.CheckStringByRegex(
                        otpSecretKey, pattern, OTPSecretKeyCaption, tag);
                }
            });
        }
        #endregion
        #region インターフェイス

        /// <summary>
        /// [インターフェイス] 検証エラーの説明を取得します。
        /// </summary>
        public string GetInvalidMessage()
        {
            // Holds the text from the last Validate call that failed.
            return m_InvalidMessage;
        }

        /// <summary>
        /// [インターフェース] 検証を行います。
        /// </summary>
        public bool Validate()
        {
            // Each check gets its own try/catch, so every TormetoBEException message is collected.
            // Exceptions of other types still propagate and end validation.
            var errorMessage = new StringBuilder();

            try
            {
                // Each check is passed its own value as the tag.
                ValidateAppId(AppId, true, AppId);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateUserId(UserId, AppCertify, true, UserId);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateName(Name, true, Name);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateShortName(ShortName, true, ShortName);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateAppCertifyType(AppCertify, true, AppCertify);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                // Uses AppCertify to pick the password rules, so AppCertify must be set before
                // validating.
                ValidatePassword(Password, AppCertify, true, Password);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidatePasswordUpdateTime(PasswordUpdateTime, true, PasswordUpdateTime);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidatePasswordEnabled(PasswordEnabled, true, PasswordEnabled);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateSystemUserScope(UserScope, true, UserScope);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateRSATokenUserId(RSATokenUserId, true, RSATokenUserId);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateCreateTime(CreateTime, true, CreateTime);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateUpdateTime(UpdateTime, true, UpdateTime);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                // Catches AppUsers entries left with an older UserId after UserId changed.
                ValidateAppUsersUserId(AppUsers, UserId, true, AppUsers);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                // Fails when AddAppUser has not been called for this user's AppId.
                ValidateAppUsersAppId(AppUsers, AppId, true, AppUsers);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            try
            {
                ValidateOTPSecretKey(OTPSecretKey, true, OTPSecretKey);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            // 製品システムユーザのValidate
            foreach (var appUser in AppUsers)
            {
                // Each per-application entry's own messages are appended after this user's
                // messages.
                if (!appUser.Validate())
                {
                    errorMessage.AppendLine(appUser.GetInvalidMessage());
                }
            }

            if (0 < errorMessage.Length)
            {
                // The message is assigned only on failure, so a later successful Validate leaves
                // the previous text in place.
                m_InvalidMessage = errorMessage.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// [インターフェイス] 単一のキーを取得、または設定します。
        /// </summary>
        string IMasterStringId.Id
        {
            get
            {
                // The single master key is the user ID.
                return UserId;
            }
            set
            {
                UserId = value;
            }
        }
        #endregion

        #region IMasterEntity メンバー

        /// <summary>
        ///[インターフェイス] 表示用のエンティティ名
        /// </summary>
        /// <returns></returns>
        string IMasterEntity.DisplayEntity
        {
            get
            {
                // Display name for the entity, taken from EntityName.
                return EntityName;
            }
        }
        #endregion
    }
}
