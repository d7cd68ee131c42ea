using System.Text;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// This class is a container to the the values defined in sec_item.h in the 
    /// Mac Security API Framework.
    /// </summary>
    internal sealed class SecItemClass
    {
        /// <summary>
        /// Packs the first four ASCII characters most significant first. Fewer than four characters
        /// throws.
        /// </summary>
        private SecItemClass(string value)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(value);
            this.Value = MacUtils.CreateFourCharCode(buffer[0], buffer[1], buffer[2], buffer[3]);
        }

        public uint Value { get; private set; }

        /// <summary>
        /// Internet passwords are the class searched by FindCredentialsForAttributes.
        /// </summary>
        public static readonly SecItemClass kSecInternetPasswordItemClass = new SecItemClass("inet");
        /// <summary>
        /// Generic passwords are the class created by AddGenericPassword.
        /// </summary>
        public static readonly SecItemClass kSecGenericPasswordItemClass = new SecItemClass("genp");
        public static readonly SecItemClass kSecAppleSharePasswordItemClass = new SecItemClass("ashp");
    }
}
