/*
 * Runs the final wizard step that checks launch readiness and opens the game. DetectAsync gathers
 * server, game-file, emulator and package state into a LaunchState on a worker thread.
 * RefreshStateAsync stores that state, fills the four rows and raises StateChanged. The launch
 * button first rejects a file set the cached state marks incomplete. It then runs
 * GameLauncher.LaunchAsync under the PageBusyGate, with a callback that lets the shell resolve
 * foreign programs holding server ports. Each launch ends with a forced refresh.
 */
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CageSetup.WinUI.Pages;

public partial class Step6Page : Page, IActivatablePage
{
    /// <summary>
    /// The last three fields depend on each other: EmuRunning is checked only when adb was found,
    /// and Game only when the emulator answered. Otherwise they stay false.
    /// </summary>
    public sealed class LaunchState
    {
        public bool ServerRunning;
        public bool FilesReady;
        public string? MuMuDir;
        public string? Adb;
        public bool EmuRunning;
        public bool Game;

        /// <summary>
        /// Reports the first blocker in this order. A stopped server is not a blocker because the
        /// launch starts it. Example: files ready, adb found and the emulator unreachable give "the
        /// MuMu instance is not reachable", whatever Game holds.
        /// </summary>
        public string SummaryText()
        {
            if (!FilesReady) return "game files incomplete";
            if (Adb == null) return "the emulator was not found";
            if (!EmuRunning) return "the MuMu instance is not reachable";
            if (!Game) return "the game is not installed in the instance";
            if (!ServerRunning) return "ready, the server starts on launch";
            return "ready to launch";
        }
    }

    private LaunchState? _state;
    public event Action? StateChanged;
    private readonly PageBusyGate _gate = new();

    /// <summary>
    /// Row order is fixed, and ApplyRows addresses the rows by indices 0 to 3.
    /// </summary>
    private static readonly (string Title, CheckIconKind Icon)[] RowSpec =
    {
        ("Server status", CheckIconKind.Pc),
        ("MuMu instance", CheckIconKind.Android),
        ("Game package", CheckIconKind.Disk),
        ("Game files", CheckIconKind.Disk),
    };

    private List<CheckRow> _rows = new();

    public Step6Page()
    {
        InitializeComponent();
        Actions.ActionLabel = "Launch the game";
        Actions.Activity = "Starts the server and MuMu if they are not running, then opens the game.";
        Actions.Note = "If something is missing, the row above names it.";
        Actions.SecondaryLabel = "Refresh state";
        Actions.ActionRequested += OnLaunchRequested;
        Actions.CancelRequested += () => _gate.Cancel();
        // Refreshes and logs the summary. Errors are written to the log window instead of escaping
        // the async handler.
        Actions.SecondaryRequested += async () =>
        {
            if (_gate.IsBusy) return;
            try { await RefreshStateAsync(report: true); }
            catch (Exception ex) { MainWindow.LogToWindow?.Invoke($"Launch: refresh failed - {Failure.Describe(ex)}"); }
        };
        BuildRows();
        // Detection starts without being awaited, so the rows stay pending until it completes.
        _ = RefreshStateAsync();
    }

    private void BuildRows()
    {
        RowsHost.Children.Clear();
        _rows.Clear();
        for (int i = 0; i < RowSpec.Length; i++)
        {
            var row = new CheckRow { Title = RowSpec[i].Title, Icon = RowSpec[i].Icon };
            row.SetPending();
            Grid.SetRow(row, i);
            RowsHost.Children.Add(row);
            _rows.Add(row);
        }
    }

    public bool IsBusy => _gate.IsBusy;

    public async Task RefreshOnActivateAsync()
    {
        if (_gate.IsBusy) return;
        try { await RefreshStateAsync(); } catch { }
    }

    public string SummaryText() => _state == null ? "Detecting the launch readiness..." : _state.SummaryText();

    /// <summary>
    /// The emulator directory found here is passed to the adb lookup together with the game root.
    /// </summary>
    private async Task<LaunchState> DetectAsync()
    {
        var state = new LaunchState
        {
            ServerRunning = await ServerRun.IsRunningAsync(quick: false),
            FilesReady = GameInstall.GameReady(),
        };
        state.MuMuDir = Emulator.FindMuMuDir();
        state.Adb = Adb.FindAdbExe(state.MuMuDir, GameFiles.Root);
        if (state.Adb != null)
        {
            state.EmuRunning = await Adb.EmulatorRunningAsync(state.Adb, quick: false);
            if (state.EmuRunning)
                state.Game = await Adb.GameInstalledAsync(state.Adb, quick: false);
        }
        return state;
    }

    /// <summary>
    /// Same gate protocol as the server step. A refresh whose sequence the gate reports stale is
    /// dropped without changing _state or the rows.
    /// </summary>
    private async Task RefreshStateAsync(bool report = false, bool force = false)
    {
        if (!_gate.MayRefresh(force)) return;
        int seq = _gate.BeginRefresh();
        var state = await Task.Run(DetectAsync);
        if (_gate.IsStale(seq)) return;
        _state = state;
        ApplyRows(state);
        if (report) MainWindow.LogToWindow?.Invoke($"Launch: state refreshed. {state.SummaryText()}");
        StateChanged?.Invoke();
    }

    private void ApplyRows(LaunchState state)
    {
        ApplyRow(_rows[0], state.ServerRunning ? "Running" : "Not running",
            state.ServerRunning ? $"{ServerRun.GrpcPort} and {ServerRun.HttpPort} answer" : "the launch starts it automatically",
            state.ServerRunning ? CheckStatus.Ok : CheckStatus.Missing);
        // Ok when the instance is reachable, Missing when no adb was found, and Unknown when adb
        // exists but no instance answers.
        ApplyRow(_rows[1], state.Adb == null ? "adb not found" : (state.EmuRunning ? "Running" : "Not reachable"),
            state.EmuRunning ? "serial 127.0.0.1:7555" : "adb connect 127.0.0.1:7555 finds no device",
            state.EmuRunning ? CheckStatus.Ok : state.Adb == null ? CheckStatus.Missing : CheckStatus.Unknown);
        // The package can only be checked on a reachable instance, so an unreachable one shows
        // Unknown rather than Missing.
        ApplyRow(_rows[2], state.EmuRunning ? (state.Game ? "Installed" : "Not detected") : "Unknown",
            state.EmuRunning ? (state.Game ? "com.square_enix.android_googleplay.nierspww" : "install it in step 4 first") : "checked on a reachable instance",
            !state.EmuRunning ? CheckStatus.Unknown : (state.Game ? CheckStatus.Ok : CheckStatus.Missing));
        ApplyRow(_rows[3], state.FilesReady ? "Ready" : "Incomplete",
            state.FilesReady ? "server, master data, client and assets" : "open step 3 to download or repair them",
            state.FilesReady ? CheckStatus.Ok : CheckStatus.Unknown);
    }

    private static void ApplyRow(CheckRow row, string value, string detail, CheckStatus status)
        => row.SetResult(new CheckResult(row.Title, value, detail, status));

    private async void OnLaunchRequested()
    {
        if (_gate.IsBusy) return;
        // Uses the cached state, so while detection has not finished (_state null) the launch goes
        // ahead. MissingPart names the specific missing piece when it returns one.
        if (_state != null && !_state.FilesReady)
        {
            var missing = GameInstall.MissingPart() ?? "the game files are incomplete";
            MainWindow.LogToWindow?.Invoke($"Launch: {missing}; open step 3.");
            Actions.Activity = $"Missing: {missing}. Open step 3 to download or repair it.";
            return;
        }
        await _gate.RunBusyAsync(async ct =>
        {
            PipelineLog.Begin();
            StateChanged?.Invoke();
            Actions.SetBusy(true, allowCancel: true);
            Actions.SecondaryButtonEnabled = false;
            try
            {
                Downloader.ReportDelegate report = Actions.Report;
                // The resolver lets the shell deal with a foreign program holding server ports.
                // With no shell it resolves to Cancel.
                await GameLauncher.LaunchAsync(report, ct, owner => App.Shell?.ResolveForeignServerAsync(owner, GameFiles.ServerDir, ct) ?? Task.FromResult(ConflictResolution.Cancel));
                // Refreshes once on success. The finally block refreshes again on every path and
                // ignores its errors.
                await RefreshStateAsync(force: true);
            }
            catch (OperationCanceledException)
            {
                MainWindow.LogToWindow?.Invoke("Launch: cancelled.");
                Actions.Activity = "Cancelled - the game did not open.";
            }
            catch (Exception ex)
            {
                MainWindow.LogToWindow?.Invoke($"Launch: failed - {Failure.Describe(ex)}");
                Actions.Activity = $"Launch failed: {Failure.Describe(ex)}";
            }
            finally
            {
                Actions.SetBusy(false, allowCancel: true);
                Actions.SecondaryButtonEnabled = true;
                try { await RefreshStateAsync(force: true); } catch { }
            }
        }, () => StateChanged?.Invoke());
    }
}
