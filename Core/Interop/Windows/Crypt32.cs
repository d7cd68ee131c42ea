using System;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Windows
{
    /// <summary>
    /// cbData bytes start at pbData. Input buffers belong to the caller.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DATA_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CRYPTPROTECT_PROMPTSTRUCT
    {
        public uint cdSize;
        public CryptProtectPromptFlags dwPromptFlags;
        public IntPtr hwndApp;
        public string szPrompt;
    }

    [Flags]
    public enum CryptProtectFlags : uint
    {
        /// <summary>
        /// The call fails instead of showing UI, as needed where no user can answer.
        /// </summary>
        CRYPTPROTECT_UI_FORBIDDEN = 0x1
    }

    [Flags]
    public enum CryptProtectPromptFlags : uint
    {
        None = 0,
        /// <summary>
        /// Same value as None.
        /// </summary>
        CRYPTPROTECT_PROMPT_NONE = None
    }

    /// <summary>
    /// DPAPI: data protected for the current user. The output buffers are freed with LocalFree.
    /// </summary>
    public static class Crypt32
    {
        /// <summary>
        /// On false, Marshal.GetLastWin32Error gives the reason.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved, ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct, CryptProtectFlags dwFlags, ref DATA_BLOB pDataOut);

        /// <summary>
        /// The entropy must equal the one given when the data was protected, or the call fails.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, out string ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved, ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct, CryptProtectFlags dwFlags, out DATA_BLOB pDataOut);
    }
}
