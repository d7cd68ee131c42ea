// Stand-in for the MonoMac CoreFoundation wrappers (CFObject, CFString, CFArray) that 013's Mac
// interop uses: only the members it calls, over the CoreFoundation C functions (the real framework
// on a Mac, the stand-in in stubs/native under Linux).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MonoMac.CoreFoundation
{
    /// <summary>
    /// A CoreFoundation reference; Dispose releases it.
    /// </summary>
    public class CFObject : IDisposable
    {
        internal const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        [DllImport(CoreFoundationLibrary)]
        private static extern IntPtr CFRetain(IntPtr handle);

        [DllImport(CoreFoundationLibrary)]
        private static extern void CFRelease(IntPtr handle);

        /// <summary>
        /// With retain false the wrapper takes over a reference the caller already owns.
        /// </summary>
        protected CFObject(IntPtr handle, bool retain)
        {
            Handle = handle;
            if (retain && handle != IntPtr.Zero)
            {
                CFRetain(handle);
            }
        }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                CFRelease(Handle);
                Handle = IntPtr.Zero;
            }
        }
    }

    public class CFString : CFObject
    {
        private const uint Utf8 = 0x08000100;

        [DllImport(CoreFoundationLibrary)]
        private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, byte[] text, uint encoding);

        [DllImport(CoreFoundationLibrary)]
        private static extern long CFStringGetLength(IntPtr handle);

        [DllImport(CoreFoundationLibrary)]
        private static extern long CFStringGetMaximumSizeForEncoding(long length, uint encoding);

        [DllImport(CoreFoundationLibrary)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CFStringGetCString(IntPtr handle, byte[] buffer, long size, uint encoding);

        /// <summary>
        /// With owns true the wrapper takes over the reference (from a Create or Copy call);
        /// otherwise it retains its own.
        /// </summary>
        public CFString(IntPtr handle, bool owns) : base(handle, !owns)
        {
        }

        public static CFString Create(string value)
        {
            return new CFString(CFStringCreateWithCString(IntPtr.Zero, Encoding.UTF8.GetBytes(value + "\0"), Utf8), true);
        }

        public override string ToString()
        {
            var size = CFStringGetMaximumSizeForEncoding(CFStringGetLength(Handle), Utf8) + 1;
            var buffer = new byte[size];
            if (!CFStringGetCString(Handle, buffer, size, Utf8))
            {
                return null;
            }

            return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }
    }

    public class CFArray : CFObject
    {
        [DllImport(CoreFoundationLibrary)]
        private static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr[] values, long count, IntPtr callbacks);

        private CFArray(IntPtr handle) : base(handle, false)
        {
        }

        /// <summary>
        /// The array is made without callbacks, so it does not retain the values: they must stay
        /// alive while the array is used.
        /// </summary>
        public static CFArray Create(CFObject[] values)
        {
            var handles = Array.ConvertAll(values, v => v.Handle);
            return new CFArray(CFArrayCreate(IntPtr.Zero, handles, handles.Length, IntPtr.Zero));
        }
    }
}
