/*
 * Names the channels for reaching a contact: none, email or SMS.
 */
namespace TalraLin
{
	public enum ContactMethod
	{
		None,
		Email,
		SMS
	}
}
