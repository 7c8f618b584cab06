/*
 * Enumerates licensed application kinds, of which IxraNo is the only member.
 */
namespace TalraLin
{
	public enum LicensedApplicationTypes
	{
		IxraNo
	}
}
