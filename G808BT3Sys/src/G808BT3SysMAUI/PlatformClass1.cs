/*
 * Declares an empty public class with a parameterless constructor and no members.
 */
namespace G808BT3SysMAUI
{
    public class PlatformClass1
    {
        public PlatformClass1()
        {
        }
    }
}
