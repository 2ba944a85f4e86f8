/*
 * Data-access extensions for an application's system database area, used over SqlConnection or
 * Saas2Connection. BuildCommand opens the connection if needed and binds an anonymous object's
 * properties as @-named parameters, and every query here goes through it. Most async methods first
 * check that the connection points at the system area, then move onto a thread-pool thread before
 * running synchronous ADO.NET calls. The user and area queries start from GetSystemInfoAsync,
 * whose AppCertify value selects which users count and whether a password is checked;
 * GetAvailavleDataAreasAsync also switches the connection into each data area and back.
 */
using Dapper;
using EDocConvert.Models;
using TORMETO.BaseFramework;
using TORMETO.SaasClient2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EDocConvert
{
    static class TormetoAppUtility
    {
        /// <summary>
        /// IDBConnection用のコマンドを構築する。
        /// </summary>
        public static IDbCommand BuildCommand(this IDbConnection connection, string sql, object param = null, IDbTransaction transaction = null)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (string.IsNullOrEmpty(sql)) throw new ArgumentException($"{nameof(sql)} を NULL または空にすることはできません。", nameof(sql));

            // コネクションが開いていない場合は、開いておく。
            if (connection.State != ConnectionState.Open)
            {
                // Callers may pass a closed connection; it is opened here and not closed by this
                // method.
                connection.Open();
            }

            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }
            // Connection types are checked only when param is non-null; a parameterless command is
            // built for any IDbConnection.
            if (param != null)
            {
                // Each public instance property becomes one parameter named @ plus its name, e.g.
                // new { AppId = x } binds @AppId.
                foreach (var prop in param.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
                {
                    var value = prop.GetValue(param);
                    // Enum values are sent as their int value, e.g. DataAreaStatus.Healthy binds
                    // as a number.
                    if (value is Enum) value = (int)value;
                    if (connection is SqlConnection)
                    {
                        cmd.Parameters.Add(new SqlParameter($"@{prop.Name}", value));
                    }
                    else if (connection is Saas2Connection)
                    {
                        cmd.Parameters.Add(new Saas2Parameter($"@{prop.Name}", value));
                    }
                    else
                    {
                        throw new NotSupportedException($"{connection.GetType()} はサポートされていません。");
                    }
                }
            }
            return cmd;
        }

        /// <summary>
        /// IDBConnection用のコマンドを構築し、クエリを実行する。
        /// </summary>
        public static async Task<int> ExecuteNonQueryAsync(this IDbConnection connection, string sql, object param = null, IDbTransaction transaction = null)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            using (var cmd = BuildCommand(connection, sql, param, transaction))
            {
                // Awaiting a short delay with ConfigureAwait(false) normally moves the rest onto a
                // thread-pool thread, so the synchronous ExecuteNonQuery does not block the
                // caller's context.
                await Task.Delay(1).ConfigureAwait(false);
                return cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// IDbConnection がシステム領域に接続していることを確認する。接続していない場合、エラーを発生する。
        /// </summary>
        public static void ValidateUsingSystemArea(this IDbConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            // The database name must be P10V01C, three digits and SYS, in any letter case; a null
            // name is tested as empty and fails.
            if (!Regex.IsMatch(connection.Database ?? string.Empty, @"^P10V01C\d{3}SYS$", RegexOptions.IgnoreCase | RegexOptions.Compiled))
                throw new ArgumentException($"{nameof(IDbConnection)} の接続先がシステム領域ではありません。");
        }

        public static async Task<TormetoSystemInfo> GetSystemInfoAsync(this IDbConnection connection, string appId)
        {
            connection.ValidateUsingSystemArea();
            await Task.Delay(1).ConfigureAwait(false);

            var sql = $"SELECT AppId, AppCertify, LogOnStyle FROM Common_App_SystemInfo WHERE AppId = @AppId;";
            using (var cmd = BuildCommand(connection, sql, new { AppId = appId }))
            using (var reader = cmd.ExecuteReader())
            {
                // Only the first row for the AppId is used.
                if (!reader.Read())
                    throw new Exception($"システム情報は登録されていません。");
                // Ordinals advance with i++ in SELECT column order, so the initializer order must
                // match the column list; both enum columns are read as 16-bit integers.
                var i = 0;
                return new TormetoSystemInfo
                {
                    AppId = reader.GetStringTrimEnd(i++),
                    AppCertify = (ApplicationCertifyType)reader.GetInt16(i++),
                    LogOnStyle = (LogOnUserInputType)reader.GetInt16(i++),
                };
            }
        }

        public static async Task<DatabaseCollationType> GetCollationAsync(this IDbConnection connection)
        {
            connection.ValidateUsingSystemArea();
            await Task.Delay(1).ConfigureAwait(false);

            // データベースの既定の照合順序を問い合わせる
            if (connection is SqlConnection)
            {
                // The collation is asked of the current database, which ValidateUsingSystemArea
                // has already required to be the system area.
                using (var cmd = connection.BuildCommand("SELECT DATABASEPROPERTYEX(@Database, 'Collation');", new { Database = connection.Database }))
                {
                    var collation = cmd.ExecuteScalar() as string;
                    // Example: "Japanese_90_CI_AS" maps to Japanese_CI_AS and "Japanese_90_BIN2"
                    // to Japanese_CS_AS; any other collation throws.
                    if (Regex.IsMatch(collation, @"^Japanese_.*_CI_AS", RegexOptions.IgnoreCase))
                    {
                        return DatabaseCollationType.Japanese_CI_AS;
                    }
                    else if (Regex.IsMatch(collation, @"^Japanese_.*_BIN", RegexOptions.IgnoreCase))
                    {
                        return DatabaseCollationType.Japanese_CS_AS;
                    }
                    throw new Exception($"データベース '{connection.Database}' には不明な照合順序 '{collation}' が設定されています。");
                }
            }
            else if (connection is Saas2Connection)
            {
                // Saas2 connections are not queried and always report Japanese_CS_AS.
                return DatabaseCollationType.Japanese_CS_AS;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// OS上での現在のユーザー名を取得する。
        /// </summary>
        public static string GetCurrentOSUserId()
        {
            var osUserId = WindowsIdentity.GetCurrent().Name;
            if (Tool.IsWorkgroupEnvironment)
            {
                // ワークグループ環境の場合は WSID は引き継がれないので * に置き換える。
                osUserId = Regex.Replace(osUserId, @"^[^\\]+\\(.*)", m => $@"*\{m.Groups[1].Value}");
            }
            return osUserId;
        }

        /// <summary>
        /// システムユーザー認証を行う
        /// </summary>
        public static bool VerifySystemUserPassword(string plainPassword, string hashedPassword, byte[] salt)
        {
            using (var rng = new RNGCryptoServiceProvider())
            using (var haser = SHA512.Create())
            {
                // The password is taken as ASCII bytes (empty when null), the salt appended, then
                // hashed with SHA-512 and written as uppercase hex. Example: a 2-byte password
                // with an 8-byte salt gives a 10-byte buffer with the salt at offsets 2 to 9, and
                // the 64-byte hash becomes 128 hex characters.
                var buf = Encoding.ASCII.GetBytes(plainPassword ?? String.Empty);
                Array.Resize(ref buf, buf.Length + salt.Length);
                Buffer.BlockCopy(salt, 0x0000, buf, buf.Length - salt.Length, salt.Length);
                var hashed = string.Join(string.Empty, haser.ComputeHash(buf).Select(x => string.Format("{0:X02}", x)));
                // Compared ignoring case, so a stored hash in lowercase hex still matches.
                return string.Equals(hashed, hashedPassword, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static async Task<IEnumerable<TormetoSysUser>> GetSysUsersAsync(this IDbConnection connection, string appId)
        {
            connection.ValidateUsingSystemArea();
            await Task.Delay(1).ConfigureAwait(false);
            // The application's AppCertify decides which global user records are listed.
            var sysInfo = await GetSystemInfoAsync(connection, appId).ConfigureAwait(false);

            // Users are limited to those registered for this AppId with the application's certify
            // type, ordered by UserId; an empty list is returned when none match.
            var sql = $@"
SELECT GUser.UserId, GUser.Name, AUser.AccountUse, GUser.Salt, GUser.Password FROM Common_Global_SystemUser AS GUser
INNER JOIN Common_App_SystemUser AS AUser ON AUser.UserId = GUser.UserId
WHERE GUser.AppCertify = @AppCertify AND AUser.AppId = @AppId
ORDER BY GUser.UserId;
";
            using (var cmd = BuildCommand(connection, sql, new { AppCertify = sysInfo.AppCertify, AppId = appId }))
            using (var reader = cmd.ExecuteReader())
            {
                var items = new List<TormetoSysUser>();
                while (reader.Read())
                {
                    // Same column-order rule as in GetSystemInfoAsync.
                    var i = 0;
                    var item = new TormetoSysUser
                    {
                        UserId = reader.GetStringTrimEnd(i++),
                        Name = reader.GetStringTrimEnd(i++),
                        AccountUse = (AccountUse)reader.GetInt16(i++),
                        Salt = reader.GetBytes(i++, 8),
                        Password = reader.GetStringTrimEnd(i++),
                    };
                    items.Add(item);
                }
                return items;
            }
        }

        /// <summary>
        /// Completes normally when logon is allowed and throws with a user-facing message
        /// otherwise; an unknown user and a wrong password give the same message.
        /// </summary>
        public static async Task ValidateSystemUserAsync(this IDbConnection connection, string appId, string sysuserId, string plainPassword)
        {
            connection.ValidateUsingSystemArea();
            await Task.Delay(1).ConfigureAwait(false);
            var sysInfo = await GetSystemInfoAsync(connection, appId).ConfigureAwait(false);

            // Under RDBMS authentication the given ID is looked up and its password checked;
            // otherwise the current OS user replaces it and no password is checked.
            sysuserId = sysInfo.AppCertify == ApplicationCertifyType.RDBMSAuth ? sysuserId : GetCurrentOSUserId();
            var sql = $@"
SELECT GUser.UserId, GUser.Name, AUser.AccountUse, GUser.Salt, GUser.Password FROM Common_Global_SystemUser AS GUser
INNER JOIN Common_App_SystemUser AS AUser ON AUser.UserId = GUser.UserId
WHERE GUser.UserId = @UserId AND GUser.AppCertify = @AppCertify AND AUser.AppId = @AppId;
";
            using (var cmd = BuildCommand(connection, sql, new { UserId = sysuserId, AppCertify = sysInfo.AppCertify, AppId = appId }))
            using (var reader = cmd.ExecuteReader())
            {
                // システムユーザーが存在しない場合は LogOn 失敗。
                if (!reader.Read())
	                throw new Exception($"ログインできません。ユーザーIDまたはパスワードが正しくありません。");

                var i = 0;
                var sysUser = new TormetoSysUser
                {
                    UserId = reader.GetStringTrimEnd(i++),
                    Name = reader.GetStringTrimEnd(i++),
                    AccountUse = (AccountUse)reader.GetInt16(i++),
                    Salt = reader.GetBytes(i++, 8),
                    Password = reader.GetStringTrimEnd(i++),
                };

                // アカウントが無効な場合は LogOn 失敗。
                if (sysUser.AccountUse != AccountUse.Valid)
                    throw new Exception($"ユーザー '{sysuserId}' のアカウントは現在無効です。");

                // パスワードの判定
                if (sysInfo.AppCertify == ApplicationCertifyType.RDBMSAuth && !VerifySystemUserPassword(plainPassword, sysUser.Password, sysUser.Salt))
                    throw new Exception($"ログインできません。ユーザーIDまたはパスワードが正しくありません。");
            }
        }

        public static async Task<IEnumerable<TormetoDataAreaInfo>> GetAvailavleDataAreasAsync(this IDbConnection connection, string appId, string unitId, string userId)
        {
            connection.ValidateUsingSystemArea();
            await Task.Delay(1).ConfigureAwait(false);
            // The certify type is read first so the per-area user check can match AppCertifyCache.
            var sysInfo = await GetSystemInfoAsync(connection, appId).ConfigureAwait(false);

            var sql = $@"
SELECT Name, UnitId, CompanyCode, CompanyName, CompanyTerm, CompanyTermStart, CompanyTermEnd, CompanyKoyomi
FROM Common_Unit_DataAreaInfo
WHERE UnitId = @UnitId AND Status = @Status
ORDER BY CompanyCode, CompanyName, CompanyTerm, CompanyTermStart;
";
            // Only areas of the given unit with Healthy status are read, sorted by company and
            // term.
            using (var cmd = BuildCommand(connection, sql, new { UnitId = unitId, Status = DataAreaStatus.Healthy }))
            using (var reader = cmd.ExecuteReader())
            {
                var items = new List<TormetoDataAreaInfo>();
                while (reader.Read())
                {
                    var i = 0;
                    var item = new TormetoDataAreaInfo
                    {
                        Name = reader.GetStringTrimEnd(i++),
                        UnitId = reader.GetStringTrimEnd(i++),
                        CompanyCode = reader.GetStringTrimEnd(i++),
                        CompanyName = reader.GetStringTrimEnd(i++),
                        CompanyTerm = reader.GetInt32(i++),
                        CompanyTermStart = new IntDate(reader.GetInt32(i++)),
                        CompanyTermEnd = new IntDate(reader.GetInt32(i++)),
                        CompanyKoyomi = reader.GetEnum<KoyomiMode>(i++),
                    };
                    items.Add(item);
                }
                // The reader is closed before the connection switches databases and runs further
                // commands on the same connection.
                reader.Close();

                // システムユーザーが利用可能な会社に絞る（確かめられない会社は除き、最後にシステム領域へ戻る）。
                var systemArea = connection.Database;
                // Iterates a copy, so removing from items inside the loop does not break the
                // enumeration.
                foreach (var item in items.ToArray())
                {
                    try
                    {
                        // Example: an area where the user has no Available row under this certify
                        // type counts 0 and is dropped; an area that cannot be opened or queried
                        // is dropped by the catch.
                        connection.ChangeDatabase(item.Name);
                        sql = $"SELECT COUNT(*) FROM Common_App_AreaUser WHERE UserId = @UserId AND AppCertifyCache = @AppCertify AND Status = @Status";
                        using (var cmd2 = BuildCommand(connection, sql, new { UserId = userId, AppCertify = sysInfo.AppCertify, Status = AreaUserStatus.Available }))
                        {
                            if (Convert.ToInt32(cmd2.ExecuteScalar()) <= 0)
		                        items.Remove(item);
                        }
                    }
                    catch (Exception) { items.Remove(item); }
                }
                // Restores the system area so later calls still pass ValidateUsingSystemArea.
                connection.ChangeDatabase(systemArea);
                return items;
            }
        }
    }
}
