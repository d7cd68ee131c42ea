using MonoMac.CoreFoundation;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// CFObject wrapper for references returned by the Security framework.
    /// </summary>
    class SecCFObject : CFObject
    {
        private SecCFObject(System.IntPtr handle, bool retain)
            : base(handle, retain)
        { }

        /// <summary>
        /// Wraps without retaining. The handle must already be owned by the caller, for example
        /// from a create call.
        /// </summary>
        public static SecCFObject FromHandle(System.IntPtr handle)
        {
            return new SecCFObject(handle, false);
        }
    }
}
