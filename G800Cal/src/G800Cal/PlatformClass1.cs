/*
 * Declares an empty public class with no members or behaviour.
 */
namespace G800Cal
{
    public class PlatformClass1
    {
    }
}
