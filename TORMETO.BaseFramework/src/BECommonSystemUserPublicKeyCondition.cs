/*
 * A search condition for public keys by system user id, sid and computer id. Each string condition
 * takes its caption and maximum length from the entity's constants, so the limits stay in step
 * with the entity.
 */
using TORMETO.BaseFramework.Common;

namespace TORMETO.BaseFramework
{
    public class BECommonSystemUserPublicKeyCondition : BEConditionBase
    {
        public BEConditionString SystemUserId { get; } = new BEConditionString(BECommonSystemUserPublicKey.SystemUserIdCaption, BECommonSystemUser.UserIdLength);

        public BEConditionString Sid { get; } = new BEConditionString(BECommonSystemUserPublicKey.SidCaption, BECommonSystemUserPublicKey.SidLength);

        public BEConditionString ComputerId { get; } = new BEConditionString(BECommonSystemUserPublicKey.ComputerIdCaption, BECommonSystemUserPublicKey.ComputerIdLength);
    }
}
