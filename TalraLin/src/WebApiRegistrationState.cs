/*
 * Registration states, numbered explicitly from None = 0 through Rejected = 3.
 */
namespace TalraLin
{
	public enum WebApiRegistrationState
	{
		None = 0,
		Pending = 1,
		Approved = 2,
		Rejected = 3
	}
}
