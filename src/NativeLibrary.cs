/*
 * Declares kernel32 LoadLibrary, GetProcAddress and FreeLibrary, which load a DLL from a path,
 * look up an exported function by name and release the module.
 */
using System.Runtime.InteropServices;

namespace T24DataProvider
{
    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll")]
        public static extern System.IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern System.IntPtr GetProcAddress(System.IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(System.IntPtr hModule);
    }
}
