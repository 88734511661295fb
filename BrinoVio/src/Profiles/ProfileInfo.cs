/*
 * Holds one string field, set to a fixed code when constructed.
 */
namespace Profiles
{
	internal class ProfileInfo
	{
		internal string Code;
		internal ProfileInfo()
		{
			Code = "A6B54";
		}
	}
}
