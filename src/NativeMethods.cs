/*
 * Exposes the Windows kernel32 CreateSymbolicLinkW function so managed code can create symbolic
 * links through platform invoke.
 */
namespace steamcmdplugin
{
    class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

    }
}
