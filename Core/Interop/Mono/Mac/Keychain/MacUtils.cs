using System.Linq;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// Helpers for the four-character codes used as keychain tags and item classes.
    /// </summary>
    class MacUtils
    {
        /// <summary>
        /// Builds a uint32 from four byte values in the same order as the
        /// kSecSignatureHeaderMagic Value
        /// </summary>
        /// <param name="first">The MSB of the uint32</param>
        /// <param name="second"></param>
        /// <param name="third"></param>
        /// <param name="forth">The LSB of the uint32</param>
        /// <returns></returns>
        public static uint CreateFourCharCode(byte first, byte second, byte third, byte forth)
        {
            // Big-endian packing. For example, "acct" is 0x61 0x63 0x63 0x74, which gives
            // 0x61636374.
            return (uint)(first << 24) | (uint)(second << 16) | (uint)(third << 8) | (uint)forth;
        }
    }
}
