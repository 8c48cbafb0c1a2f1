using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CageSetup.WinUI
{
    // Application entry and process control.
    //
    // Only one window is allowed at a time. Windows does not enforce single instances — each launch creates a
    // new window by default — so an instance mutex is taken on the opened shell path before the window opens. A
    // second copy finds it taken, asks the running window to come forward, and exits. The mutex is named from the
    // shell directory in use rather than a fixed name, so a copy run from another directory is a different shell
    // and may run alongside it. The named mutex is held by the process and released by the kernel when it ends.
    //
    // Quit asks a running window to close with a polite WM_CLOSE.
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.TheCageSetupVtableClasses.CageSetup_WinUI_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        // Exit code of a second copy that found the window already running.
        public const int InstanceAlreadyRunning = 3;

        // On quit the loop waits at most this long for the windows to act on the close request. Past it the
        // process is ended so quit always returns control.
        private static readonly TimeSpan QuitGrace = TimeSpan.FromSeconds(20);

        private MainWindow _window;
        private Mutex _instanceMutex;

        public static MainWindow Shell { get; private set; }

        public static void ClearShell() => Shell = null;

        public App()
        {
            InitializeComponent();
            UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// The steps run in order: quit check, then single-instance check, then the window. A crash
        /// here is logged and rethrown, so it still ends the launch.
        /// </summary>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                // --cli quit shuts a running copy down without starting one. The check runs before the mutex, or a
                // request that finds nothing running would start a window in order to be told to close it.
                var commandLine = Environment.GetCommandLineArgs();
                if (IsQuitRequest(commandLine))
                {
                    QuitResult result = QuitRunningInstances();
                    WriteQuitReport(commandLine, result);
                    // Exit code 0 whatever the verdict; the outcome is only in the --out report.
                    Environment.Exit(0);
                }

                if (!AcquireInstanceMutex())
                {
                    ActivateExistingWindow();
                    // The second copy ends here before making a window, so only the first copy's
                    // window stays on screen.
                    Environment.Exit(InstanceAlreadyRunning);
                }

                _window = new MainWindow();
                // Shell is set before Activate so code run while the window activates can already
                // reach it.
                Shell = _window;
                _window.Activate();
            }
            catch (Exception ex)
            {
                WriteCrash(ex, "OnLaunched");
                throw;
            }
        }

        // Takes the mutex named for the shell directory in use. Two shells in the same directory share the mutex
        // and the one window. The name is a hash of the lowercased directory rather than the path itself: the path
        // would have to be escaped to form a mutex name, and lowercasing lets two spellings of one directory share
        // it. Windows releases a named mutex when its holding thread reaches the end of its lifetime, regardless of
        // how that thread remains alive afterwards, so the mutex is taken on this UI thread, which stays the holder
        // until the process exits.
        //
        // A holder that exits without releasing the mutex — a crashed or forced process — abandons it, and the
        // next open takes it over. An abandoned mutex is acquired with AbandonedMutexException, which means this
        // caller now owns it: that has to count as acquired, or the shell could never reopen once a holder died
        // that way.
        private bool AcquireInstanceMutex()
        {
            // Hashing also keeps any path length inside the mutex name limit. Two spellings of one
            // directory share a mutex only if they differ just in case.
            string normalised = GameFiles.BaseDir.ToLowerInvariant();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(normalised);
            using var sha = System.Security.Cryptography.SHA256.Create();
            string hash = Convert.ToHexString(sha.ComputeHash(bytes));
            // The first 16 hex characters are the first 8 bytes of the hash. "Local\" limits the
            // mutex to the current sign-in session, so a copy in another session takes its own.
            string name = @"Local\CageSetup-" + hash[..16];
            // Asks for ownership on creation; createdNew is true only if this call made the mutex
            // and so already owns it.
            var mutex = new Mutex(true, name, out bool createdNew);
            try
            {
                if (createdNew)
                {
                    _instanceMutex = mutex;
                    return true;
                }
                _instanceMutex = mutex;
                // A zero timeout tests the mutex and returns at once: true only if it is free,
                // false if another copy holds it. Either way the mutex stays open in
                // _instanceMutex.
                return _instanceMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                _instanceMutex = mutex;
                return true;
            }
        }

        // The window to bring forward is found rather than remembered: the mutex records no window handle. The
        // top-level windows are enumerated and matched on their title.
        private static void ActivateExistingWindow()
        {
            NativeMethods.EnumWindows(delegate (IntPtr hwnd, IntPtr lparam) {
                // 256 characters is room enough for the title match; a longer title is cut short.
                var sb = new System.Text.StringBuilder(256);
                if (NativeMethods.GetWindowText(hwnd, sb, sb.Capacity) <= 0)
                    return true;
                string title = sb.ToString();
                // Both parts must be in the title, so a window that shares one word is passed
                // over. Renaming the window breaks this lookup.
                if (title.Contains("Lunar Tear") && title.Contains("The Cage Setup"))
                {
                    NativeMethods.ShowWindow(hwnd, 9); // SW_RESTORE
                    NativeMethods.SetForegroundWindow(hwnd);
                    // Returning false stops the enumeration at the first match; true moves on to
                    // the next window.
                    return false;
                }
                return true;
            }, IntPtr.Zero);
        }

        private static bool IsQuitRequest(string[] commandLine)
        {
            // The loop stops one short of the end so commandLine[i + 1] is always in range. A
            // trailing "--cli" with no verb is not a quit.
            for (int i = 0; i < commandLine.Length - 1; i++)
                if (commandLine[i] == "--cli" && string.Equals(commandLine[i + 1], "quit", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Closes the shells running beside these files and reports the count to the caller. A shell in a
        // different directory is left open: closing by name alone would close shells this copy has nothing to do
        // with.
        //
        // A shell that does not close in time is not left to appear: it is ended and counted as forced, because
        // reporting it as stopped would start a replacement beside a window that is about to close. A shell whose
        // path could not be read is counted apart and left running — closing a window owned by something else
        // would be outside what quit promises, and a failure to read the path is not the same thing as being told
        // to stop.
        private static QuitResult QuitRunningInstances()
        {
            int self = Environment.ProcessId;
            // The trailing separator is trimmed so the string compares equal to GetDirectoryName,
            // which returns a path without one.
            string here = GameFiles.BaseDir.TrimEnd(Path.DirectorySeparatorChar);
            var waiting = new System.Collections.Generic.List<System.Diagnostics.Process>();
            int unknown = 0;
            // Matches processes by this program's file name; the directory test below narrows them
            // to this folder.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "TheCageSetup")))
            {
                bool inThisFolder = false;
                try
                {
                    if (p.Id != self)
                    {
                        // Reading another process's MainModule can throw, for example when access
                        // is denied. That process is counted as unknown and left running.
                        string path = p.MainModule?.FileName;
                        inThisFolder = path != null && string.Equals(Path.GetDirectoryName(path), here, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex)
                {
                    WriteCrash(ex, "QuitRunningInstances");
                    unknown++;
                }
                if (inThisFolder) waiting.Add(p);
                else p.Dispose();
            }
            // With nothing to close the quit returns at once, and the report says "stopped" unless
            // some process could not be inspected.
            if (waiting.Count == 0) return new QuitResult(0, 0, unknown);
            foreach (var p in waiting)
            {
                try
                {
                    IntPtr h = p.MainWindowHandle;
                    // Every close request goes out before any wait, so all windows close in
                    // parallel within one shared grace period. A process with no main window gets
                    // no message and is ended once the grace runs out.
                    if (h != IntPtr.Zero) NativeMethods.PostMessage(h, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    WriteCrash(ex, "QuitRunningInstances");
                }
            }
            // One deadline covers them all: with 20 s and a first window taking 15 s, the next one
            // has about 5 s left.
            DateTime deadline = DateTime.UtcNow + QuitGrace;
            int closed = 0;
            int forced = 0;
            foreach (var p in waiting)
            {
                try
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    // Once the deadline has passed, the next process is not waited on at all; it
                    // is ended right away.
                    if (!(left > TimeSpan.Zero && p.WaitForExit((int)Math.Max(0, left.TotalMilliseconds))))
                    { WriteCrash(new TimeoutException($"The window did not close within {(int)QuitGrace.TotalSeconds} seconds and the process was ended. The server or the emulator may still be running; check them before launching again."), "QuitRunningInstances"); p.Kill(true); p.WaitForExit(5000); forced++; }
                    // Closed counts every stopped process, forced ones included, so forced is a
                    // part of closed, not something extra.
                    closed++;
                }
                catch (Exception ex)
                {
                    WriteCrash(ex, "QuitRunningInstances");
                    unknown++;
                }
                finally { p.Dispose(); }
            }
            return new QuitResult(closed, forced, unknown);
        }

        // The verdict on a quit goes to the file named after --out rather than to the process's own output: a
        // process built for the GUI subsystem has no console to print to.
        private static void WriteQuitReport(string[] commandLine, QuitResult result)
        {
            int closed = result.Closed;
            int forced = result.Forced;
            int unknown = result.Unknown;
            string path = null;
            // If --out is given more than once, the last one wins; with no path, no report is
            // written.
            for (int i = 0; i < commandLine.Length - 1; i++)
                if (commandLine[i] == "--out")
                    path = commandLine[i + 1];
            if (string.IsNullOrEmpty(path))
                return;
            // Precedence: any forced end makes the verdict "forced", ahead of "unconfirmed".
            string verdict = forced > 0 ? "forced" : unknown > 0 ? "unconfirmed" : "stopped";
            try
            {
                File.WriteAllText(path, verdict + Environment.NewLine +
                    "closed " + closed + (closed == 1 ? " window" : " windows") + Environment.NewLine +
                    (forced > 0 ? "ended " + forced + (forced == 1 ? " window" : " windows") + " that did not close; the server or the emulator may still be running" + Environment.NewLine : "") +
                    (unknown > 0 ? unknown + (unknown == 1 ? " process" : " processes") + " could not be inspected and was left alone" + Environment.NewLine : ""));
            }
            catch (Exception ex)
            {
                WriteCrash(ex, "WriteQuitReport");
            }
        }

        private void OnUnhandledException(object sender, global::Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            WriteCrash(e.Exception, "UnhandledException");
        }

        private static void WriteCrash(Exception ex, string source)
        {
            // The crash log lives beside the files and is moved aside to .old once it grows past 256 KB.
            try
            {
                string path = Path.Combine(GameFiles.BaseDir, "crash.txt");
                try
                {
                    var info = new FileInfo(path);
                    // The move overwrites an older .old, so at most one earlier log is kept. A
                    // failed move is ignored and the append goes on.
                    if (info.Exists && info.Length > 256 * 1024) File.Move(path, path + ".old", true);
                }
                catch { }
                // Every failure is swallowed, so a crash log that cannot be written never adds a
                // second exception on top of the first.
                File.AppendAllText(path, "[" + source + "] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + ex + Environment.NewLine);
            }
            catch { }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private global::CageSetup.WinUI.CageSetup_WinUI_XamlTypeInfo.XamlMetaDataProvider __appProvider;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            // Note: In C#/WinRT, we need to get the Uri from the current type's Assembly
            // In C++/CppWinRT, we can use Application::GetComponentUri instead
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");

            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private global::CageSetup.WinUI.CageSetup_WinUI_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if (__appProvider == null)
                {
                    __appProvider = new global::CageSetup.WinUI.CageSetup_WinUI_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return _AppProvider.GetXamlType(type);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }

        // What a quit request found and did: how many shells were closed, how many of them had to be ended, and
        // how many could not be inspected. Written to the report file.
        private readonly record struct QuitResult(int Closed, int Forced, int Unknown);

        // Win32 calls used to bring the running window forward and to ask a running window to close.
        private static class NativeMethods
        {
            internal const int WM_CLOSE = 0x0010;
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
            internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            internal static extern bool SetForegroundWindow(IntPtr hWnd);
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            internal static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        }
    };
}
