/*
 * Represents one backup code belonging to a system user, identified by the pair of user ID and
 * code. MultipleKey converts between that pair and the two properties. Validate runs the two
 * static checks and collects their messages instead of stopping at the first failure.
 */
using System;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// システムユーザーのバックアップコードのビジネスエンティティです。
    /// </summary>
    [Serializable]
    public class BECommonSystemUserBackupCode : BusinessEntityBase, IEntityMultipleKey
    {
        #region 物理名
        /// <summary>
        /// エンティティ名。
        /// </summary>
        public const string EntityName = "システムユーザーバックアップコード";
        #endregion

        #region ロック名
        /// <summary>
        /// ロック名。
        /// </summary>
        public const string LockName = "Common_Global_SystemUserBackupCode";
        #endregion

        /// <summary>
        /// コード数
        /// </summary>
        public const int CodeCount = 10;

        #region 論理名
        /// <summary>
        /// システムユーザーID
        /// </summary>
        public const string SystemUserIdCaption = "システムユーザーID";

        /// <summary>
        /// コード
        /// </summary>
        public const string CodeCaption = "コード";

        /// <summary>
        /// 使用済み
        /// </summary>
        public const string DisposedCaption = "使用済み";
        #endregion

        #region 桁数
        /// <summary>
        /// コードの文字数
        /// </summary>
        public const int CodeLength = 8;

        /// <summary>
        /// コードの最小値
        /// </summary>
        public const int MinimumCode = 0;

        /// <summary>
        /// コードの最大値
        /// </summary>
        public const int MaximumCode = 99999999;
        #endregion

        #region メンバ変数
        /// <summary>
        /// メンバー変数
        /// </summary>
        private string m_InvalidMessage = string.Empty;
        #endregion

        #region プロパティー
        /// <summary>
        /// システムユーザーID
        /// </summary>
        public String SystemUserId
        {
            get;
            set;
        }

        /// <summary>
        /// コード
        /// </summary>
        public String Code
        {
            get;
            set;
        }

        /// <summary>
        /// 使用済み
        /// </summary>
        public bool Used
        {
            get;
            set;
        }

        /// <summary>
        /// 複数主キーの取得と設定をします。
        /// </summary>
        public MultipleKey MultipleKey
        {
            get
            {
                // Key order is user ID then code; the setter reads StringKey1 and StringKey2 in
                // the same order.
                return new MultipleKey(SystemUserId, Code);
            }
            set
            {
                // Assigns both key parts straight into the two properties.
                SystemUserId = value.StringKey1;
                Code = value.StringKey2;
            }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// [インターフェイス] 検証を行います。
        /// </summary>
        public bool Validate()
        {
            var errorMessage = new StringBuilder();

            try
            {
                // Only the ID and the code are validated; Used has no check.
                ValidateUserId(SystemUserId, true, SystemUserId);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);

            }

            try
            {
                // The tag passed to each check is the value being checked.
                ValidateCode(Code, true, Code);
            }
            catch (TormetoBEException beEx)
            {
                errorMessage.AppendLine(beEx.Message);
            }

            if (0 < errorMessage.Length)
            {
                // Assigned only on failure, so a later successful call leaves the old message.
                m_InvalidMessage = errorMessage.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// [インターフェイス] 検証エラーの説明を取得します。
        /// </summary>
        public string GetInvalidMessage()
        {
            return m_InvalidMessage;
        }
        #endregion

        #region バリデーション
        /// <summary>
        /// システムユーザーIDのバリデーションを行います
        /// </summary>
        public static bool ValidateUserId(string userId, bool throwOnError,
            Object tag)
        {
            // Uses BECommonSystemUser.UserIdLength (90), so any ID that fits a system user also
            // fits here.
            return ValidateItemHelper(throwOnError,
                () =>
                {
                    // 入力必須
                    EntityValidator.CheckNull(
                        userId, SystemUserIdCaption, tag);
                    // 桁数チェック。
                    EntityValidator.CheckLength(
                        userId, BECommonSystemUser.UserIdLength, SystemUserIdCaption, tag);
                    // 空文字の禁止
                    EntityValidator.CheckEmpty(
                        userId, SystemUserIdCaption, tag);
                });
        }
        #endregion

        /// <summary>
        /// コードのバリデーションを行います
        /// </summary>
        /// <remarks>PK</remarks>
        public static bool ValidateCode(string code, bool throwOnError, Object tag)
        {
            // Minimum and maximum length are both CodeLength, so the code must be exactly 8
            // digits, for example "00412783", covering MinimumCode to MaximumCode.
            return ValidateItemHelper(throwOnError,
                () =>
                {
                    // 入力必須
                    EntityValidator.CheckNull(
                        code, CodeCaption, tag);
                    // 桁数チェック。
                    EntityValidator.CheckLengthRange(
                        code, CodeLength, CodeLength);
                    // 数字
                    EntityValidator.CheckNumber(
                        code);
                });
        }
    }
}
