using System;

namespace VRopter2K
{
    public static class Extensions
    {
        /// <summary>
        /// The characters before the first NUL of a fixed-size name field; whatever follows the
        /// terminator is padding.
        /// </summary>
        public static char[] TrimNullCharacters(char[] chars)
        {
            var end = Array.IndexOf(chars, '\0');
            return end < 0 ? chars : chars[..end];
        }
    }
}
