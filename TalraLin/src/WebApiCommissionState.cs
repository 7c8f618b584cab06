/*
 * Commission decision states, with explicit numbers fixing each member's integer value.
 */
namespace TalraLin
{
	public enum WebApiCommissionState
	{
		Pending = 0,
		Approve = 1,
		Deny = 2,
		Closed = 3
	}
}
