using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CageSetup.WinUI.Pages;

/// <summary>
/// The overview of the running stack: what is on, whose it is, and the one route into it.
///
/// It owns no setup. This page reports the state of the installation and offers Run game.
/// Read-only probes only, so opening it never starts or stops anything.
/// </summary>
public sealed partial class DashboardPage : Page, IActivatablePage
{
    // The card width is what decides one column or two, and the cards are the ones that cannot
    // reflow: three state values each, and a serial that is needed whole. The two thresholds stop a
    // window held near the limit from flickering between the two layouts.
    private const double CardsWideEnter = 580;
    private const double CardsWideLeave = 540;

    // The buttons need more width to share one row. Below that they take two rows. The thresholds
    // are held apart for the same reason as the cards: a window held near the limit must not flicker.
    private const double ButtonsWideEnter = 620;
    private const double ButtonsWideLeave = 590;

    // An empty component row shows this and nothing else. The card never shows the error text.
    private const string Placeholder = "—";

    private static readonly TimeSpan AgentBudget = TimeSpan.FromMilliseconds(2500);
    private static readonly TimeSpan AgentWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AgentStartingWait = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan AgentRetryDelay = TimeSpan.FromMilliseconds(500);

    private CancellationTokenSource? _pageCts;

    // One refresh at a time, and only the newest one gets to write. Loading the page, activating it,
    // Run game finishing and the Refresh button can all ask for a refresh, and they arrive close
    // together. Without this, the values and the row count could belong to different reads.
    private CancellationTokenSource? _refreshCts;
    private int _refreshVersion;

    private bool _cardsWide = true;
    private bool _buttonsWide = true;
    private int _buttonColumns = 3;
    private bool _layoutKnown;

    private bool _starting;

    public DashboardPage()
    {
        InitializeComponent();
        Loaded += Page_Loaded;
        Unloaded += Page_Unloaded;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after Unloaded. Any earlier page token is cancelled before a new
        // one replaces it, so reads from the previous visit stop writing.
        _pageCts?.Cancel();
        _pageCts?.Dispose();
        _pageCts = new CancellationTokenSource();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Reads the state again when showing this page, and swallows any failure.
    ///
    /// Caching the dashboard means OnNavigatedTo does not fire when going back to it, so without this
    /// the summary would keep whatever it last read. Swallowing is safe because nothing is awaiting
    /// this task. RefreshAsync already handles its own failures; rethrowing here would only be logged
    /// as unobserved, and the nav router would turn it into "couldn't open", which is wrong.
    /// </summary>
    public async Task RefreshOnActivateAsync()
    {
        try
        {
            await RefreshAsync();
        }
        catch
        {
        }
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // The refresh is cancelled on its own as well as through the page token, because its
        // linked source may outlive the page source, which is disposed here.
        _refreshCts?.Cancel();
        _pageCts?.Cancel();
        _pageCts?.Dispose();
        _pageCts = null;
    }

    // The readers run on the thread pool. Everything after the awaits is back on the UI thread, so
    // the already-cancelled checks stop a read started after the page left, or a second Refresh click
    // while the first is still in flight, from writing stale values over a newer result.
    private async Task RefreshAsync()
    {
        CancellationTokenSource? page = _pageCts;
        if (page == null || page.IsCancellationRequested)
        {
            return;
        }

        // A new refresh supersedes the one before it.
        _refreshCts?.Cancel();
        CancellationTokenSource mine = CancellationTokenSource.CreateLinkedTokenSource(page.Token);
        _refreshCts = mine;
        // The version is what the later checks compare against. A refresh started after this one
        // raises it, and then this one writes nothing more.
        int version = ++_refreshVersion;
        CancellationToken ct = mine.Token;

        RefreshButton.IsEnabled = false;
        try
        {
            // The log and folder reads start before the probes are awaited, so all three run side
            // by side. Their results are applied only after the probes.
            Task<List<string>> logTask = Task.Run(ReadActivity);
            Task<(bool Found, string Root)> gameTask = Task.Run(ReadGameFolder);

            (bool serverOn, bool emulatorOn) = await Task.Run(ProbeLocalSessionAsync);
            // This check runs after every await. The continuation resumes on the UI thread, and by
            // then a newer refresh or an unload may have happened.
            if (ct.IsCancellationRequested || version != _refreshVersion)
            {
                return;
            }

            // The session tiles are written as soon as the probes return and do not wait for the
            // slower log read. A superseded refresh may leave them written and the rest not.
            ApplyLocalSession(serverOn, emulatorOn);

            var lines = await logTask;
            (bool found, string root) = await gameTask;
            if (ct.IsCancellationRequested || version != _refreshVersion)
            {
                return;
            }
            ApplyGameFolder(found, root);

            FillActivity(lines);
        }
        catch (OperationCanceledException)
        {
            // The page unloaded mid-read.
        }
        catch
        {
            // Leave the values as they were rather than showing another state.
        }
        finally
        {
            // Only the newest refresh turns the button back on, so an older one finishing cannot
            // enable it while a newer one is still reading.
            if (version == _refreshVersion)
            {
                RefreshButton.IsEnabled = true;
            }
            mine.Dispose();
            // A newer refresh may already have put its own source here. Only this refresh's own
            // source is cleared, so the newer one can still be cancelled.
            if (ReferenceEquals(_refreshCts, mine))
            {
                _refreshCts = null;
            }
        }
    }

    // Both probes run off the UI thread. A probe that throws leaves its tile reading not running.
    private static async Task<(bool Server, bool Emulator)> ProbeLocalSessionAsync()
    {
        bool server = false;
        try
        {
            server = await ServerRun.IsRunningAsync(true);
        }
        catch
        {
            // Reading failed: leave the server tile off.
        }

        bool emulator = false;
        try
        {
            emulator = Adb.EmulatorProcessRunning();
        }
        catch
        {
            // The probe failed: leave the tile off.
        }

        return (server, emulator);
    }

    private void ApplyLocalSession(bool server, bool emulator)
    {
        // Which installation started a component is not recorded anywhere the page can read, so the
        // owner of a running component reads "not recorded".
        ApplyLocal(ServerStatus, ServerOwner, ServerPid, server);
        ApplyLocal(EmuStatus, EmuOwner, EmuSerial, emulator);

        // The agent is not probed here; its tile says so and stamps the time of this read.
        AgentStatus.Text = "Not probed: the tiles are measured directly";
        AgentStatus.Foreground = Theme.Brush("CageMutedBrush");
        // The time is local wall-clock time at the moment the session is applied, not when the
        // logs were read.
        AgentLastCheck.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    private static void ApplyLocal(
        TextBlock state, TextBlock owner, TextBlock pid, bool running)
    {
        state.Text = running ? "Running" : "Not started";
        state.Foreground = Theme.Brush(running ? "CageOkBrush" : "CageMutedBrush");
        owner.Text = running ? "not recorded" : Placeholder;
        // The local probe reports only on or off, so no pid or serial is ever shown from it.
        pid.Text = Placeholder;
    }

    // Each status line carries the state word, and may carry "(owned" and "pid N".
    // `null` means unknown, which the user must be able to tell apart from a measurement that said
    // the component had stopped.
    private static void SetComponent(
        TextBlock state, TextBlock owner, TextBlock pid, string? line)
    {
        if (line == null)
        {
            state.Text = "Unknown";
            state.Foreground = Theme.Brush("CageMutedBrush");
            owner.Text = Placeholder;
            pid.Text = Placeholder;
            return;
        }

        // "not running" would otherwise read as running under a check for "running".
        bool running = line.Contains("running", StringComparison.OrdinalIgnoreCase)
                       && !line.Contains("not running", StringComparison.OrdinalIgnoreCase);
        if (!running)
        {
            state.Text = "Not started";
            state.Foreground = Theme.Brush("CageMutedBrush");
            owner.Text = Placeholder;
            pid.Text = Placeholder;
            return;
        }

        // Ownership is recorded only when the line carries "(owned". Every other running line
        // reads as not started by this app.
        bool ours = line.Contains("(owned", StringComparison.OrdinalIgnoreCase);
        string pidText = ExtractPid(line);

        state.Text = "Running";
        state.Foreground = Theme.Brush("CageOkBrush");
        owner.Text = ours ? "This installation" : "not started by this app";
        pid.Text = string.IsNullOrEmpty(pidText) ? Placeholder : pidText;
    }

    /// <summary>
    /// Pulls the pid out of a status line, or returns empty when there is none.
    /// Every status helper writes its detail as "... (pid N)", so that is what this reads.
    /// </summary>
    private static string ExtractPid(string line)
    {
        const string key = "pid ";
        int index = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return string.Empty;
        }

        int start = index + key.Length;
        // The pid ends at a space, a close paren or a comma. Example: "running (owned, pid 1234)"
        // gives "1234", and with no terminator it runs to the end of the line.
        int end = line.IndexOfAny(new[] { ' ', ')', ',' }, start);
        if (end < 0)
        {
            end = line.Length;
        }
        return line.Substring(start, end - start).Trim();
    }

    // The root of the installation is read where the rest of the page reads its values: off the UI
    // thread and inside this refresh, so a reset or a reinstall shows up on the next read rather
    // than after a second click. Only the folder's name is shown. The full path carries the Windows
    // username and the local data location, and the value wraps, so the card would be all path. The
    // full path is the tooltip.
    private static (bool Found, string Root) ReadGameFolder()
    {
        try
        {
            string root = GameFiles.DataRoot;
            // The root is returned even when the folder is missing, so the card can name the
            // folder that was looked for.
            return (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root), root ?? string.Empty);
        }
        catch
        {
            return (false, string.Empty);
        }
    }

    private void ApplyGameFolder(bool found, string root)
    {
        // An empty root means the location could not be read at all, which shows as a placeholder
        // rather than "not found".
        if (string.IsNullOrWhiteSpace(root))
        {
            GameStatus.Text = Placeholder;
            GameStatus.Foreground = Theme.Brush("CageBodyBrush");
            GameDataRoot.Text = Placeholder;
            ToolTipService.SetToolTip(GameDataRoot, null);
            return;
        }

        GameStatus.Text = found ? "Data folder found" : "Data folder not found";
        GameStatus.Foreground = Theme.Brush(found ? "CageOkBrush" : "CageWarnBrush");
        GameDataRoot.Text = DisplayFolder(root);
        ToolTipService.SetToolTip(GameDataRoot, root);
    }

    /// <summary>
    /// The folder's name, not its full path.
    ///
    /// The full path always carries the Windows username and the local data location, and a long
    /// one wrapped into all of the card's width left no room for the tile. The name is what tells
    /// this data set from another.
    /// </summary>
    private static string DisplayFolder(string root)
    {
        // Trailing separators are removed first, because a path ending in a separator has an empty
        // file name.
        string trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string name = Path.GetFileName(trimmed);
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        // A drive root has no name. For that the root is all there is to say, and there is nothing
        // to leak, since a bare drive path carries no username.
        if (!string.IsNullOrEmpty(Path.GetDirectoryName(trimmed)))
        {
            return trimmed;
        }

        // When no name can be found, the untrimmed root is returned so that a bare drive keeps its
        // separator.
        return root;
    }

    /// <summary>
    /// The newest lines of the setup log and the agent log, merged by timestamp.
    /// </summary>
    // One list holds both logs, so the time of day has to carry a date. Without it a line stamped
    // 00:05:00 sorts below a line stamped 23:59:59 that last night's log still holds, and the
    // activity reads out of order. The time of day is added onto today, stepping back a day
    // whenever that would put it ahead of the line before it.
    private static List<string> ReadActivity()
    {
        var entries = new List<(DateTime At, string Text)>();

        ReadTail(Path.Combine(GameFiles.BaseDir, "cage.log"), dated: false, entries);
        ReadTail(AgentLog.PathFor(GameFiles.BaseDir), dated: true, entries);

        return entries
            // Capture lines are frequent and would push everything else out of a six-row list.
            .Where(entry => !IsCaptureLine(entry.Text))
            .OrderByDescending(entry => entry.At)
            .Take(6)
            .Select(entry => entry.At.ToString("HH:mm:ss") + "   " + entry.Text)
            .ToList();
    }

    private static bool IsCaptureLine(string text) =>
        text.StartsWith("capture:", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("Capture:", StringComparison.Ordinal);

    /// <summary>
    /// Stamps of the undated log carry only a time of day, so a line is dated as close to "now" as
    /// possible: the latest stamp takes today, and any stamp that falls ahead of the line before it
    /// is taken to be the previous day's. This clock cannot tell a line from one a full day older;
    /// that is the one thing it gives up.
    /// </summary>
    private static void ReadTail(string path, bool dated, List<(DateTime At, string Text)> entries)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            // Sharing read, write and delete lets the logger keep appending to or replacing the
            // file while it is read here.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 32 KB is read, so a large log costs the same as a small one. A file
            // shorter than that is read from the start and its first line is kept.
            long start = Math.Max(0, stream.Length - 32 * 1024);
            stream.Seek(start, SeekOrigin.Begin);

            // A seek into the middle of a multi-byte character only garbles the first line, which
            // is skipped when the read is partial.
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false));
            string[] lines = reader.ReadToEnd().Split('\n');

            // Seeking can land mid-line, so the first line of a partial read is skipped.
            int firstWhole = start > 0 ? 1 : 0;
            // The newest undated line is measured against the present moment, so a stamp later
            // than now is already taken as yesterday's.
            DateTime last = DateTime.Now;
            // The walk goes from the last line to the first because the day rollback above only
            // works newest to oldest.
            for (int index = lines.Length - 1; index >= firstWhole; index--)
            {
                string line = lines[index].Trim();
                // Lines without a leading bracketed stamp, including blank ones and wrapped
                // continuations, are left out rather than guessed at.
                if (line.Length < 3 || line[0] != '[')
                {
                    continue;
                }

                int close = line.IndexOf(']');
                // A close bracket at index 1 would give an empty stamp, which cannot parse.
                if (close < 2)
                {
                    continue;
                }

                string stamp = line.Substring(1, close - 1).Trim();
                string text = line.Substring(close + 1).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                DateTime at;
                if (dated)
                {
                    // A line whose stamp does not match its log's format exactly is dropped and
                    // does not move the running date.
                    if (!DateTime.TryParseExact(
                        stamp, "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out at))
                    {
                        continue;
                    }
                }
                else
                {
                    if (!TimeSpan.TryParseExact(
                        stamp, @"hh\:mm\:ss",
                        System.Globalization.CultureInfo.InvariantCulture, out TimeSpan time))
                    {
                        continue;
                    }

                    // A stamp later in the day than the line read just before it (and that line is
                    // newer, since the loop walks backwards) can only come from the day before.
                    // Example: at 00:10 the lines "[00:05:00]" then "[23:59:59]" are read in that
                    // order; the second is ahead of 00:05, so it is dated yesterday 23:59:59.
                    if (time > last.TimeOfDay)
                    {
                        last = last.AddDays(-1);
                    }
                    // The date comes from the running value, so once a line has stepped back a
                    // day, every older line stays on that day or earlier.
                    at = last.Date + time;
                }

                last = at;
                entries.Add((at, text));
            }
        }
        catch
        {
            // One log being unreadable does not hide the other.
        }
    }

    /// <summary>
    /// Shows the newest lines as plain text, one line each, with the whole line as the tooltip.
    /// </summary>
    private void FillActivity(List<string> lines)
    {
        // The list is rebuilt on every refresh, so it never holds more rows than the last read
        // returned.
        ActivityList.Children.Clear();
        // An empty read shows the empty message in place of a blank list.
        ActivityEmpty.Visibility = lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (string line in lines)
        {
            var tb = new TextBlock
            {
                Text = line,
                Foreground = Theme.Brush("CageBodyBrush"),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            ToolTipService.SetToolTip(tb, line);
            ActivityList.Children.Add(tb);
        }
    }

    /// <summary>
    /// Two columns of cards and one row of buttons when the window is wide, one column of cards and
    /// two rows of buttons when it is narrow.
    /// Both thresholds are held apart so a size hovering on the line cannot keep firing the event.
    /// </summary>
    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        double width = e.NewSize.Width;
        bool cardsWide = Decide(_cardsWide, _layoutKnown, width, CardsWideEnter, CardsWideLeave);
        bool buttonsWide = Decide(_buttonsWide, _layoutKnown, width, ButtonsWideEnter, ButtonsWideLeave);
        int buttonColumns = buttonsWide ? 3 : 2;

        // SizeChanged also fires for height, and rearranging on every such event means touching
        // every child each time the window is resized.
        if (_layoutKnown && cardsWide == _cardsWide && buttonsWide == _buttonsWide
            && buttonColumns == _buttonColumns)
        {
            return;
        }

        _cardsWide = cardsWide;
        _buttonsWide = buttonsWide;
        _buttonColumns = buttonColumns;
        _layoutKnown = true;

        Reflow(CardsGrid, new FrameworkElement[] { ServerCard, EmuCard, GameCard, AgentCard },
            cardsWide ? 2 : 1);
        Reflow(ButtonsGrid, new FrameworkElement[] { RefreshButton, StartButton, DoctorButton },
            buttonColumns);
    }

    /// <summary>
    /// Once known, a wide layout is kept down to the leave width and a narrow one needs the enter
    /// width. Example: with cards, 560 keeps two columns if already wide and stays at one if
    /// narrow.
    /// </summary>
    private static bool Decide(bool current, bool known, double width, double enter, double leave)
    {
        if (!known)
        {
            // The first measurement has no earlier layout to hold onto, so it uses the enter width
            // alone.
            return width >= enter;
        }
        return current ? width >= leave : width >= enter;
    }

    private static void Reflow(Grid grid, FrameworkElement[] items, int columns)
    {
        // This is a ceiling division. Example: four cards in two columns need two rows, and three
        // buttons in two columns also need two rows.
        int rows = (items.Length + columns - 1) / columns;

        // Definitions are rebuilt from scratch, so a change between one and two columns leaves no
        // stale column behind.
        grid.ColumnDefinitions.Clear();
        for (int column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        grid.RowDefinitions.Clear();
        for (int row = 0; row < rows; row++)
        {
            grid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
        }

        for (int index = 0; index < items.Length; index++)
        {
            int column = index % columns;
            bool isLast = index == items.Length - 1;

            // A control that is the last one and does not fill its row stretches across what is
            // left. In the two-column buttons layout the third button spans the second row under
            // Refresh and Run game.
            bool stretch = isLast && items.Length % columns != 0;

            // Row and column are set on every item each time, because a change of layout moves
            // every item.
            Grid.SetRow(items[index], index / columns);
            Grid.SetColumn(items[index], column);
            // The last item spans from its own column to the right edge. Example: with two columns
            // the third button sits in column 0 and spans 2.
            Grid.SetColumnSpan(items[index], stretch ? columns - column : 1);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    private void Doctor_Click(object sender, RoutedEventArgs e) => App.Shell?.RunDoctorAsync();

    /// <summary>
    /// Launches the game without leaving the dashboard, so a launch that ends waiting on foreign
    /// programs shows who those programs are.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops a second click that arrives before the button shows as disabled from
        // starting a second launch.
        if (_starting)
        {
            return;
        }

        _starting = true;
        StartButton.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        // The token is read once here. If the page unloads during the launch, the cancelled token
        // ends the launch and the conflict prompt.
        CancellationToken ct = _pageCts?.Token ?? CancellationToken.None;
        try
        {
            if (!await Task.Run(GameInstall.GameReady))
            {
                string? part = await Task.Run(GameInstall.MissingPart);
                MainWindow.LogToWindow?.Invoke(
                    "Launch: " + (part ?? "the game files are incomplete") + "; open step 3.");
                return;
            }

            PipelineLog.Begin();
            await GameLauncher.LaunchAsync(
                (progress, message) => MainWindow.LogToWindow?.Invoke(message),
                ct,
                owner =>
                {
                    MainWindow? shell = App.Shell;
                    // Without a shell window there is nobody to ask about a foreign server, so the
                    // conflict is answered with Cancel.
                    return shell == null
                        ? Task.FromResult(ConflictResolution.Cancel)
                        : shell.ResolveForeignServerAsync(owner, GameFiles.ServerDir, ct);
                });
        }
        catch (OperationCanceledException)
        {
            MainWindow.LogToWindow?.Invoke("Launch: cancelled.");
        }
        catch (Exception error)
        {
            MainWindow.LogToWindow?.Invoke("Launch: failed - " + Failure.Describe(error));
        }
        finally
        {
            _starting = false;
            StartButton.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            // The state is read again whether the launch succeeded, failed or was cancelled, so
            // the tiles show what the launch left running.
            _ = RefreshAsync();
        }
    }
}
