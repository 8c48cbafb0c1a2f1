/*
 * Runs the setup wizard's whole interface in one window: a welcome screen, six step pages in a
 * frame, and a dashboard. The `_mode` and `_step` fields say which of these is showing, and most
 * handlers read them first. The constructor reads command-line switches to choose the first screen
 * and to queue test, capture and update work for when the root has loaded. NavigateStep,
 * NavigateDashboard and the page StateChanged events end in UpdateCardTexts and UpdateAction,
 * which rebuild the header, footer, step strip and primary button from the shared busy, checked
 * and completion flags. Every content dialog passes through one gate, so at most one is open at a
 * time. Log writes each message to the on-screen box and to a cage.log file that rotates by size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;
using CageSetup.WinUI.Pages;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using WinRT.Interop;

namespace CageSetup.WinUI;

/// <summary>
/// The single window of the wizard: title bar, media panel on the left, a frame with the
/// current text page on the right, log strip at the bottom, primary button under the frame.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Indexed by the zero-based `_step`. Its length of six bounds NavigateStep and the capture
    /// loop, so it must stay aligned with StepSubtitles and with the six page types that
    /// NavigateStep picks by index.
    /// </summary>
    private static readonly string[] StepTitles =
    [
        "Check your PC",
        "Install the emulator",
        "Download the files",
        "Install the game",
        "Start the server",
        "Launch the game"
    ];

    /// <summary>
    /// Indexed like StepTitles. NavigateStep shows entry 0 as written and adds a full stop to every
    /// other entry, which is why entries 1 to 5 have no closing punctuation.
    /// </summary>
    private static readonly string[] StepSubtitles =
    [
        "The Cage Setup checks Windows, virtualization and disk space. Checking does not change anything.",
        "The Android emulator the game runs in.",
        "Server, client and assets",
        "Client on the emulator",
        "The local game server the client connects to",
        "Opens the game"
    ];

    /// <summary>
    /// True only while RunChecks is running. Navigation, the primary and back buttons, activation
    /// refresh, settings and the doctor all back off while it is set, and UpdateAction shows the
    /// spinner.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once a check run completes and cleared by InvalidateChecks or by the start of a new run.
    /// It decides whether step 1 offers Check PC or Continue.
    /// </summary>
    private bool _checked;
    /// <summary>
    /// Mirrors whether the log strip is open or opening. SetLogOpen returns early when asked for
    /// the state this already holds.
    /// </summary>
    private bool _logOpen;
    /// <summary>
    /// Set by --show-log before the root exists and consumed in Root.Loaded. While it is set,
    /// NavigateStep does not collapse the log when it leaves step 1.
    /// </summary>
    private bool _pendingLogOpen;
    /// <summary>
    /// A pinned log stays open across NavigateStep, NavigateDashboard and NavigateWelcome. Hiding
    /// the log by hand unpins it.
    /// </summary>
    private bool _logPinned;
    /// <summary>
    /// Set when any row of the last check run reports Error. An error disables Continue on step 1
    /// and keeps step 1 from counting as complete.
    /// </summary>
    private bool _hasErrors;
    private bool _hasWarnings;
    /// <summary>
    /// Set on the first close request. The second Close, queued once the session has stopped, then
    /// passes through the Closing handler instead of being cancelled again.
    /// </summary>
    private bool _closingForGood;
    /// <summary>
    /// Becomes true the first time the dashboard is shown and is never reset. From then on, step 1
    /// shows a Back chip that returns to the dashboard.
    /// </summary>
    private bool _dashboardAvailable;
    private ShellMode _mode;
    /// <summary>
    /// Zero-based index of the shown step page, 0 to 5. NavigateDashboard sets it to 5 and
    /// NavigateWelcome to 0.
    /// </summary>
    private int _step;
    /// <summary>
    /// The number of steps known to be done. In the wizard it only grows, through Math.Max. The
    /// strip shows the smaller of this and `_step`, so the current and later steps never look done:
    /// with this at 4 while on index 2, the strip marks 2 steps.
    /// </summary>
    private int _completedThrough;

    /// <summary>
    /// The mode picks the branch that UpdateCardTexts, UpdateAction, RunChecks and
    /// PrimaryButton_Click take before any step logic runs.
    /// </summary>
    private enum ShellMode
    {
        Welcome,
        Wizard,
        Dashboard
    }

    /// <summary>The game root and data root the step 1 checks ran against.</summary>
    private string _checksRoot = string.Empty;
    /// <summary>
    /// Version text of the release the last check found, or null when none is known. The settings
    /// dialog reads it for its status line and release link.
    /// </summary>
    private string? _updateVersion;
    /// <summary>
    /// The release found by the last check. Its InstallerUrl decides whether the install button
    /// appears and whether ShowUpdateDialogAsync installs or only opens the page.
    /// </summary>
    private Updates.Release? _release;
    /// <summary>
    /// Empty when no release page is known. Callers then fall back to a fixed release page address.
    /// </summary>
    private string _updateUrl = "";
    /// <summary>Why the last update check could not read the release list; null when it could.</summary>
    private string? _updateCheckFailure;
    /// <summary>
    /// The open save editor window, or null. It is reset by that window's Closed event, so at most
    /// one editor exists at a time.
    /// </summary>
    private SaveEditorWindow? _saveEditor;
    /// <summary>
    /// One slot shared by ShowDialogAsync, the save manager and outside callers. A caller that
    /// fails to enter it must not show a dialog.
    /// </summary>
    private readonly WindowDialogGate _dialogGate = new();
    /// <summary>
    /// The one-based step that the dashboard's Re-run button opens. NavigateStep keeps it at index
    /// + 1, and PrimaryButton_Click clamps it to 1..6 before use.
    /// </summary>
    private int _wizardResumeStep = 1;
    /// <summary>
    /// The last check results, kept so that a step 1 page created again (back navigation or the
    /// frame's Navigated event) shows them instead of blank rows. InvalidateChecks and RunChecks
    /// clear it.
    /// </summary>
    private List<CheckResult>? _step1Results;
    /// <summary>
    /// Timer of the log height tween in progress, if any. SetLogOpen stops it before starting
    /// another, so two tweens never fight over the height.
    /// </summary>
    private DispatcherQueueTimer? _logTween;

    /// <summary>Writes a line to this window's log from any thread; null once the window closes.</summary>
    public static Action<string>? LogToWindow { get; private set; }

    /// <summary>Claims the window's single dialog slot for a caller outside this window.</summary>
    public bool TryDialogGateEnter() => _dialogGate.TryEnter();

    /// <summary>Releases the slot claimed by TryDialogGateEnter(), so the next dialog can use the gate.</summary>
    public void DialogGateExit() => _dialogGate.Exit();

    public MainWindow()
    {
        InitializeComponent();
        // Lets the XAML draw into the title bar area. ApplyTitleBarTheme then makes the caption
        // buttons transparent over that content.
        ExtendsContentIntoTitleBar = true;
        Title = "Lunar Tear · The Cage Setup";
        ApplyTitleBarTheme();
        // Unhooks the static log entry point and the app's shell reference. A background caller
        // holding LogToWindow then finds null instead of a closed window.
        Closed += (_, _) =>
        {
            LogToWindow = null;
            App.ClearShell();
        };

        // The strip count of six matches StepTitles. Current is one-based, while Completed counts
        // finished steps from the left.
        StepStrip.Count = 6;
        StepStrip.Current = 1;
        StepStrip.Completed = 0;
        // Animated navigation lets the frame create the step 1 page itself. This handler is where
        // stored results reach that instance.
        StepsFrame.Navigated += StepsFrame_Navigated;
        Log("Lunar Tear / The Cage Setup — WinUI 3 build.");
        Log("Welcome: press Get started to run the six guided steps.");

        // Every caller thread (update dialog, step pages, background tasks) reaches the
        // textbox through here instead of crossing the UI thread itself.
        LogToWindow = message =>
        {
            // A call on the UI thread logs at once, and any other thread enqueues. The TryEnqueue
            // result is ignored, so a message sent after the dispatcher has stopped is dropped.
            if (DispatcherQueue.HasThreadAccess) Log(message);
            else DispatcherQueue.TryEnqueue(() => Log(message));
        };

        // Adopt the previous build's data before any step reads paths.
        try
        {
            // Runs before any navigation so that later steps read the migrated paths. The
            // migration message is logged every time. The data root line is added only when a
            // profile came back, and a throw is logged without stopping startup.
            var migration = ProfileMigration.Ensure();
            Log(migration.Message);
            if (migration.Profile is not null)
                Log($"Profile: data root in use {GameFiles.DataRoot}");
        }
        catch (Exception ex)
        {
            Log($"Profile: startup check failed - {Failure.Describe(ex)}");
        }

        // Each time the window is activated, the page in the frame may re-read its state, unless a
        // check run holds the shell. The refresh task is not awaited.
        Activated += (_, _) => RefreshActivePage();

        // The first close request is cancelled and marked, then the session is stopped and Close
        // is queued. The second Closing event sees `_closingForGood` and returns, so the window
        // closes even when StopAllAsync throws.
        AppWindow.Closing += async (_, e) =>
        {
            if (_closingForGood) return;
            e.Cancel = true;
            _closingForGood = true;
            try
            {
                Log("Window: stopping the session...");
                // The report callback may arrive on another thread, so each message is marshalled
                // through TryEnqueue.
                await Session.StopAllAsync(
                    (_, message) => DispatcherQueue.TryEnqueue(() => Log(message)));
                Log("Window: session stopped.");
            }
            catch (Exception ex)
            {
                Log($"Window: the session did not stop - {Failure.Describe(ex)}");
            }
            // Cleared here as well as in Closed, because stopping the session can take a while and
            // the window is about to go.
            LogToWindow = null;
            App.ClearShell();
            DispatcherQueue.TryEnqueue(Close);
        };
        // Sets the dark theme on the root element no matter what the system theme is.
        Root.RequestedTheme = ElementTheme.Dark;
        // Puts step 1 in the frame and sets the step fields before the argument branch below runs.
        // NavigateWelcome only hides the client area, so this page stays behind the welcome
        // screen.
        NavigateStep(0, animate: false);
        // Runs after the title bar theme and the first page, so the logged size reflects the final
        // window.
        SizeAndPosition();

        string[] args = Environment.GetCommandLineArgs();
        // Work that needs the loaded visual tree. Several Loaded handlers may be attached below;
        // each one runs its own switch's work.
        Root.Loaded += (_, _) =>
        {
            // Opening is deferred from the --show-log branch because the log box has no layout
            // before Loaded.
            if (_pendingLogOpen)
            {
                SetLogOpen(true);
                _pendingLogOpen = false;
            }

            // Retention and the pre-run copy are side work; neither may delay the welcome screen.
            _ = Task.Run(
                async () =>
                {
                    // Runs on the thread pool together with the scratch cleanup, so the welcome
                    // screen draws first.
                    SaveData.PruneBackups();
                    SetupState.ClearScratchFiles();
                    // The pre-run copy keeps a good save before a later run rewrites it.
                    try
                    {
                        // Only when SaveData reports a local server. It passes a six-hour span and
                        // the "automatic" label, and the report callback discards its messages.
                        if (SaveData.IsLocalServer())
                            await SaveHistory.MaybeCreateAsync(
                                TimeSpan.FromHours(6), "automatic", (_, _) => { });
                    }
                    catch
                    {
                        // A failed copy must not break the launch.
                    }
                });
            // Smoke tests and --no-update-check skip the launch check. --check-updates turns it
            // into a forced check. The task is not awaited because CheckForUpdatesAsync catches
            // its own errors.
            if (!HasArg(args, "--smoke-test") && !HasArg(args, "--no-update-check"))
            {
                // --check-updates bypasses the daily window.
                _ = CheckForUpdatesAsync(HasArg(args, "--check-updates"));
            }
        };

        // Start on the welcome screen, on a given step or on the dashboard, as the arguments say.
        int? startStep = FindArgInt(args, "--step");
        // Priority: --dashboard, then a --step from 1 to 6, then --no-resume, then the welcome
        // screen. For example, "--step 4" opens index 3, while "--step 9" falls through to the
        // later branches.
        if (HasArg(args, "--dashboard"))
        {
            NavigateDashboard(animate: false);
        }
        else if (startStep is >= 1 and <= 6)
        {
            NavigateStep(startStep.Value - 1, animate: false);
        }
        else if (HasArg(args, "--no-resume"))
        {
            // --no-resume opens step 1 at once, skipping both the welcome screen and the file
            // probe below.
            NavigateStep(0, animate: false);
        }
        else
        {
            // The file probe below is queued so that it starts after the constructor returns and
            // the welcome screen is shown.
            NavigateWelcome(animate: false);
            // --auto-check stays off the dashboard too, where RunChecks would not run.
            if (!HasArg(args, "--welcome") && !HasArg(args, "--auto-check"))
                DispatcherQueue.TryEnqueue(async () =>
                {
                    // On a machine that already has the game files, the launch opens the dashboard.
                    try
                    {
                        // MissingPart runs on the thread pool; null means nothing is missing.
                        // After the await, the state is checked again: if a check started or the
                        // user left the welcome screen, the result is dropped rather than
                        // navigating under them.
                        string? missing = await Task.Run(GameInstall.MissingPart);
                        if (_busy || _mode != ShellMode.Welcome)
                            return;
                        if (missing is null)
                        {
                            Log("Start: the game files are in place, opening the dashboard.");
                            // Resets the dashboard's Re-run target so that the wizard starts from
                            // step 1.
                            _wizardResumeStep = 1;
                            NavigateDashboard(animate: true);
                            return;
                        }
                        Log($"Start: {missing}.");
                    }
                    catch (Exception ex)
                    {
                        Log($"Start: the files could not be read - {Failure.Describe(ex)}");
                    }
                });
        }
        // Only sets flags here; the Loaded handler above opens the log. Pinning keeps it open
        // across later navigation.
        if (HasArg(args, "--show-log"))
        {
            // Opened once the root has loaded.
            _pendingLogOpen = true;
            _logPinned = true;
        }

        // --plan logs the file state after load. Together with --smoke-test, LogPlanAsync closes
        // the window itself, which is why the smoke branch below skips when --plan is present.
        if (HasArg(args, "--plan"))
        {
            bool closeWhenDone = HasArg(args, "--smoke-test");
            Root.Loaded += (_, _) => _ = LogPlanAsync(closeWhenDone);
        }
        // The plain smoke test confirms that the shell loaded and then queues Close, which goes
        // through the Closing handler and its session stop.
        if (HasArg(args, "--smoke-test") && !HasArg(args, "--plan"))
        {
            Root.Loaded += (_, _) =>
            {
                Log("Smoke test: the shell is loaded, closing.");
                DispatcherQueue.TryEnqueue(Close);
            };
        }
        // --capture takes an optional folder. ArgValue returns null when nothing follows the
        // switch or the next argument starts with "--", and then the captures folder under the app
        // directory is used.
        if (HasArg(args, "--capture"))
        {
            string folder = ArgValue(args, "--capture")
                ?? Path.Combine(AppContext.BaseDirectory, "captures");
            Root.Loaded += (_, _) => _ = CaptureScreensAsync(folder);
        }

        // Waits 600 ms before checking. RunChecks moves from welcome to step 1 by itself, but it
        // returns without action when --dashboard was also given.
        if (HasArg(args, "--auto-check"))
            DispatcherQueue.TryEnqueue(async () =>
            {
                await Task.Delay(600);
                RunChecks();
            });

        // Fetches the server binaries on the thread pool after the same delay. Progress goes to
        // the log through the dispatcher, and a failure is logged without closing anything.
        if (HasArg(args, "--get-server"))
            DispatcherQueue.TryEnqueue(async () =>
            {
                await Task.Delay(600);
                try
                {
                    await Task.Run(() => GameInstall.GetServerBinaries(
                        (_, message) => DispatcherQueue.TryEnqueue(() => Log(message))));
                }
                catch (Exception ex)
                {
                    Log($"Game: server binaries failed - {Failure.Describe(ex)}");
                }
            });
    }

    /// <summary>
    /// Sizes the window to a comfortable share of the working area it opens on and centers it,
    /// using the window's own DPI (the values are logical pixels).
    /// </summary>
    private void SizeAndPosition()
    {
        // Every step below can throw on a window or display that is not ready, and one catch
        // covers all of them.
        try
        {
            var window = AppWindow;
            // The window's own DPI scale turns logical sizes into the physical pixels that
            // AppWindow.Resize and Move expect.
            double scale = DisplayScale();
            // The work area excludes the taskbar. If the window maps to no display, the primary
            // display is used.
            var work = DisplayArea.GetFromWindowId(window.Id, DisplayAreaFallback.Primary).WorkArea;
            // Converts 16 logical pixels into physical pixels; at scale 1.5 the margin is 24.
            int margin = (int)Math.Round(16 * scale);
            // Fit receives the default size already scaled, together with the work area and
            // margin, and returns the final size and top-left corner in physical pixels.
            var (width, height, x, y) = WindowLayout.Fit(
                (int)Math.Round(WindowLayout.DefaultWidthDip * scale), (int)Math.Round(WindowLayout.DefaultHeightDip * scale),
                work.X, work.Y, work.Width, work.Height, margin);
            window.Resize(new SizeInt32(width, height));
            window.Move(new PointInt32(x, y));
            // Formats the scale with the invariant culture, so 1.25 never logs as "1,25".
            Log($"Window: {width}x{height} at {x},{y} (scale {scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})");
            Log($"Memory: {BuildBudget.Measure().Summary()}");
            string icon = Path.Combine(AppContext.BaseDirectory, "Assets", "Lunar_Tear.ico");
            // The icon is set only when the .ico file ships beside the app.
            if (File.Exists(icon)) window.SetIcon(icon);
        }
        catch
        {
            // Purely cosmetic; a failed resize must not take the window down.
        }
    }

    /// <summary>The scale of the display this window is on (1.0 = 96 dpi).</summary>
    private double DisplayScale()
    {
        // Falls back to 1.0 both when the call throws and when it returns 0.
        try
        {
            uint dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
            // For example, 144 dpi gives a scale of 1.5 and 96 dpi gives 1.0.
            if (dpi > 0) return dpi / 96.0;
        }
        catch
        {
        }
        return 1.0;
    }

    /// <summary>
    /// Win32 call that takes the native handle obtained through WindowNative.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Colors the title bar buttons from the palette over a transparent bar. Best-effort: if the
    /// chrome cannot be recolored the OS default stays.
    /// </summary>
    private void ApplyTitleBarTheme()
    {
        try
        {
            // Any missing palette key resolves to the fallback in PaletteColor, so the code below
            // gets a colour for every key.
            var bar = AppWindow.TitleBar;
            Windows.UI.Color text = PaletteColor("CageTextBrush");
            Windows.UI.Color muted = PaletteColor("CageMutedBrush");
            // A fully transparent colour, so the XAML content drawn under the extended title bar
            // shows through the caption buttons.
            var clear = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            bar.ButtonBackgroundColor = clear;
            bar.ButtonForegroundColor = text;
            bar.ButtonHoverForegroundColor = text;
            bar.ButtonPressedForegroundColor = text;
            // Hover and pressed use the text colour at alpha 46 and 80 out of 255, a faint and a
            // stronger tint of the same hue.
            bar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(46, text.R, text.G, text.B);
            bar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(80, text.R, text.G, text.B);
            bar.InactiveBackgroundColor = clear;
            bar.InactiveForegroundColor = muted;
            bar.BackgroundColor = clear;
            bar.ForegroundColor = text;
        }
        catch
        {
            // Cosmetic only.
        }
    }

    /// <summary>
    /// Reads a brush colour from the theme by key. A lookup that throws yields the fixed colour
    /// below.
    /// </summary>
    private static Windows.UI.Color PaletteColor(string key)
    {
        try
        {
            // Theme.Brush can throw when the resource key is missing; the literal is the fallback
            // colour.
            return Theme.Brush(key).Color;
        }
        catch
        {
            // An opaque fallback, used for every key whose lookup fails.
            return Windows.UI.Color.FromArgb(255, 234, 231, 218);
        }
    }

    /// <summary>
    /// Switches step content. Forward moves slide right-to-left; back moves slide from the other
    /// side.
    /// </summary>
    private void NavigateStep(int index, bool animate)
    {
        // An out-of-range index, such as -1 or 6, opens step 1 instead of throwing on the title
        // arrays.
        if (index < 0 || index >= StepTitles.Length) index = 0;
        _mode = ShellMode.Wizard;
        SetShellForDashboard(false);
        // Compared before `_step` is overwritten. It picks the slide direction for animated moves.
        bool back = index < _step;
        _step = index;
        // Remembers the step as a one-based number for the dashboard's Re-run button.
        _wizardResumeStep = index + 1;

        // Only on return to step 1. If the game root or data root changed since the checks ran,
        // the old results are dropped and step 1 asks for a new run.
        if (index == 0 && _checked && !ChecksMatchCurrentRoot())
            InvalidateChecks();

        WelcomeHost.Visibility = Visibility.Collapsed;
        Client.Visibility = Visibility.Visible;
        SettingsChip.Visibility = Visibility.Visible;

        StepStrip.Current = index + 1;
        // Capped at the index, so the step being entered never shows as done. For example, index 2
        // with `_completedThrough` at 5 marks 2.
        StepStrip.Completed = Math.Min(index, _completedThrough);
        TitleText.Text = StepTitles[index];
        // Entry 0 already ends in a full stop, and the others get one here.
        SubtitleText.Text = index == 0
            ? StepSubtitles[0]
            : $"{StepSubtitles[index]}.";
        // Step 1 has nowhere to go back to unless the dashboard has been shown.
        BackChip.Visibility = index > 0 || _dashboardAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;

        AnimateHeader();

        // Leaving step 1 collapses the log, unless --show-log is still pending or the user pinned
        // it.
        if (_step != 0 && _logOpen && !_pendingLogOpen && !_logPinned)
            SetLogOpen(false);

        // The animated path lets the frame create the page and reads the instance back from
        // Content. The direct path constructs the page itself, so step 1 receives its stored
        // results before it is shown.
        if (animate)
        {
            var transition = new SlideNavigationTransitionInfo
            {
                Effect = back
                    ? SlideNavigationTransitionEffect.FromLeft
                    : SlideNavigationTransitionEffect.FromRight,
            };
            if (index == 0)
            {
                StepsFrame.Navigate(typeof(Step1Page), null, transition);
                // After Navigate the frame holds the new page. The `as` cast yields null for any
                // other content, and the Wire methods ignore null.
                WireStep1Events(StepsFrame.Content as Step1Page);
            }
            else if (index == 1)
            {
                StepsFrame.Navigate(typeof(Step2Page), null, transition);
                WireStep2Events(StepsFrame.Content as Step2Page);
            }
            else if (index == 2)
            {
                StepsFrame.Navigate(typeof(Step3Page), null, transition);
                WireStep3Events(StepsFrame.Content as Step3Page);
            }
            else if (index == 3)
            {
                StepsFrame.Navigate(typeof(Step4Page), null, transition);
                WireStep4Events(StepsFrame.Content as Step4Page);
            }
            else if (index == 4)
            {
                StepsFrame.Navigate(typeof(Step5Page), null, transition);
                WireStep5Events(StepsFrame.Content as Step5Page);
            }
            else
            {
                StepsFrame.Navigate(typeof(Step6Page), null, transition);
                WireStep6Events(StepsFrame.Content as Step6Page);
            }
        }
        else
        {
            // Restore step 1's results across backward/forward navigation, so returning to it
            // shows the results of the last check rather than blank rows.
            if (index == 0)
            {
                var page = new Step1Page();
                if (_step1Results is not null) page.ApplyResults(_step1Results);
                StepsFrame.Content = page;
                WireStep1Events(page);
            }
            else if (index == 1)
            {
                var page = new Step2Page();
                StepsFrame.Content = page;
                WireStep2Events(page);
            }
            else if (index == 2)
            {
                var page = new Step3Page();
                StepsFrame.Content = page;
                WireStep3Events(page);
            }
            else if (index == 3)
            {
                var page = new Step4Page();
                StepsFrame.Content = page;
                WireStep4Events(page);
            }
            else if (index == 4)
            {
                var page = new Step5Page();
                StepsFrame.Content = page;
                WireStep5Events(page);
            }
            else
            {
                var page = new Step6Page();
                StepsFrame.Content = page;
                WireStep6Events(page);
            }
        }

        // Recomputed after the content swap, because the footer and button text come from the page
        // now in the frame.
        UpdateCardTexts();
        UpdateAction();
    }

    /// <summary>
    /// Hooks the recheck request of a newly shown step 1 page. It is called after each navigation
    /// to that page.
    /// </summary>
    private void WireStep1Events(Step1Page? page)
    {
        if (page is null) return;
        page.RecheckRequested += () =>
        {
            // A recheck while a check is already running is ignored.
            if (!_busy) RunChecks();
        };
    }

    private void WireStep2Events(Step2Page? page)
    {
        if (page is null) return;
        // Each page change event updates the strip, footer and button through OnPageStateChanged.
        page.StateChanged += OnPageStateChanged;
    }

    private void WireStep3Events(Step3Page? page)
    {
        if (page is null) return;
        page.StateChanged += OnPageStateChanged;
    }

    private void WireStep4Events(Step4Page? page)
    {
        if (page is null) return;
        page.StateChanged += OnPageStateChanged;
    }

    private void WireStep5Events(Step5Page? page)
    {
        if (page is null) return;
        page.StateChanged += OnPageStateChanged;
    }

    private void WireStep6Events(Step6Page? page)
    {
        if (page is null) return;
        page.StateChanged += OnPageStateChanged;
    }

    /// <summary>
    /// Asks the shown page to re-read its state when the window gains focus. The returned task is
    /// not awaited.
    /// </summary>
    private void RefreshActivePage()
    {
        if (_busy) return;
        // Only pages that implement IActivatablePage take part; the step 1 page and the dashboard
        // are skipped when they don't.
        if (StepsFrame.Content is IActivatablePage active)
            _ = active.RefreshOnActivateAsync();
    }

    /// <summary>
    /// Runs after every frame navigation, including animated ones, where NavigateStep did not
    /// create the step 1 page itself.
    /// </summary>
    private void StepsFrame_Navigated(object sender, NavigationEventArgs e)
    {
        if (StepsFrame.Content is Step1Page page && _step1Results is not null)
            page.ApplyResults(_step1Results);
    }

    private void AnimateHeader()
    {
        // The start values are set before Begin, so the header starts hidden and 10 px low instead
        // of showing first at its final place.
        HeaderHost.Opacity = 0;
        HeaderShift.Y = 10;
        var storyboard = new Storyboard();
        // Opacity fades in over 240 ms while the offset settles over 300 ms, so the slide finishes
        // slightly after the fade.
        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(240)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, HeaderHost);
        Storyboard.SetTargetProperty(fade, "(UIElement.Opacity)");
        var slide = new DoubleAnimation
        {
            From = 10,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CircleEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(slide, HeaderShift);
        Storyboard.SetTargetProperty(slide, "Y");
        storyboard.Children.Add(fade);
        storyboard.Children.Add(slide);
        storyboard.Begin();
    }

    /// <summary>
    /// Used only by NavigateDashboard, before the new content is placed, so the dashboard appears
    /// from transparent.
    /// </summary>
    private void AnimateCard()
    {
        // Only the page body fades.
        StepsFrame.Opacity = 0;
        // Only the frame fades. The header keeps its own animation from AnimateHeader.
        var storyboard = new Storyboard();
        var fade = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(260)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, StepsFrame);
        Storyboard.SetTargetProperty(fade, "(UIElement.Opacity)");
        storyboard.Children.Add(fade);
        storyboard.Begin();
    }

    /// <summary>
    /// Joins the game root and the data root with "|", so a change to either one changes the stamp.
    /// </summary>
    private string CurrentRootStamp() =>
        $"{GameFiles.Root}|{GameFiles.DataRoot}";

    /// <summary>
    /// An empty stamp means no run has been recorded, so it never matches. The comparison ignores
    /// case, so C:\Game and c:\game count as the same root.
    /// </summary>
    private bool ChecksMatchCurrentRoot() =>
        _checksRoot.Length > 0 &&
        string.Equals(_checksRoot, CurrentRootStamp(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears the same state that RunChecks resets at its start. `_checksRoot` is left as it is,
    /// because `_checked` being false already makes it irrelevant.
    /// </summary>
    private void InvalidateChecks()
    {
        _checked = false;
        _hasErrors = false;
        _hasWarnings = false;
        _step1Results = null;
    }

    /// <summary>
    /// The dashboard counts all six steps as done. The welcome screen changes nothing. Step 1
    /// counts once its checks pass without errors. Any other step counts up to itself when its page
    /// reports complete.
    /// </summary>
    private void RefreshCompletedThrough()
    {
        // The dashboard mode is set only once the wizard is finished or the files are already in
        // place, so all six steps are marked.
        if (_mode == ShellMode.Dashboard)
        {
            _completedThrough = 6;
            return;
        }
        if (_mode != ShellMode.Wizard) return;

        // A check run with warnings still completes step 1, while any error holds it back.
        if (_step == 0)
        {
            if (_checked && !_hasErrors)
                _completedThrough = Math.Max(_completedThrough, 1);
        }
        else if (PageIsComplete())
        {
            // `_step` is zero-based, so a complete page at index 3 raises the count to 4. Math.Max
            // keeps progress already earned when the user moves back.
            _completedThrough = Math.Max(_completedThrough, _step + 1);
        }
    }

    /// <summary>
    /// Async void, so the catch below is the only place where a failure of the run is handled.
    /// </summary>
    private async void RunChecks()
    {
        // Runs from the welcome screen, which first moves to step 1, or from step 1 itself. On
        // other steps and on the dashboard it returns.
        if (_busy) return;
        if (_mode == ShellMode.Dashboard) return;
        if (_mode == ShellMode.Welcome)
            NavigateStep(0, animate: false);
        else if (_step != 0)
            return;

        // Resets the flags and disables the back and settings chips for the whole run, so the user
        // cannot navigate away while results are pending.
        _busy = true;
        _checked = false;
        _hasErrors = false;
        _hasWarnings = false;
        _step1Results = null;
        BackChip.IsEnabled = false;
        SettingsChip.IsEnabled = false;
        StatusText.Text = "Step 1 of 6 · Checking your PC...";
        CardFooterText.Text = "Running the six checks...";
        UpdateAction();

        Log("Checking the PC...");
        List<CheckResult> results;
        try
        {
            // The checks run on the thread pool against the data root read at this moment.
            results = await Task.Run(() => SystemCheck.RunAll(GameFiles.DataRoot));
        }
        catch (Exception ex)
        {
            // The awaited run can still fail (for example a WMI read error on this machine);
            // without this catch the error would escape the async-void method.
            _busy = false;
            BackChip.IsEnabled = true;
            SettingsChip.IsEnabled = true;
            StatusText.Text = "Step 1 of 6 · Check failed";
            CardFooterText.Text = "Check failed · open the log for details";
            UpdateAction();
            Log($"Check failed: {Failure.Describe(ex)}");
            return;
        }

        // The page receives the results if it is still shown. The copy kept in `_step1Results`
        // serves any step 1 page created later.
        if (StepsFrame.Content is Step1Page page)
            page.ApplyResults(results);
        _step1Results = results;
        // One Error row sets `_hasErrors` and one Warn row sets `_hasWarnings`. Every row is
        // logged with its status label.
        foreach (var row in results)
        {
            if (row.Status == CheckStatus.Error) _hasErrors = true;
            if (row.Status == CheckStatus.Warn) _hasWarnings = true;
            Log($"{row.Title}: {row.Value} · {row.Detail} [{StatusLabel(row.Status)}]");
        }

        if (_hasErrors) Log("Step 1 found issues that need attention.");
        else if (_hasWarnings) Log("Step 1 is ready with warnings.");
        else Log("Step 1 checks passed.");

        _busy = false;
        _checked = true;
        // Stamps the roots that were checked, so NavigateStep can drop these results if either
        // root changes later.
        _checksRoot = CurrentRootStamp();
        BackChip.IsEnabled = true;
        SettingsChip.IsEnabled = true;
        UpdateCardTexts();
        UpdateAction();
    }

    /// <summary>
    /// Any status outside the four named ones, such as a row not yet run, is labelled PENDING.
    /// </summary>
    private static string StatusLabel(CheckStatus status) => status switch
    {
        CheckStatus.Ok => "OK",
        CheckStatus.Warn => "CHECK",
        CheckStatus.Error => "ERROR",
        CheckStatus.NotApplicable => "N/A",
        _ => "PENDING"
    };

    /// <summary>
    /// Errors take precedence over warnings in the step 1 header.
    /// </summary>
    private string Step1StatusText()
    {
        if (_hasErrors) return "Step 1 of 6 · Issues found";
        if (_hasWarnings) return "Step 1 of 6 · Ready with warnings";
        return "Step 1 of 6 · Ready";
    }

    /// <summary>
    /// Counts from the live step 1 rows when that page is shown, otherwise from the stored results.
    /// With neither, no run has happened.
    /// </summary>
    private string SummaryText()
    {
        var stepPage = StepsFrame.Content as Step1Page;
        int ok = 0, warn = 0, error = 0;

        if (stepPage is not null)
        {
            foreach (CheckRow row in stepPage.Rows)
            {
                switch (row.Status)
                {
                    case CheckStatus.Ok:
                        ok++;
                        break;
                    case CheckStatus.Warn:
                        warn++;
                        break;
                    case CheckStatus.Error:
                        error++;
                        break;
                }
            }
        }
        else if (_step1Results is not null)
        {
            foreach (var result in _step1Results)
            {
                switch (result.Status)
                {
                    case CheckStatus.Ok: ok++; break;
                    case CheckStatus.Warn: warn++; break;
                    case CheckStatus.Error: error++; break;
                }
            }
        }
        else
        {
            // Reached only when no step 1 page is in the frame and no results are stored.
            return "The six checks have not run yet.";
        }

        // Errors win, with a singular form for exactly one. For example, two Error rows give "2
        // issues found".
        if (error > 0)
            return error == 1
                ? "1 issue found · fix it before continuing"
                : $"{error} issues found · fix it before continuing";
        // For example, five Ok rows and one Warn row give "5 of 6 checks passed · 1 warning".
        if (warn > 0)
            return warn == 1
                ? $"{ok} of 6 checks passed · 1 warning"
                : $"{ok} of 6 checks passed · {warn} warnings";
        // Used whenever no Error or Warn row was counted; NotApplicable rows fall into none of the
        // three counts.
        return "6 of 6 checks passed · ready to continue";
    }

    /// <summary>
    /// Fills the status line, the card footer and the links row from the mode, the step and the
    /// page in the frame.
    /// </summary>
    private void UpdateCardTexts()
    {
        if (_step < 0) return;

        // Each of the welcome and dashboard branches returns before any step logic, because
        // `_step` holds 0 or 5 there too.
        if (_mode == ShellMode.Welcome)
        {
            StatusText.Text = "The Cage Setup · welcome";
            CardFooterText.Text = "A fan-made offline server setup · six guided steps, everything local.";
            LinksRow.Visibility = Visibility.Collapsed;
            return;
        }

        if (_mode == ShellMode.Dashboard)
        {
            StatusText.Text = "Lunar Tear · dashboard";
            CardFooterText.Text = InstallationSentence();
            LinksRow.Visibility = Visibility.Collapsed;
            return;
        }

        if (_step == 0)
        {
            // Three states for step 1: running, checked (with a summary of the results) or not yet
            // checked.
            StatusText.Text = _busy
                ? "Checking your PC..."
                : _checked
                    ? Step1StatusText()
                    : "Step 1 of 6 · Check your PC";
            CardFooterText.Text = _busy
                ? "Running the six checks..."
                : _checked
                    ? SummaryText()
                    : "6 checks ready · nothing runs until you press Check PC";
            // The links row appears only after a run has produced results.
            LinksRow.Visibility = _checked ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (_step == 1)
        {
            StatusText.Text = "Step 2 of 6 · Install the emulator";
            // Each step page writes its own summary. If the frame holds something else, such as a
            // page still being created, a placeholder is shown.
            CardFooterText.Text = (StepsFrame.Content as Step2Page)?.SummaryText()
                ?? "Detecting the emulator...";
            LinksRow.Visibility = Visibility.Collapsed;
        }
        else if (_step == 2)
        {
            StatusText.Text = "Step 3 of 6 · Download the files";
            CardFooterText.Text = (StepsFrame.Content as Step3Page)?.SummaryText()
                ?? "Detecting the game files...";
            LinksRow.Visibility = Visibility.Collapsed;
        }
        else if (_step == 3)
        {
            StatusText.Text = "Step 4 of 6 · Install the game";
            CardFooterText.Text = (StepsFrame.Content as Step4Page)?.SummaryText()
                ?? "Detecting the game client...";
            LinksRow.Visibility = Visibility.Collapsed;
        }
        else if (_step == 4)
        {
            StatusText.Text = "Step 5 of 6 · Start the server";
            CardFooterText.Text = (StepsFrame.Content as Step5Page)?.SummaryText()
                ?? "Detecting the server...";
            LinksRow.Visibility = Visibility.Collapsed;
        }
        else
        {
            StatusText.Text = "Step 6 of 6 · Launch the game";
            CardFooterText.Text = (StepsFrame.Content as Step6Page)?.SummaryText()
                ?? "Detecting the launch readiness...";
            LinksRow.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Called by step pages 2 to 6 whenever their state changes, so the completion count and the
    /// strip follow their progress.
    /// </summary>
    private void OnPageStateChanged()
    {
        RefreshCompletedThrough();
        // Uses the same rule as UpdateAction: all steps on the dashboard, otherwise never past the
        // current step.
        StepStrip.Completed = _mode == ShellMode.Dashboard
            ? StepStrip.Count
            : Math.Min(_step, _completedThrough);
        UpdateCardTexts();
        UpdateAction();
    }

    /// <summary>
    /// Only pages 2 to 5 can report themselves complete. The step 6 page and step 1 never count
    /// here, which is why the callers handle index 5 and index 0 on their own.
    /// </summary>
    private bool PageIsComplete() =>
        StepsFrame.Content is Step2Page or Step3Page or Step4Page or Step5Page
            && ((StepsFrame.Content as Step2Page)?.IsComplete == true ||
              (StepsFrame.Content as Step3Page)?.IsComplete == true ||
              (StepsFrame.Content as Step4Page)?.IsComplete == true ||
              (StepsFrame.Content as Step5Page)?.IsComplete == true);

    /// <summary>
    /// Recomputes the strip, the back chip and the primary button from the mode, the check state
    /// and the shown page.
    /// </summary>
    private void UpdateAction()
    {
        // A page's busy flag counts only when it is the page for the current step, so stale
        // content in the frame cannot lock the buttons.
        bool step2Busy = _step == 1 && (StepsFrame.Content as Step2Page)?.IsInstalling == true;
        bool step3Busy = _step == 2 && (StepsFrame.Content as Step3Page)?.IsBusy == true;
        bool step4Busy = _step == 3 && (StepsFrame.Content as Step4Page)?.IsBusy == true;
        bool step5Busy = _step == 4 && (StepsFrame.Content as Step5Page)?.IsBusy == true;
        bool step6Busy = _step == 5 && (StepsFrame.Content as Step6Page)?.IsBusy == true;
        bool otherBusy = step2Busy || step3Busy || step4Busy || step5Busy || step6Busy;
        // Recomputed on every button refresh so the strip follows page progress, never marking the
        // current step or later ones as done, as NavigateStep does.
        RefreshCompletedThrough();
        // The strip is refreshed here as well, so it is current even when no page event fired.
        StepStrip.Completed = _mode == ShellMode.Dashboard
            ? StepStrip.Count
            : Math.Min(_step, _completedThrough);
        BackChip.IsEnabled = !otherBusy;

        if (_mode == ShellMode.Welcome)
        {
            ButtonRing.IsActive = false;
            ButtonRing.Visibility = Visibility.Collapsed;
            PrimaryLabel.Text = "Get started";
            PrimaryButton.IsEnabled = true;
            return;
        }

        if (_mode == ShellMode.Dashboard)
        {
            ButtonRing.IsActive = false;
            ButtonRing.Visibility = Visibility.Collapsed;
            PrimaryLabel.Text = "Re-run the wizard";
            PrimaryButton.IsEnabled = !otherBusy;
            return;
        }

        // A running check replaces the label with a spinner and disables the button until
        // RunChecks finishes.
        if (_busy)
        {
            PrimaryLabel.Text = "Checking...";
            ButtonRing.IsActive = true;
            ButtonRing.Visibility = Visibility.Visible;
            PrimaryButton.IsEnabled = false;
            return;
        }

        ButtonRing.IsActive = false;
        ButtonRing.Visibility = Visibility.Collapsed;
        PrimaryButton.IsEnabled = true;
        // The style is reset to primary on every refresh because the fallback branch below
        // switches it to the soft style.
        PrimaryButton.Style = PrimaryStyle;

        // Step 1 offers Check PC until a run completes, then Continue. Continue stays disabled
        // while any check reports an error.
        if (_step <= 0)
        {
            if (_checked)
            {
                PrimaryLabel.Text = "Continue";
                if (_hasErrors)
                    PrimaryButton.IsEnabled = false;
            }
            else
            {
                PrimaryLabel.Text = "Check PC";
            }
        }
        else
        {
            // A page that is working locks the primary button as well as the back chip.
            if (otherBusy)
            {
                PrimaryLabel.Text = "Working...";
                PrimaryButton.IsEnabled = false;
            }
            else if (_step == 5)
            {
                // The last step has no completion test here; its button always leads to the
                // dashboard.
                PrimaryLabel.Text = "Open the dashboard";
                PrimaryButton.Style = PrimaryStyle;
            }
            else if (_step < 5 && PageIsComplete())
            {
                // `_step` is zero-based, so adding 2 names the next step: on index 2 the label
                // reads "Continue to step 4".
                PrimaryLabel.Text = $"Continue to step {_step + 2}";
            }
            else
            {
                // The one-based number of the previous step equals the zero-based `_step`: on
                // index 2 this reads "Back to step 2".
                PrimaryLabel.Text = $"Back to step {_step}";
                PrimaryButton.Style = SoftStyle;
            }
            if (otherBusy) PrimaryButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Both styles are looked up in application resources on each access. The null-forgiving cast
    /// assumes the keys exist.
    /// </summary>
    private static Style PrimaryStyle => (Application.Current?.Resources["CagePrimaryButtonStyle"] as Style)!;

    private static Style SoftStyle => (Application.Current?.Resources["CageSoftButtonStyle"] as Style)!;

    /// <summary>
    /// Captures a PNG of every wizard screen and the dashboard into <paramref name="folder"/>
    /// and closes. Used by --capture to show each page as it actually renders.
    /// </summary>
    private async Task CaptureScreensAsync(string folder)
    {
        // The finally block queues Close, so the window closes whether or not every capture
        // succeeded.
        try
        {
            Directory.CreateDirectory(folder);
            // Visits each step in order without animation, waits 700 ms for the header and layout
            // to settle, and then saves one PNG per step.
            for (int i = 0; i < StepTitles.Length; i++)
            {
                NavigateStep(i, animate: false);
                await Task.Delay(700); // give header/card animation and lazy layout a beat
                string path = Path.Combine(folder, $"step-{i + 1}.png");
                // Capture messages go to cage.log only, not to the log box being captured.
                await ScreenCapture.SaveAsync(Root, path, LogToFileOnly);
            }
            // The dashboard gets a longer 1200 ms wait before its capture.
            NavigateDashboard(animate: false);
            await Task.Delay(1200);
            await ScreenCapture.SaveAsync(Root, Path.Combine(folder, "dashboard.png"), LogToFileOnly);
            Log($"Capture: {folder}");
        }
        catch (Exception ex)
        {
            Log($"Capture: failed - {Failure.Describe(ex)}");
        }
        finally
        {
            DispatcherQueue.TryEnqueue(Close);
        }
    }

    /// <summary>
    /// Writes the same timestamped line format as Log, but to the file only. It holds the same
    /// lock, and it creates the base folder first.
    /// </summary>
    private void LogToFileOnly(string message)
    {
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        try
        {
            lock (LogFileGate)
            {
                Directory.CreateDirectory(GameFiles.BaseDir);
                File.AppendAllText(Path.Combine(GameFiles.BaseDir, "cage.log"), line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // Log appends are best-effort.
        }
    }

    /// <summary>
    /// Returns the value that follows a switch, unless that value starts with "--". For example,
    /// "--capture --plan" gives null. The loop stops one short, so a switch in last place has no
    /// value.
    /// </summary>
    private static string? ArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == name && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                return args[i + 1];
        }
        return null;
    }

    /// <summary>
    /// Logs which game files are missing and where the data folder is; with
    /// <paramref name="closeWhenDone"/> the window closes afterwards.
    /// </summary>
    private async Task LogPlanAsync(bool closeWhenDone)
    {
        // MissingPart runs on the thread pool; null means every source is present.
        try
        {
            string? missing = await Task.Run(GameInstall.MissingPart);
            Log($"Files: {missing ?? "all four game sources are in place"}");
            Log($"Files: data folder {GameFiles.DataRoot}");
        }
        catch (Exception ex)
        {
            Log($"Files: the check failed - {Failure.Describe(ex)}");
        }
        finally
        {
            // In the finally block, so a smoke test closes the window even when the file check
            // fails.
            if (closeWhenDone)
            {
                Log("Smoke test: the shell is loaded, closing.");
                DispatcherQueue.TryEnqueue(Close);
            }
        }
    }

    /// <summary>
    /// 5 MiB, which is 5,242,880 bytes. A file larger than this is rotated before the next append.
    /// </summary>
    private const long LogRotateBytes = 5L * 1024 * 1024;
    /// <summary>
    /// Shared by Log and LogToFileOnly, so their file writes and the rotation never overlap.
    /// </summary>
    private static readonly object LogFileGate = new();

    /// <summary>Appends a timestamped line to the bottom log box and to cage.log.</summary>
    private void Log(string message)
    {
        // Touches LogBox, so it must run on the UI thread. Other threads reach it through
        // LogToWindow or through TryEnqueue.
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        LogBox.Text += line + Environment.NewLine;
        // Moving the caret to the end keeps the newest line in view.
        LogBox.SelectionStart = LogBox.Text.Length;
        LogBox.SelectionLength = 0;
        try
        {
            lock (LogFileGate)
            {
                string path = Path.Combine(GameFiles.BaseDir, "cage.log");
                var info = new FileInfo(path);
                // Once the file passes 5 MiB, it is renamed to cage.log.old, replacing any earlier
                // one. At most one old file is kept, and the append below starts a new cage.log.
                if (info.Exists && info.Length > LogRotateBytes)
                    File.Move(path, path + ".old", true);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
            // The on-screen box already has the line.
        }
    }

    /// <summary>
    /// Animates the log box height between 0 and 92 px. Closing ends with the box collapsed.
    /// </summary>
    private void SetLogOpen(bool open)
    {
        if (_logOpen == open) return;
        _logOpen = open;
        ShowLogButton.Content = open ? "Hide log" : "Show log";

        // A plain textbox has no animatable auto height, so the open/close grows between
        // 0 and 92px on a short per-tick tween; the strip pushes the content up while it grows.
        const double LogFloor = 0.0;
        // Starts from the current height when the box is visible, so reversing in mid-tween
        // continues from where it was.
        double from = LogBox.Visibility == Visibility.Visible ? LogBox.Height : LogFloor;
        LogBox.Visibility = Visibility.Visible;
        double to = open ? 92 : LogFloor;
        _logTween?.Stop(); // a quick close-open re-expands from wherever it was
        // When there is nothing to animate, such as opening a box already at 92, the final state
        // is applied at once.
        if (from == to)
        {
            LogBox.Height = to;
            if (!open) LogBox.Visibility = Visibility.Collapsed;
            return;
        }
        // 16 ms ticks over 220 ms give 14 ticks; the last step, from 208 to 224 ms, is capped at
        // 220.
        _logTween = DispatcherQueue.CreateTimer();
        int elapsed = 0;
        const int TotalMs = 220;
        _logTween.Interval = TimeSpan.FromMilliseconds(16);
        _logTween.Tick += (_, _) =>
        {
            elapsed = Math.Min(elapsed + 16, TotalMs);
            double t = (double)elapsed / TotalMs;
            // Quadratic ease-out: t = 0.5 gives 0.75, so halfway through an opening from 0 the
            // height is 69 of 92 px.
            double eased = 1 - (1 - t) * (1 - t);
            double height = from + (to - from) * eased;
            // The height stays at 1 px or more during the tween. The exact target, including 0, is
            // set only on the final tick.
            LogBox.Height = Math.Max(1, height);
            if (elapsed >= TotalMs)
            {
                _logTween.Stop();
                LogBox.Height = to;
                if (!open) LogBox.Visibility = Visibility.Collapsed;
                else LogBox.UpdateLayout(); // keep the newest line in view once the box is up
            }
        };
        _logTween.Start();
    }

    /// <summary>
    /// The dashboard subtitle and footer both use this one sentence.
    /// </summary>
    private static string InstallationSentence() =>
        "Server, emulator and game in one view.";

    /// <summary>Switches the main chrome and body to the dashboard shell.</summary>
    private void NavigateDashboard(bool animate)
    {
        // Marks the wizard as finished: index 5, all six steps done on the strip, and no Back
        // chip.
        _mode = ShellMode.Dashboard;
        // Never reset, so step 1 keeps a route back to the dashboard from now on.
        _dashboardAvailable = true;
        WelcomeHost.Visibility = Visibility.Collapsed;
        Client.Visibility = Visibility.Visible;
        SettingsChip.Visibility = Visibility.Visible;
        _step = 5;
        _completedThrough = 6;
        StepStrip.Current = 6;
        StepStrip.Completed = 6;
        TitleText.Text = "Lunar Tear";
        SubtitleText.Text = InstallationSentence();
        BackChip.Visibility = Visibility.Collapsed;
        AnimateHeader();
        // Leaving the wizard collapses the log, unless the user pinned it.
        if (_logOpen && !_logPinned)
            SetLogOpen(false);
        SetShellForDashboard(true);
        // A new dashboard page is created on each visit.
        var dashboard = new DashboardPage();
        // The fade starts before the content is replaced, so the new page appears from
        // transparent.
        if (animate)
            AnimateCard();
        StepsFrame.Content = dashboard;
        UpdateCardTexts();
        UpdateAction();
    }

    /// <summary>Closes the shell when the dashboard menu asks for Quit.</summary>
    public void QuitApplication()
    {
        // Goes through the Closing handler, which stops the session before the window really
        // closes.
        Close();
    }

    /// <summary>Opens the wizard on the step that owns a repair.</summary>
    public void OpenRepairFromDashboard(int step = 3)
    {
        // `step` is one-based. NavigateStep turns any out-of-range value into step 1.
        NavigateStep(step - 1, animate: true);
    }

    /// <summary>
    /// Runs the doctor in a dialog and shows its findings. When a finding belongs to a wizard
    /// step, the repair button closes the dialog and opens that step.
    /// </summary>
    public async Task RunDoctorAsync()
    {
        // A busy shell gets a short notice, shown through the gate like every other dialog.
        if (_busy)
        {
            var busyDialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Doctor",
                Content = "Another operation is running. Try again when it finishes.",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
            };
            Theme.StyleDialog(busyDialog);
            await ShowDialogAsync(busyDialog);
            return;
        }

        var container = new StackPanel { Spacing = 10 };
        var status = new TextBlock
        {
            FontSize = 12.5,
            Foreground = Theme.Brush("CageBodyBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
            Text = "The doctor checks the installation and fixes only what it can do safely: the master data patch, the server profile, the server configuration, the installation markers and a first save version. It downloads no game files and never stops the server or the emulator."
        };
        // Filled by RenderDoctor after each run. The repair button stays hidden until a report
        // names a step it can open.
        var findings = new StackPanel { Spacing = 8 };
        var run = new Button { Content = "Run doctor", HorizontalAlignment = HorizontalAlignment.Left };
        var repair = new Button { Content = "Download the missing files", HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        container.Children.Add(status);
        container.Children.Add(run);
        container.Children.Add(findings);
        container.Children.Add(repair);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Doctor",
            Content = new ScrollViewer { Content = container, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        Theme.StyleDialog(dialog);

        // This callback may arrive on a background thread.
        Downloader.ReportDelegate report = (_, message) =>
            DispatcherQueue.TryEnqueue(() => Log(message));
        // Holds the token source of the latest run. A new run, or closing the dialog, cancels the
        // previous one.
        CancellationTokenSource? cts = null;
        // Defaults to step 3 and is replaced by the RepairStep of the latest report that allows a
        // repair.
        int repairStep = 3;

        run.Click += async (_, _) =>
        {
            run.IsEnabled = false;
            findings.Children.Clear();
            repair.Visibility = Visibility.Collapsed;
            status.Text = "Checking...";
            // Cancels and disposes the source of an earlier run before creating a new one.
            cts?.Cancel();
            cts?.Dispose();
            var source = new CancellationTokenSource();
            cts = source;
            try
            {
                // The doctor runs on the thread pool with the run's token. A cancellation ends in
                // the OperationCanceledException branch.
                var result = await Task.Run(() => Doctor.RunAsync(report, source.Token), source.Token);
                RenderDoctor(findings, result);
                status.Text = result.Summary();
                // The repair button appears only when the report allows it and names a step.
                if (result.CanOpenRepair && result.RepairStep is int step)
                {
                    repairStep = step;
                    repair.Visibility = Visibility.Visible;
                }
                else
                {
                    repair.Visibility = Visibility.Collapsed;
                }
                Log($"Doctor: {result.Summary()}");
            }
            catch (OperationCanceledException)
            {
                status.Text = "Cancelled.";
            }
            catch (Exception ex)
            {
                status.Text = $"The doctor failed: {Failure.Describe(ex)}";
                Log($"Doctor: failed - {Failure.Describe(ex)}");
            }
            finally
            {
                run.IsEnabled = true;
            }
        };

        // Hides the dialog first, then opens the named step in the wizard.
        repair.Click += (_, _) =>
        {
            dialog.Hide();
            OpenRepairFromDashboard(repairStep);
        };

        await ShowDialogAsync(dialog);
        // Closing the dialog cancels any run still in progress.
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>
    /// Replaces the findings with one "Everything is in order." line instead of an empty
    /// box under the heading on a healthy installation.
    /// </summary>
    private static void RenderDoctor(StackPanel container, DoctorReport report)
    {
        // A healthy report shows a single green line. Otherwise each finding gets a title coloured
        // by severity, a detail line and, when present, advice.
        container.Children.Clear();
        if (report.NothingFound)
        {
            container.Children.Add(new TextBlock
            {
                Text = "Everything is in order.",
                FontSize = 13,
                Foreground = Theme.Brush("CageOkBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            });
            return;
        }

        foreach (DoctorFinding finding in report.Findings)
        {
            var block = new StackPanel { Spacing = 3 };
            block.Children.Add(new TextBlock
            {
                Text = finding.Title,
                FontSize = 13.5,
                Foreground = Theme.Brush(finding.Severity == DoctorSeverity.Attention ? "CageWarnBrush" : "CageOkBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            });
            block.Children.Add(new TextBlock
            {
                Text = finding.Detail,
                FontSize = 12,
                Foreground = Theme.Brush("CageBodyBrush"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            });
            // Advice is optional, and null or empty advice adds no line.
            if (!string.IsNullOrEmpty(finding.Advice))
            {
                block.Children.Add(new TextBlock
                {
                    Text = finding.Advice,
                    FontSize = 11.5,
                    Foreground = Theme.Brush("CageMutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460
                });
            }

            container.Children.Add(block);
        }
    }

    /// <summary>
    /// The dashboard hides the emblem column and lets the frame span both grid columns. The wizard
    /// and the welcome screen restore one column.
    /// </summary>
    private void SetShellForDashboard(bool dashboard)
    {
        EmblemStack.Visibility = dashboard ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(StepsFrame, dashboard ? 2 : 1);
    }

    /// <summary>Shows the separate first-run welcome shell and collapses the wizard visuals.</summary>
    private void NavigateWelcome(bool animate)
    {
        // The welcome screen counts as step 1 with nothing done. It hides the back and settings
        // chips and the client area, but leaves the frame content in place.
        _mode = ShellMode.Welcome;
        SetShellForDashboard(false);

        _step = 0;
        StepStrip.Current = 1;
        StepStrip.Completed = 0;
        BackChip.Visibility = Visibility.Collapsed;
        SettingsChip.Visibility = Visibility.Collapsed;
        Client.Visibility = Visibility.Collapsed;
        // Same rule as the other navigations: only a pinned log stays open.
        if (_logOpen && !_logPinned)
            SetLogOpen(false);

        WelcomeHost.Visibility = Visibility.Visible;
        // Only the animated path fades in; without it the screen appears at full opacity.
        if (animate)
        {
            WelcomeHost.Opacity = 0;
            var sb = new Storyboard();
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(240)),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, WelcomeHost);
            Storyboard.SetTargetProperty(fade, "(UIElement.Opacity)");
            sb.Children.Add(fade);
            sb.Begin();
        }
    }

    private void WelcomeStartButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored outside welcome mode, so a late click cannot restart the wizard.
        if (_mode != ShellMode.Welcome) return;
        NavigateStep(0, animate: true);
    }

    private void LunarTearLink_Click(Hyperlink sender, HyperlinkClickEventArgs args)
        => OpenUrl("https://code.example/lunar-tear");
    /// <summary>
    /// With UseShellExecute, the system's default handler opens the address. A failure to start it
    /// is ignored.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Uses the same busy checks as the primary button, so a running page cannot be left in the
    /// middle of its work.
    /// </summary>
    private void BackChip_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (StepsFrame.Content is Step2Page step2 && step2.IsInstalling) return;
        if (StepsFrame.Content is Step3Page step3 && step3.IsBusy) return;
        if (StepsFrame.Content is Step4Page step4 && step4.IsBusy) return;
        if (StepsFrame.Content is Step5Page step5 && step5.IsBusy) return;
        if (StepsFrame.Content is Step6Page step6 && step6.IsBusy) return;

        if (_step > 0)
        {
            NavigateStep(_step - 1, animate: true);
            return;
        }
        // From step 1, Back returns to the dashboard once it has been shown.
        if (_dashboardAvailable)
            NavigateDashboard(animate: true);
    }

    /// <summary>
    /// Async void, so every exception is caught and logged here.
    /// </summary>
    private async void SaveFileChip_Click(object sender, RoutedEventArgs e)
    {
        try { await OpenSaveManagerAsync(); }
        catch (Exception ex) { Log($"Save manager: failed - {Failure.Describe(ex)}"); }
    }

    private async Task OpenSaveManagerAsync()
    {
        // The save manager holds the dialog gate for its whole lifetime.
        if (_busy || !_dialogGate.TryEnter()) return;
        // The gate is taken for the manager's whole lifetime and released in finally. A busy shell
        // or a held gate returns without showing anything.
        try { await SaveFileManager.ShowAsync(this); }
        catch (Exception ex) { Log($"Save manager: failed - {Failure.Describe(ex)}"); }
        finally { _dialogGate.Exit(); }
    }

    /// <summary>
    /// Shows a dialog with the shell-wide gate around its whole lifetime, so navigation and the
    /// save manager cannot open another one underneath it: two modal content dialogs on one
    /// XamlRoot fault.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // Returns None, the same result as closing with no button, so callers treat a refused
        // dialog as a cancel.
        if (!_dialogGate.TryEnter())
        {
            Log("Dialog: another dialog is already open.");
            return ContentDialogResult.None;
        }
        try
        {
            // The gate is released in finally, so a dialog that throws still frees the slot.
            return await dialog.ShowAsync();
        }
        finally
        {
            _dialogGate.Exit();
        }
    }

    /// <summary>
    /// Moves the game server to a free port set, saves the profile, and rebuilds the client so
    /// the APK points at the new ports. Returns PortsChanged when the client was rebuilt,
    /// otherwise Cancel.
    /// </summary>
    private async Task<ConflictResolution> UseAnotherPortAsync(ServerRun.PortOwner owner, CancellationToken ct)
    {
        // An unchanged port set means no free ports were found. The user is told which port to
        // free, and the result is Cancel.
        var ports = ServerRun.ChooseFreePorts();
        if (!ports.Changed)
        {
            await MessageAsync("No free port",
                $"The app could not find a free port for the server. Close the program that holds {owner.Port} and try again.");
            return ConflictResolution.Cancel;
        }

        // A port set that cannot be saved in the profile is not used; the old ports stay and the
        // result is Cancel.
        if (!ServerRun.SetPorts(ports.Grpc, ports.Http, ports.Auth))
        {
            await MessageAsync("The port was not changed",
                "The new port could not be saved in the profile. The previous ports are kept.");
            return ConflictResolution.Cancel;
        }

        Log($"Server: port {owner.Port} is used by {owner.Name}; using {ports.Describe()} instead.");
        await MessageAsync("Using another port",
            $"The server will use {ports.Describe()} instead of the port {owner.Name} holds. The game client was built for the old ports, so it is rebuilt now; this takes a few minutes. The VPN can stay as it is.");
        try
        {
            // The client is rebuilt for the new ports and its log lines go straight to Log. Only a
            // successful build returns PortsChanged.
            bool ok = await GameInstall.GetClientApk((_, message) => Log(message), ct);
            if (!ok)
            {
                await MessageAsync("The client was not rebuilt",
                    "The build did not finish. Open step 3, press Download the files, then install the client in step 4.");
                return ConflictResolution.Cancel;
            }
            await MessageAsync("Client rebuilt",
                "The client is built for the new ports. Install it in step 4, then start the server. The VPN stays as it is.");
            return ConflictResolution.PortsChanged;
        }
        catch (OperationCanceledException)
        {
            Log("Server: the client rebuild for the new ports was cancelled.");
            return ConflictResolution.Cancel;
        }
        catch (Exception ex)
        {
            Log($"Server: the client rebuild for the new ports failed - {Failure.Describe(ex)}");
            await MessageAsync("The client was not rebuilt", Failure.Describe(ex));
            return ConflictResolution.Cancel;
        }
    }

    /// <summary>
    /// Asks what to do when the selected game server port is not free and resolves it: closes
    /// or keeps a server that is this installation's own, moves the config onto a free port set,
    /// or checks the port again. Returns Continue when the port can be used, PortsChanged when
    /// the client APK was rebuilt for new ports, otherwise Cancel.
    /// </summary>
    internal async Task<ConflictResolution> ResolveForeignServerAsync(
        ServerRun.PortOwner owner, string? serverDir, CancellationToken ct = default)
    {
        // The dialog text and buttons depend on whether the port holder is this installation's own
        // server.
        bool ours = ServerRun.IsThisGameServer(owner, serverDir);
        string? vpn = owner.Kind();
        // For a foreign holder identified as a VPN or proxy, the text suggests keeping it and
        // moving ports; any other holder also gets the option to close it and check again.
        string consequence = ours
            ? "The app cannot start its own server while that one runs. Closing it stops the game session it may be serving."
            : $"That is not the game server of this installation, so The Cage will not close it.{Environment.NewLine}{Environment.NewLine}"
                + (vpn is "a VPN or proxy program"
                    ? "You can keep the VPN running: press \"Use another port\" and the server moves to a free one. The game client is rebuilt for it, which takes a few minutes."
                    : "Press \"Use another port\" to move the server to a free one, or close the program and press \"Check the port again\".");
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = ours
                ? "Another Lunar Tear server is running"
                : $"Port {owner.Port} is used by {owner.Name}",
            Content = new TextBlock
            {
                Text = $"Port {owner.Port} is used by {owner.Name} (PID {owner.ProcessId})" +
                    (vpn is null ? "" : $", {vpn}") + "." + Environment.NewLine + Environment.NewLine
                    + consequence,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
                FontSize = 12.5
            },
            DefaultButton = ContentDialogButton.Close,
            CloseButtonText = "Cancel",
        };
        if (ours)
        {
            dialog.PrimaryButtonText = "Close that server";
            dialog.SecondaryButtonText = "Use it as it is";
        }
        else
        {
            dialog.PrimaryButtonText = "Use another port";
            dialog.SecondaryButtonText = "Check the port again";
            dialog.CloseButtonText = "Cancel";
            // For a foreign holder, Enter picks Use another port.
            dialog.DefaultButton = ContentDialogButton.Primary;
        }
        Theme.StyleDialog(dialog);
        var result = await ShowDialogAsync(dialog);

        // Foreign holder: Primary moves the ports, Secondary checks again, and anything else
        // cancels.
        if (!ours)
        {
            if (result == ContentDialogResult.Primary)
            {
                return await UseAnotherPortAsync(owner, ct);
            }
            if (result != ContentDialogResult.Secondary) return ConflictResolution.Cancel;

            // Sockets can linger briefly after a process dies; give the OS a moment,
            // then re-check without starting anything.
            await Task.Delay(500, ct);
            // The cached status is cleared before detecting again, so the recheck reads the port
            // afresh. A cancelled token throws out of the delay above to the caller.
            ServerRun.InvalidateStatus();
            var recheck = await ServerRun.DetectAsync(serverDir);
            // Joins every conflict still found. An empty string means the port is free, and the
            // result is Continue.
            string still = string.Join("; ", recheck.Conflicts.Select(conflict => conflict.Describe()));
            Log(still.Length > 0 ? $"Server: the port is still used - {still}" : "Server: the port is free now.");
            if (still.Length > 0)
                await MessageAsync("The port is still in use", $"{still}. Close that program completely (check its tray icon as well), or choose \"Use another port\" the next time.");
            return still.Length > 0 ? ConflictResolution.Cancel : ConflictResolution.Continue;
        }

        // Own server: Secondary keeps it running and continues, Primary stops it, and anything
        // else cancels.
        if (result == ContentDialogResult.Secondary)
        {
            Log($"Server: keeping the server that was already running (PID {owner.ProcessId}).");
            return ConflictResolution.Continue;
        }
        if (result != ContentDialogResult.Primary) return ConflictResolution.Cancel;

        Log($"Server: closing the server started outside The Cage (PID {owner.ProcessId}).");
        // The stop runs on the thread pool. A null message becomes "", so the failure text below
        // leaves out the brackets.
        var (stopped, detail) = await Task.Run(() =>
        {
            bool ok = ServerRun.StopForeignGameServer(owner, serverDir, out string? message);
            return (ok, message ?? "");
        });
        if (!stopped)
        {
            Log($"Server: the other server did not stop - {detail}");
            await MessageAsync("The server is still running",
                $"The game server of this installation did not stop"
                + (string.IsNullOrWhiteSpace(detail) ? "" : $" ({detail})")
                + ". Close it from the window it was started in, then try again.");
            return ConflictResolution.Cancel;
        }

        return ConflictResolution.Continue;
    }

    /// <summary>Lets child dialogs write an outcome to the activity log.</summary>
    internal void LogToActivity(string message)
    {
        // Runs on the UI thread like Log. Callers on other threads use LogToWindow.
        Log(message);
    }

    /// <summary>
    /// Asks to confirm a restore. Cancel is the default button, so Enter cannot fire the
    /// destructive option.
    /// </summary>
    internal async Task<bool> ConfirmAsync(string title, string text)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                FontSize = 12.5
            },
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        Theme.StyleDialog(dialog);
        // True only for Primary. A refused or closed dialog counts as no.
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Opens (or focuses) the separate save editor window. The editor owns its own XamlRoot,
    /// so it can stay open while the setup wizard keeps working; a second press just brings
    /// the existing window forward instead of opening a duplicate over the save.
    /// </summary>
    internal void OpenSaveEditor()
    {
        // A second request brings the open editor forward instead of creating another window.
        if (_saveEditor is not null)
        {
            _saveEditor.Activate();
            return;
        }
        var editor = new SaveEditorWindow();
        // Clears the field when the editor closes, so the next request creates a new window.
        editor.Closed += (_, _) => _saveEditor = null;
        _saveEditor = editor;
        editor.Activate();
        Log("Save editor: opened.");
    }

    /// <summary>Shows a message with a single Close button.</summary>
    private async Task MessageAsync(string title, string text)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                FontSize = 12.5
            },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        Theme.StyleDialog(dialog);
        // Goes through the gate. While another dialog is open, the message is not shown and only
        // the refusal is logged.
        await ShowDialogAsync(dialog);
    }

    private void SettingsChip_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a check runs. The dialog task is not awaited.
        if (_busy) return;
        _ = ShowSettingsDialogAsync();
    }

    private async Task ShowSettingsDialogAsync()
    {
        // The data root is read once when the dialog opens, and both the label and the folder
        // button use that value.
        string root = GameFiles.DataRoot;
        ContentDialog? dialog = null;
        // The save manager and the update install are separate dialogs. These flags carry the
        // choice past the close of Settings, so the gate is free when they open.
        bool openSaveManager = false;
        bool installUpdate = false;

        var container = new StackPanel { Spacing = 10 };
        container.Children.Add(new TextBlock
        {
            Text = $"Lunar Tear · The Cage Setup  ·  v{Updates.Describe(CurrentVersion())}  ·  dark theme",
            FontSize = 12.5,
            Foreground = Theme.Brush("CageBodyBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340
        });
        container.Children.Add(new TextBlock
        {
            Text = $"Game data folder: {root}",
            FontSize = 12,
            Foreground = Theme.Brush("CageMutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340
        });
        var openData = new Button { Content = "Open the game data folder", Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        openData.Click += (_, _) =>
        {
            try
            {
                // The trailing backslash is trimmed because a backslash before the closing quote
                // would escape it, as in "C:\Data\".
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{root.TrimEnd('\\')}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
                // The folder may not exist yet, or explorer.exe is unavailable in this
                // session; nothing to surface from a settings button either way.
            }
        };
        container.Children.Add(openData);
        var saveData = new Button { Content = "Save file manager…", Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        saveData.Click += (_, _) =>
        {
            openSaveManager = true;
            dialog?.Hide();
        };
        container.Children.Add(saveData);
        var updateStatus = new TextBlock
        {
            Text = _updateVersion is null
                ? "Updates are checked at launch."
                : $"Version {_updateVersion} is available.",
            FontSize = 12,
            Foreground = Theme.Brush("CageMutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            Margin = new Thickness(0, 10, 0, 0)
        };
        container.Children.Add(updateStatus);
        var openRelease = new HyperlinkButton
        {
            Content = "Open the release page",
            Visibility = _updateVersion is null ? Visibility.Collapsed : Visibility.Visible
        };
        // Uses the release page of the last check when one is known, otherwise the fixed releases
        // address.
        openRelease.Click += (_, _) => OpenUrl(_updateUrl.Length > 0
            ? _updateUrl
            : "https://code.example/the-cage/-/releases");
        // Shown only when the known release carries an installer address.
        var installButton = new Button
        {
            Content = "Install the update",
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = _release?.InstallerUrl is null ? Visibility.Collapsed : Visibility.Visible
        };
        installButton.Click += (_, _) =>
        {
            installUpdate = true;
            dialog?.Hide();
        };
        var checkUpdates = new Button { Content = "Check for updates", Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        // A forced check bypasses the daily window and updates the status line in place.
        checkUpdates.Click += async (_, _) =>
        {
            try
            {
                // An explicit check bypasses the daily window.
                checkUpdates.IsEnabled = false;
                updateStatus.Text = "Checking...";
                var found = await CheckForUpdatesAsync(force: true);
                // A found release shows its version and links. A check that could not read the
                // list reports why and keeps any update already shown. A successful check with
                // nothing newer hides both links.
                if (found is not null)
                {
                    updateStatus.Text = $"Version {found.Version} is available.";
                    openRelease.Visibility = Visibility.Visible;
                    installButton.Visibility = found.InstallerUrl is null ? Visibility.Collapsed : Visibility.Visible;
                }
                else if (_updateCheckFailure is not null)
                {
                    // A check that could not read the release list says so and keeps a known update.
                    updateStatus.Text = $"Update check: {_updateCheckFailure}.";
                }
                else
                {
                    updateStatus.Text = $"You are up to date ({Updates.Describe(CurrentVersion())}).";
                    openRelease.Visibility = Visibility.Collapsed;
                    installButton.Visibility = Visibility.Collapsed;
                }
                checkUpdates.IsEnabled = true;
            }
            catch (Exception ex)
            {
                updateStatus.Text = $"Update check failed: {Failure.Describe(ex)}";
                Log($"Update check failed: {Failure.Describe(ex)}");
                checkUpdates.IsEnabled = true;
            }
        };
        container.Children.Add(checkUpdates);
        container.Children.Add(openRelease);
        container.Children.Add(installButton);
        var bugReportStatus = new TextBlock
        {
            Text = "Includes the version, Windows, the file state and the end of cage.log and agent.log. Your personal folders are replaced with %USERPROFILE% and %LOCALAPPDATA%.",
            FontSize = 12,
            Foreground = Theme.Brush("CageMutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            Margin = new Thickness(0, 10, 0, 0)
        };
        container.Children.Add(bugReportStatus);
        var copyDiagnostics = new Button { Content = "Copy diagnostics", Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        // If collecting throws, `text` stays null, TrySaveDiagnostics returns null, and the
        // failure message is shown.
        copyDiagnostics.Click += async (_, _) =>
        {
            copyDiagnostics.IsEnabled = false;
            bugReportStatus.Text = "Collecting...";
            string? text = null;
            try
            {
                text = await Task.Run(Diagnostics.CollectText);
                await CopyToClipboardAsync(text);
                bugReportStatus.Text = "Copied. Paste it in the GitHub issue or the report.";
                Log("Diagnostics copied to the clipboard.");
            }
            catch (Exception ex)
            {
                // If the clipboard refuses, keep a local copy of the report.
                string message = DescribeFailure(ex);
                string? saved = TrySaveDiagnostics(text);
                if (saved is not null)
                {
                    bugReportStatus.Text = $"The clipboard was busy. The report is in {saved}";
                    Log($"Diagnostics: the clipboard failed ({message}); the report is in {saved}");
                    copyDiagnostics.IsEnabled = true;
                    return;
                }
                bugReportStatus.Text = $"Copy failed: {message}";
                Log($"Diagnostics failed: {message}");
            }
            copyDiagnostics.IsEnabled = true;
        };
        container.Children.Add(copyDiagnostics);

        dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Settings",
            Content = container,
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        Theme.StyleDialog(dialog);
        await ShowDialogAsync(dialog);
        // Runs after Settings has closed and released the gate; otherwise the next dialog would be
        // refused.
        if (openSaveManager)
        {
            // Opened after Settings has closed, as its own dialog, so two dialogs never overlap.
            await OpenSaveManagerAsync();
        }
        else if (installUpdate)
        {
            await ShowUpdateDialogAsync();
        }
    }

    /// <summary>
    /// Copies text to the clipboard, retrying with growing waits while another program holds
    /// the clipboard.
    /// </summary>
    private static async Task CopyToClipboardAsync(string text)
    {
        // Six attempts in total. The first five failures wait 150, 300, 600, 1000 and 2000 ms,
        // about 4 seconds altogether. The sixth failure throws without waiting.
        int[] waits = [150, 300, 600, 1000, 2000];
        Exception? last = null;
        for (int attempt = 0; attempt <= waits.Length; attempt++)
        {
            try
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            }
            catch (Exception ex)
            {
                last = ex;
                if (attempt < waits.Length) await Task.Delay(waits[attempt]);
                continue;
            }

            // Reached only after SetContent succeeds, which then returns whether Flush works or
            // not.
            try
            {
                // The data is available after SetContent; Flush can still time out
                // while another program keeps the clipboard open.
                Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            }
            catch
            {
                // Content is already set; a Flush failure must not erase it.
            }
            return;
        }
        // Wraps the last failure in an IOException, using its type name when its message is blank.
        throw new IOException(string.IsNullOrWhiteSpace(last!.Message) ? last.GetType().Name : last.Message, last);
    }

    private static string DescribeFailure(Exception ex) => Failure.Describe(ex);

    /// <summary>Saves the report in the logs folder, or else the temp folder; returns the file or null.</summary>
    private string? TrySaveDiagnostics(string? report)
    {
        // An empty or null report, such as one whose collection failed, writes nothing.
        if (string.IsNullOrEmpty(report))
            return null;

        string primary = GameFiles.LogsDir;
        // Tries the logs folder first and the temp folder second. Each failure is logged, and null
        // comes back only when both fail.
        try { return Diagnostics.SaveCopy(report, primary); }
        catch (Exception ex) { Log($"Diagnostics: cannot write to {primary} ({DescribeFailure(ex)})."); }

        string fallback = Path.GetTempPath();
        try { return Diagnostics.SaveCopy(report, fallback); }
        catch (Exception ex) { Log($"Diagnostics: cannot write to {fallback} ({DescribeFailure(ex)})."); return null; }
    }

    /// <summary>
    /// Offers to link a save whose account identity does not match this PC, and rebinds it
    /// when the player agrees.
    /// </summary>
    internal async Task OfferLinkAsync(
        string clientUuid, string? player, Downloader.ReportDelegate report)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Link this save to this PC?",
            Content = new TextBlock
            {
                Text = "The game on this PC uses a different account identity, so it starts and then cannot sign in. Linking keeps the save and points it at this PC. A copy is written first.",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                FontSize = 12.5
            },
            PrimaryButtonText = "Link",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Close
        };
        Theme.StyleDialog(dialog);
        // Only Link continues. Not now, Escape or a dialog refused by the gate leaves the save
        // unchanged.
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
            return;

        try
        {
            // The rebind runs on the thread pool with the caller's report callback.
            var result = await Task.Run(() => SaveData.RebindLiveAsync(clientUuid, report));
            await MessageAsync("Save linked",
                $"Linked {result.Player ?? player ?? "the save"} to this PC. Start the game again.");
        }
        catch (Exception ex)
        {
            Log($"Save: link failed - {Failure.Describe(ex)}");
            await MessageAsync("Could not link the save", Failure.Describe(ex));
        }
    }

    private void CheckAgainButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a run is already in progress.
        if (!_busy) RunChecks();
    }

    private void ShowLogButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the log. Closing it also unpins it, so later navigation may collapse it again.
        // Opening it does not pin it.
        SetLogOpen(!_logOpen);
        if (!_logOpen) _logPinned = false;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same busy checks as BackChip_Click, so a click cannot leave a page in the
        // middle of its work.
        if (_busy) return;
        if (StepsFrame.Content is Step2Page step2 && step2.IsInstalling) return;
        if (StepsFrame.Content is Step3Page step3 && step3.IsBusy) return;
        if (StepsFrame.Content is Step4Page step4 && step4.IsBusy) return;
        if (StepsFrame.Content is Step5Page step5 && step5.IsBusy) return;
        if (StepsFrame.Content is Step6Page step6 && step6.IsBusy) return;

        if (_mode == ShellMode.Dashboard)
        {
            // The resume step is clamped to 1..6 before it is turned into an index.
            NavigateStep(Math.Clamp(_wizardResumeStep, 1, 6) - 1, animate: true);
            return;
        }
        if (_mode == ShellMode.Welcome)
        {
            NavigateStep(0, animate: true);
            return;
        }

        // The branches mirror the labels UpdateAction set: Check PC or Continue on step 1, the
        // dashboard on the last step, the next step when complete, otherwise the previous step.
        if (_step <= 0)
        {
            if (_checked)
                NavigateStep(1, animate: true);
            else
                RunChecks();
        }
        else if (_step == 5)
        {
            NavigateDashboard(animate: true);
        }
        else if (_step < 5 && PageIsComplete())
        {
            NavigateStep(_step + 1, animate: true);
        }
        else
        {
            NavigateStep(_step - 1, animate: true);
        }
    }

    /// <summary>The shell's own version, for the update check and messages.</summary>
    private static Version CurrentVersion() =>
        typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Checks for a newer release and logs the result. A newer one shows an update link;
    /// a current one shows nothing. Returns the release when one is available, so a menu
    /// check can say what happened.
    /// </summary>
    private async Task<Updates.Release?> CheckForUpdatesAsync(bool force)
    {
        try
        {
            var result = await Updates.CheckAsync(CurrentVersion(), force: force);
            var release = result.Release;
            // A null release covers both "up to date" and "could not read the list".
            // result.Checked tells them apart, and only an unread list records a failure text.
            if (release is null)
            {
                _updateCheckFailure = result.Checked ? null : result.Detail;
                // Only an explicit check that read the release list clears a shown update; a launch
                // check that fails to find one keeps nothing stale because nothing was set.
                if (force && result.Checked)
                {
                    _updateUrl = "";
                    _updateVersion = null;
                    _release = null;
                    UpdateLink.Visibility = Visibility.Collapsed;
                }
                // A forced check prefixes its detail, so it stands apart from the launch check in
                // the log.
                Log(force ? $"Update check: {result.Detail}." : $"{result.Detail}.");
                return null;
            }
            // Stores the release and shows the title bar link. The settings dialog and
            // ShowUpdateDialogAsync read these fields later.
            _release = release;
            _updateUrl = release.Url;
            _updateVersion = release.Version;
            UpdateLink.Content = $"Update {release.Version} available";
            UpdateLink.Visibility = Visibility.Visible;
            Log($"Update available: {release.Tag} ({release.Url})");
            return release;
        }
        catch (Exception ex)
        {
            // A failed check must never block startup; it is only logged.
            Log($"Update check failed: {Failure.Describe(ex)}");
            return null;
        }
    }

    /// <summary>
    /// Not awaited, so the click handler returns at once.
    /// </summary>
    private void UpdateLink_Click(object sender, RoutedEventArgs e)
        => _ = ShowUpdateDialogAsync();

    /// <summary>
    /// Offers to install the available release. Without an installer it opens the release page.
    /// </summary>
    private async Task ShowUpdateDialogAsync()
    {
        // Without an installer, the release page opens. The address comes from the release, else
        // the stored URL, else the fixed page.
        var release = _release;
        if (release is null || release.InstallerUrl is null)
        {
            // No installer: open the release page and let a human look.
            OpenUrl(release?.Url ?? (_updateUrl.Length > 0 ? _updateUrl : "https://code.example/the-cage/-/releases"));
            return;
        }
        // A busy shell is told to try later, and nothing is downloaded.
        if (_busy)
        {
            await MessageAsync("Update", "Another operation is running. Try again when it finishes.");
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = $"Update to {release.Version}",
            Content = "The setup is downloaded from GitLab and its SHA256 is checked before it runs. Installing stops the server and the emulator, closes this window and runs the installer. Start The Cage Setup again afterwards.",
            PrimaryButtonText = "Install",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary
        };
        Theme.StyleDialog(dialog);
        // Only Install continues; Later, Escape or a refused dialog leave everything as it is.
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
            return;

        await InstallUpdateAsync(release);
    }

    /// <summary>
    /// Downloads and verifies the release installer behind a progress dialog, then stops the
    /// server and the emulator and runs the installer. Nothing is stopped until the download
    /// and its SHA256 check have both succeeded.
    /// </summary>
    private async Task InstallUpdateAsync(Updates.Release release)
    {
        // Builds a progress dialog that stays open while the installer downloads, the session
        // stops and the installer starts.
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Width = 300,
            Foreground = Theme.Brush("CageAccentBrush")
        };
        var status = new TextBlock
        {
            FontSize = 12,
            Foreground = Theme.Brush("CageMutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 340,
            Text = $"Downloading {release.InstallerName}..."
        };
        var wait = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Updating",
            Content = new StackPanel { Spacing = 10, Children = { status, bar } }
        };
        Theme.StyleDialog(wait);
        // Show it without blocking the download, whichever way the dialog completes.
        var waitTask = ShowDialogAsync(wait);
        // Completed at once means the gate refused the dialog. The method then returns before any
        // download starts.
        if (waitTask.IsCompleted) { await waitTask; return; }

        string installer;
        try
        {
            // Progress created on the UI thread reports back on it. A fraction from 0 to 1 fills
            // the bar from 0 to 100.
            var progress = new Progress<double>(fraction => bar.Value = fraction * 100);
            installer = await Updates.DownloadVerifiedAsync(release, progress);
            Log($"Update: installer verified ({release.InstallerName}).");
        }
        catch (Exception ex)
        {
            // Hides the dialog and awaits it so the gate is released. Otherwise the error message
            // below would be refused.
            wait.Hide();
            await waitTask;
            Log($"Update: download failed - {Failure.Describe(ex)}");
            await MessageAsync("Update failed", Failure.Describe(ex));
            return;
        }

        status.Text = "Stopping the server and the emulator...";
        try
        {
            // Whether or not everything stopped, and even if stopping throws, the installer still
            // runs. The outcome is only logged.
            bool stopped = await Session.StopAllAsync((_, message) => Log($"Update: {message}"));
            Log(stopped
                ? "Update: the server and the emulator are stopped."
                : "Update: something did not stop; the installer may need to close it.");
        }
        catch (Exception ex)
        {
            Log($"Update: the session did not stop - {Failure.Describe(ex)}");
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = installer,
                Arguments = "/SILENT /NORESTART /SUPPRESSMSGBOXES",
            };
            // If the installer exits within 8 seconds with a non-zero code, such as 5, the app
            // stays and explains. An exit code of 0, or an installer still running at 8 seconds,
            // continues to the exit below. The wait runs on the thread pool.
            using var process = Process.Start(psi);
            // Only an exit within 8 seconds with a non-zero code counts as refusal; a
            // still-running installer means success and the app exits for it.
            // The wait runs off the UI thread, so the window and the progress dialog keep drawing.
            if (process is not null && await Task.Run(() => process.WaitForExit(8000)) && process.ExitCode != 0)
            {
                // The installer could not write: say so and keep the app running.
                wait.Hide();
                await waitTask;
                Log($"Update: the installer refused to install (exit {process.ExitCode}).");
                await MessageAsync("Update failed",
                    $"The installer could not write to the folder the app is installed in (exit code {process.ExitCode}). The app was not changed. Reinstall from the release page and choose a folder on a drive this account can write to.");
                return;
            }
        }
        catch (Exception ex)
        {
            wait.Hide();
            await waitTask;
            Log($"Update: installer did not start - {Failure.Describe(ex)}");
            await MessageAsync("Update failed", $"The installer did not start: {Failure.Describe(ex)}");
            return;
        }
        wait.Hide();
        await waitTask;
        // Cleared only once the installer runs, since the window is about to exit; a refused or
        // failed start keeps the app, and its log, running.
        LogToWindow = null;
        App.ClearShell();
        // Ends the process directly instead of through Close, so the Closing handler and its
        // session stop are skipped; the session was already stopped above.
        Environment.Exit(0);
    }

    /// <summary>
    /// Exact match, so case counts: "--Plan" does not match "--plan".
    /// </summary>
    private static bool HasArg(string[] args, string name) =>
        Array.Exists(args, a => a == name);

    /// <summary>
    /// Returns the number after the first occurrence of the switch that is followed by an integer.
    /// "--step 4" gives 4, while "--step x", or the switch in last place, does not count.
    /// </summary>
    private static int? FindArgInt(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == name && int.TryParse(args[i + 1], out int v)) return v;
        }
        return null;
    }
}
