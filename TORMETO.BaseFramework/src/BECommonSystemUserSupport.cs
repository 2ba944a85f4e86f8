/*
 * Carries a system user's id and name, a set of boolean request flags, and program and computer
 * names as plain properties, adding no checks or logic of its own.
 */
namespace TORMETO.BaseFramework
{
	public class BECommonSystemUserSupport : BusinessEntityBase
	{
		public string UserId
		{
			get;
			set;
		}
		public string UserName
		{
			get;
			set;
		}
		public bool ChangeValid
		{
			get;
			set;
		}
		public bool ClearPassword
		{
			get;
			set;
		}
		public bool CancelOTPUse
		{
			get;
			set;
		}
		public bool CancelAuthenticatorOTPUse
		{
			get;
			set;
		}
		public string ProgramId
		{
			get;
			set;
		}
		public string ProgramName
		{
			get;
			set;
		}
		public string ComputerName
		{
			get;
			set;
		}
	}
}
