/*
 * Stores an operator's public key for a system user on one computer and validates it field by
 * field. SystemUserId, Sid and ComputerId together form the MultipleKey; KeyName, PublicKey and
 * the Excluded flag are data. Validate runs five static validators with throwOnError true, passing
 * each field's value as its tag, and joins the TormetoBEException messages for GetInvalidMessage.
 * ClearPublicKey empties the key without making the entity invalid, because PublicKey is only
 * checked for null.
 */
using System;
using System.Text;

namespace TORMETO.BaseFramework
{
    /// <summary>
    /// システムユーザーにオペレータの公開鍵を格納
    /// </summary>
    [Serializable]
    public class BECommonSystemUserPublicKey : BusinessEntityBase, IBusinessEntityBase, IEntityMultipleKey
    {
        public const string EntityName = "システムユーザー公開鍵";
        public const string LockName = "Common_Global_SystemUserPublicKey";
        public const string SystemUserIdCaption = "システムユーザーID";
        public const string SidCaption = "ユーザー識別子";
        public const string ComputerIdCaption = "コンピュータID";
        public const string KeyNameCaption = "キー名";
        public const string PublicKeyCaption = "公開鍵";
        public const string ExclusionCaption = "パスワードレス認証除外区分";
        public const int SidLength = 256;
        public const int ComputerIdLength = 64;
        public const int KeyNameLength = 256;

        /// <summary>
        /// システムユーザーID
        /// </summary>
        public string SystemUserId { get; set; }
        /// <summary>
        /// ユーザー識別子
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        /// コンピュータID
        /// </summary>
        public string ComputerId { get; set; }

        /// <summary>
        /// 鍵の個別名
        /// </summary>
        public string KeyName { get; set; }

        /// <summary>
        /// 公開鍵
        /// </summary>
        public string PublicKey { get; set; }

        /// <summary>
        /// パスワードレス除外フラグ
        /// </summary>
        public bool Excluded { get; set; }

        #region IEntityMultipleKey メンバ

        /// <summary>
        /// The getter builds a new key from the three identifying fields each time, and the setter
        /// writes StringKey1, 2 and 3 back in the same order. KeyName is not part of the key.
        /// </summary>
        public MultipleKey MultipleKey
        {
            get { return new MultipleKey(SystemUserId, Sid, ComputerId); }
            set
            {
                this.SystemUserId = value.StringKey1;
                this.Sid = value.StringKey2;
                this.ComputerId = value.StringKey3;
            }
        }

        #endregion

        #region IBusinessEntityBase メンバ

        public bool Validate()
        {
            StringBuilder builder = new StringBuilder();
            // Each field has its own try block, so every failing field adds one line, in the order
            // user id, sid, computer id, key name, public key.
            try
            {
                // The tag passed is the value being checked.
                BECommonSystemUserPublicKey.ValidateUserId(this.SystemUserId, true, this.SystemUserId);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BECommonSystemUserPublicKey.ValidateSid(this.Sid, true, this.Sid);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BECommonSystemUserPublicKey.ValidateComputerId(this.ComputerId, true, this.ComputerId);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BECommonSystemUserPublicKey.ValidateKeyName(this.KeyName, true, this.KeyName);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }
            try
            {
                BECommonSystemUserPublicKey.ValidatePublicKey(this.PublicKey, true, this.PublicKey);
            }
            catch (TormetoBEException ex)
            {
                builder.AppendLine(ex.Message);
            }

            // Excluded is never checked. Any collected message means failure.
            if (0 < builder.Length)
            {
                m_InvalidMessage = builder.ToString();
                return false;
            }
            return true;
        }

        private string m_InvalidMessage = string.Empty;

        public string GetInvalidMessage()
        {
            return m_InvalidMessage;
        }
        #endregion

        /// <summary>
        /// パスワードレス解錠要求を受け付けないように公開鍵データを空文字列にする
        /// </summary>
        public void ClearPublicKey()
        {
            // Set to empty rather than null, so the entity still passes ValidatePublicKey's null
            // check after clearing.
            this.PublicKey = string.Empty;
        }

        /// <summary>
        /// The length limit comes from BECommonSystemUser.UserIdLength, the same limit the search
        /// condition uses. The length check runs before the empty check.
        /// </summary>
        public static bool ValidateUserId(string userId, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(userId, SystemUserIdCaption, tag);
                EntityValidator.CheckLength(userId, BECommonSystemUser.UserIdLength, SystemUserIdCaption, tag);
                EntityValidator.CheckEmpty(userId, SystemUserIdCaption, tag);
            });
        }

        /// <summary>
        /// Non-null, at most SidLength (256) characters, and non-empty.
        /// </summary>
        public static bool ValidateSid(string sid, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(sid, SidCaption, tag);
                EntityValidator.CheckLength(sid, SidLength, SidCaption, tag);
                EntityValidator.CheckEmpty(sid, SidCaption, tag);
            });
        }

        /// <summary>
        /// Non-null, at most ComputerIdLength (64) characters, and non-empty.
        /// </summary>
        public static bool ValidateComputerId(string computerId, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(computerId, ComputerIdCaption, tag);
                EntityValidator.CheckLength(computerId, ComputerIdLength, ComputerIdCaption, tag);
                EntityValidator.CheckEmpty(computerId, ComputerIdCaption, tag);
            });
        }

        /// <summary>
        /// There is no empty check, so an empty KeyName passes as long as it is not null and within
        /// 256 characters.
        /// </summary>
        public static bool ValidateKeyName(string keyName, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(keyName, KeyNameCaption, tag);
                EntityValidator.CheckLength(keyName, KeyNameLength, KeyNameCaption, tag);
            });
        }

        /// <summary>
        /// Only null is rejected; any string, including an empty one, passes.
        /// </summary>
        public static bool ValidatePublicKey(string publicKey, bool throwOnError, object tag)
        {
            return BusinessEntityBase.ValidateItemHelper(throwOnError, delegate
            {
                EntityValidator.CheckNull(publicKey, PublicKeyCaption, tag);
            });
        }
    }
}
