/*
 * Stores the app's base directory and process id in two environment variables, and only after both
 * are set calls WindowsAppRuntime_EnsureIsLoaded.
 */
using System;
using System.Globalization;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // With the invariant culture, process 4312 is written as "4312".
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
