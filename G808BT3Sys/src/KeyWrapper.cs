/*
 * Holds a 16-bit key and shows it as four uppercase hexadecimal digits.
 */
namespace G808BT3Sys
{
    public class KeyWrapper
    {
        public ushort Key { get; set; }
        public string KeyString
        {
            get
            {
                return Key.ToString("X4");
            }
        }
    }
}
