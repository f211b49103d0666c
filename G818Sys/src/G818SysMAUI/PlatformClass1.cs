/*
 * Declares an empty public class with no members or behavior.
 */
namespace G818SysMAUI
{
	public class PlatformClass1
	{
	}
}
