/*
 * Reads one application preference from CoreFoundation and returns it as a .NET string. It returns
 * null when the key or application id is empty, or when no value is stored.
 */
using System;
using System.Runtime.InteropServices;
using MonoMac.CoreFoundation;

namespace JalvaRa.Interop.Mono.Mac.CoreFoundation
{
    internal class CFPrefrences
    {
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFPreferencesCopyAppValue")]
        extern static IntPtr CFPreferencesCopyAppValue(IntPtr key, IntPtr applicationID);

        public static string CFPreferencesCopyAppValue(string key, string applicationID)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(applicationID))
            {
                return null;
            }

            var keyHandle = CFString.Create(key);
            var applicationIdHandle = CFString.Create(applicationID);

            var valuePointer = CFPreferencesCopyAppValue(keyHandle.Handle, applicationIdHandle.Handle);

            // The temporary CFString keys are released as soon as the lookup returns, before the
            // null check, so the early return does not skip their cleanup.
            keyHandle.Dispose();
            applicationIdHandle.Dispose();

            if (valuePointer == IntPtr.Zero)
            {
                return null;
            }

            string value = null;

            // The native call follows the Copy rule, so the caller owns the returned reference.
            // Passing true hands that ownership to the wrapper, which releases it when the using
            // block ends.
            using (var cfValue = new CFString(valuePointer, true))
            {
                value = cfValue.ToString();
            }

            return value;
        }
    }
}
