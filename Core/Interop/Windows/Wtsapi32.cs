using System;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Windows
{
    /// <summary>
    /// Native code gives the state as a number, so the members must keep this order, starting at
    /// WTSActive = 0.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    /// <summary>
    /// PtrToStructure copies WinStationName into a managed string, so the result stays valid after
    /// the native buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WTS_SESSION_INFO
    {
        public uint SessionId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string WinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>
    /// Remote Desktop Services (Terminal Services) sessions of this machine.
    /// </summary>
    public static class Wtsapi32
    {
        /// <summary>
        /// Zero stands for the local machine.
        /// </summary>
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// reserved must be 0 and version must be 1.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, uint reserved, uint version, out IntPtr ppSessionInfo, out uint pCount);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// The caller needs the SE_TCB_NAME privilege. The token returned must be closed with
        /// CloseHandle.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        /// <summary>
        /// The sessions copied out of the array that Windows allocates, which is freed here. On
        /// false Marshal.GetLastWin32Error tells why.
        /// </summary>
        public static bool WTSEnumerateSessions(IntPtr hServer, out WTS_SESSION_INFO[] sessions)
        {
            sessions = null;
            if (!WTSEnumerateSessions(hServer, 0, 1, out IntPtr buffer, out uint count))
            {
                return false;
            }

            try
            {
                sessions = new WTS_SESSION_INFO[count];
                // The stride between entries includes padding. For example, 64-bit is 4 + 4 pad +
                // 8 + 4 + 4 pad = 24 bytes, and 32-bit is 12.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // ToInt64 keeps the address arithmetic from overflowing on 64-bit.
                    sessions[i] = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                }
            }
            finally
            {
                // Freed even when copying throws. The strings were already copied.
                WTSFreeMemory(buffer);
            }

            return true;
        }
    }
}
