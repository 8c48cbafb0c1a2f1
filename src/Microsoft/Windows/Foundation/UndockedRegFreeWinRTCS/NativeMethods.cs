using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        // Loads the Windows App SDK runtime from MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY and sets
        // up its registration-free WinRT activation; it touches no WinUI type.
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
