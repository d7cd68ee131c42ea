using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Windows
{
    /// <summary>
    /// shlwapi calls that mark a folder as a system folder, so that its desktop.ini is read.
    /// </summary>
    public static class Shlwapi
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PathMakeSystemFolder(string pszPath);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PathUnmakeSystemFolder(string pszPath);
    }
}
