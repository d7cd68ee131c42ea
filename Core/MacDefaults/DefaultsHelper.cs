using System;
using System.Runtime.InteropServices;
using JalvaRa.Interop.Mono.Mac.CoreFoundation;
using MonoMac.CoreFoundation;

namespace JalvaRa.MacDefaults
{
    /// <summary>
    /// Reads and writes the Mac client's preferences (the "defaults" of an SfAppDomain) through
    /// CoreFoundation. Every write is synchronized at once. Booleans are kept as the numbers 1
    /// and 0; a missing or unreadable value reads as false, 0 or null.
    /// </summary>
    public static class DefaultsHelper
    {
        private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const string SystemConfigurationLibrary = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";
        /// <summary>
        /// Must match the 64-bit long passed to CFNumberCreate.
        /// </summary>
        private const int kCFNumberSInt64Type = 4;

        [DllImport(CoreFoundationLibrary)]
        private static extern void CFPreferencesSetAppValue(IntPtr key, IntPtr value, IntPtr applicationID);

        [DllImport(CoreFoundationLibrary)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CFPreferencesAppSynchronize(IntPtr applicationID);

        [DllImport(CoreFoundationLibrary)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CFPreferencesGetAppBooleanValue(IntPtr key, IntPtr applicationID, [MarshalAs(UnmanagedType.U1)] out bool keyExistsAndHasValidFormat);

        [DllImport(CoreFoundationLibrary)]
        private static extern long CFPreferencesGetAppIntegerValue(IntPtr key, IntPtr applicationID, [MarshalAs(UnmanagedType.U1)] out bool keyExistsAndHasValidFormat);

        [DllImport(CoreFoundationLibrary)]
        private static extern IntPtr CFNumberCreate(IntPtr allocator, long type, ref long value);

        [DllImport(CoreFoundationLibrary)]
        private static extern void CFRelease(IntPtr handle);

        [DllImport(SystemConfigurationLibrary)]
        private static extern IntPtr SCDynamicStoreCopyComputerName(IntPtr store, IntPtr nameEncoding);

        private static string ApplicationId(SfAppDomain domain)
        {
            // Every domain except SyncEngine maps to the same application id, so they share keys.
            return domain == SfAppDomain.SyncEngine ? "com.obrotro.meldarix.sync.engine" : "com.obrotro.meldarix.sync";
        }

        public static void SaveBooleanValue(SfAppDomain domain, string key, bool value)
        {
            SaveNumericValue(domain, key, value ? 1 : 0);
        }

        public static void SaveNumericValue(SfAppDomain domain, string key, long value)
        {
            // CFNumberCreate returns a reference this code owns, hence the CFRelease after the
            // value is stored.
            var number = CFNumberCreate(IntPtr.Zero, kCFNumberSInt64Type, ref value);
            SetValue(domain, key, number);
            CFRelease(number);
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public static void SaveStringValue(SfAppDomain domain, string key, string value)
        {
            // The CFString is disposed after the set; preferences keep their own copy of the
            // value.
            using (var cfValue = value == null ? null : CFString.Create(value))
            {
                SetValue(domain, key, cfValue?.Handle ?? IntPtr.Zero);
            }
        }

        public static void RemoveValue(SfAppDomain domain, string key)
        {
            // A null value makes CFPreferencesSetAppValue remove the key.
            SetValue(domain, key, IntPtr.Zero);
        }

        public static bool GetBooleanValue(SfAppDomain domain, string key, ref bool wasRetrieved)
        {
            using (var cfKey = CFString.Create(key))
            using (var cfDomain = CFString.Create(ApplicationId(domain)))
            {
                // wasRetrieved comes back false when the key is missing or is not a valid boolean;
                // the result is then false.
                return CFPreferencesGetAppBooleanValue(cfKey.Handle, cfDomain.Handle, out wasRetrieved);
            }
        }

        public static long GetNumericValue(SfAppDomain domain, string key, ref bool wasRetrieved)
        {
            using (var cfKey = CFString.Create(key))
            using (var cfDomain = CFString.Create(ApplicationId(domain)))
            {
                // The result is 0 when wasRetrieved comes back false.
                return CFPreferencesGetAppIntegerValue(cfKey.Handle, cfDomain.Handle, out wasRetrieved);
            }
        }

        public static string GetStringValue(SfAppDomain domain, string key)
        {
            return CFPrefrences.CFPreferencesCopyAppValue(key, ApplicationId(domain));
        }

        /// <summary>
        /// The name the user gave the computer; empty when there is none.
        /// </summary>
        public static string GetLocalizedComputerName()
        {
            // Null store and encoding arguments: no session store is passed and the encoding is
            // not asked for. The result follows the Copy rule, so the caller owns it.
            var name = SCDynamicStoreCopyComputerName(IntPtr.Zero, IntPtr.Zero);
            if (name == IntPtr.Zero)
            {
                return string.Empty;
            }

            // true hands the copied reference to CFString, so disposing releases it.
            using (var cfName = new CFString(name, true))
            {
                return cfName.ToString();
            }
        }

        private static void SetValue(SfAppDomain domain, string key, IntPtr value)
        {
            using (var cfKey = CFString.Create(key))
            using (var cfDomain = CFString.Create(ApplicationId(domain)))
            {
                CFPreferencesSetAppValue(cfKey.Handle, value, cfDomain.Handle);
                // Synchronizing at once writes the value out so other processes see it.
                CFPreferencesAppSynchronize(cfDomain.Handle);
            }
        }
    }
}
