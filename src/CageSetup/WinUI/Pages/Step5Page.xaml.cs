/*
 * Runs the wizard step that checks and starts the local game server. A ServerState pairs a check
 * that the server files exist with a ServerRun snapshot. RefreshStateAsync detects it on a worker
 * thread, stores it, fills the three check rows and raises StateChanged, so the host can reread
 * IsComplete and SummaryText. The primary button resolves port conflicts and then starts or
 * restarts the server. The secondary button stops a running or partly bound server and otherwise
 * refreshes. Both long actions go through the same PageBusyGate, return early while it is busy,
 * and end with a forced refresh.
 */
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace CageSetup.WinUI.Pages;

public partial class Step5Page : Page, IActivatablePage
{
    /// <summary>
    /// Holds what detection found. Files comes from the file check; everything else is read through
    /// the ServerRun snapshot.
    /// </summary>
    public sealed class ServerState
    {
        public bool Files;
        public ServerRun.ServerSnapshot Snapshot = new();

        public bool Running => Snapshot.Running;
        public List<ServerRun.PortOwner> Conflicts => Snapshot.Conflicts;

        /// <summary>
        /// Joins a file part and one status part with " · ". Example: files present and a Conflict
        /// snapshot with two owners give "wizard.exe + bin present · 2 port(s) held by other
        /// programs". Any status other than Running, Conflict or Partial reads as not running.
        /// </summary>
        public string SummaryText()
        {
            var parts = new List<string>();
            parts.Add(Files ? "wizard.exe + bin present" : "server binaries missing");
            if (Snapshot.Status == ServerRun.ServerStatus.Running)
                parts.Add(Snapshot.Owned ? "server running (this installation)" : "server running (owner unknown)");
            else if (Snapshot.Status == ServerRun.ServerStatus.Conflict)
                parts.Add($"{Snapshot.Conflicts.Count} port(s) held by other programs");
            else if (Snapshot.Status == ServerRun.ServerStatus.Partial)
                parts.Add("only part of the ports is open");
            else parts.Add("server not running");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Null until the first detection is stored. Until then IsComplete is false and SummaryText
    /// shows the detecting text.
    /// </summary>
    private ServerState? _state;
    public event Action? StateChanged;
    private readonly PageBusyGate _gate = new();

    private static string PortsTitle() =>
        "Ports " + string.Join(" / ", ServerRun.Ports);

    /// <summary>
    /// Row order is fixed: index 0 is files, 1 is ports and 2 is status, and ApplyRows addresses
    /// the rows by these indices. BuildRows replaces the Ports title with PortsTitle, so the row
    /// lists the actual port numbers.
    /// </summary>
    private static readonly (string Title, CheckIconKind Icon)[] RowSpec =
    {
        ("Server binaries", CheckIconKind.Pc),
        ("Ports", CheckIconKind.Chip),
        ("Server status", CheckIconKind.Disk),
    };

    private List<CheckRow> _rows = new();

    public Step5Page()
    {
        InitializeComponent();
        Actions.ActionLabel = "Start the server";
        Actions.Activity = "Starts the local game server and waits until it answers.";
        Actions.Note = "If another program holds a server port, the app can move the server to a free one.";
        Actions.SecondaryLabel = "Refresh state";
        Actions.ActionRequested += OnActionRequested;
        // Cancellation goes to the gate, which owns the token handed to the running action.
        Actions.CancelRequested += () => _gate.Cancel();
        // Runs a fresh detection instead of reading the cached _state. It stops the server when
        // the status is Running or Partial; otherwise it only refreshes and logs the summary.
        Actions.SecondaryRequested += async () =>
        {
            if (_gate.IsBusy) return;
            var status = (await ServerRun.DetectAsync(GameFiles.ServerDir)).Status;
            if (status == ServerRun.ServerStatus.Running || status == ServerRun.ServerStatus.Partial)
                await RunStopAsync();
            else await RefreshStateAsync(report: true);
        };
        BuildRows();
        // Detection starts without being awaited, so the rows stay pending until it finishes.
        _ = RefreshStateAsync();
    }

    private void BuildRows()
    {
        RowsHost.Children.Clear();
        _rows.Clear();
        for (int i = 0; i < RowSpec.Length; i++)
        {
            var row = new CheckRow { Title = i == 1 ? PortsTitle() : RowSpec[i].Title, Icon = RowSpec[i].Icon };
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
        try { await RefreshStateAsync(); } catch { /* detection is best-effort on navigation */ }
    }

    public bool IsComplete => _state?.Running == true;

    public string SummaryText() => _state == null ? "Detecting the server..." : _state.SummaryText();

    /// <summary>
    /// Combines the port snapshot taken for the server directory with a separate check that the
    /// server files exist.
    /// </summary>
    private async Task<ServerState> DetectAsync()
    {
        var snap = await ServerRun.DetectAsync(GameFiles.ServerDir);
        return new ServerState { Files = GameFiles.ServerFilesPresent(), Snapshot = snap };
    }

    /// <summary>
    /// report logs the summary to the window, and force is passed to the gate's MayRefresh check;
    /// the busy actions pass true. After the await, the sequence number from BeginRefresh is
    /// checked. If the gate calls it stale, the result is dropped without touching _state, the rows
    /// or the labels.
    /// </summary>
    private async Task RefreshStateAsync(bool report = false, bool force = false)
    {
        if (!_gate.MayRefresh(force)) return;
        int seq = _gate.BeginRefresh();
        var state = await Task.Run(DetectAsync);
        if (_gate.IsStale(seq)) return;
        _state = state;
        ApplyRows(state);
        bool running = state.Running;
        // The labels follow Running only, so a Partial server keeps the Start and Refresh labels.
        Actions.ActionLabel = running ? "Restart the server" : "Start the server";
        Actions.SecondaryLabel = running ? "Stop the server" : "Refresh state";
        if (report) MainWindow.LogToWindow?.Invoke($"Server: state refreshed. {state.SummaryText()}");
        StateChanged?.Invoke();
    }

    private void ApplyRows(ServerState state)
    {
        // Resets the title first because ApplyRow copies row.Title into the result, and the port
        // numbers may have changed since the row was built.
        _rows[1].Title = PortsTitle();
        ApplyRow(_rows[0], state.Files ? "Present" : "Not downloaded",
            state.Files ? GameFiles.ServerExe : "step 3 downloads them",
            state.Files ? CheckStatus.Ok : CheckStatus.Missing);
        // A running server takes priority over conflicts and partial binding. The auth port is
        // labelled auth only when the snapshot saw it open, and an unknown owner gives Unknown
        // rather than Ok.
        if (state.Running)
        {
            var detail = $"{ServerRun.GrpcPort} gRPC · {ServerRun.HttpPort} CDN · {ServerRun.AuthPort}" +
                         (state.Snapshot.AuthOpen ? " auth" : " not checked");
            ApplyRow(_rows[1], state.Snapshot.Owned ? "Bound by the server" : "Bound (owner unknown)", detail,
                state.Snapshot.Owned ? CheckStatus.Ok : CheckStatus.Unknown);
        }
        else if (state.Conflicts.Count > 0)
        {
            // Builds one segment per owner, joined by " · ", and appends ", kind" only when Kind()
            // returns non-null. Example: two owners, the first with a kind, give "<first>, <kind>
            // · <second> - close it, or press Start to use a free port."
            var sb = new StringBuilder();
            foreach (var o in state.Conflicts)
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(o.Describe());
                var kind = o.Kind();
                if (kind != null) sb.Append(", ").Append(kind);
            }
            sb.Append(" - close it, or press Start to use a free port.");
            ApplyRow(_rows[1], $"{state.Conflicts.Count} conflict(s)", sb.ToString(), CheckStatus.Error);
        }
        else if (state.Snapshot.Status == ServerRun.ServerStatus.Partial)
        {
            // Lists each port that is still open, each followed by a space, and trims the result.
            // Example: gRPC and auth open give "still open: <grpc> <auth>".
            var open = new StringBuilder();
            if (state.Snapshot.GrpcOpen) open.Append($"{ServerRun.GrpcPort} ");
            if (state.Snapshot.HttpOpen) open.Append($"{ServerRun.HttpPort} ");
            if (state.Snapshot.AuthOpen) open.Append($"{ServerRun.AuthPort} ");
            ApplyRow(_rows[1], "Part of the ports is bound", $"still open: {open.ToString().Trim()}".Trim(), CheckStatus.Warn);
        }
        else ApplyRow(_rows[1], "Free", "no other program holds the server ports", CheckStatus.Ok);
        ApplyRow(_rows[2], state.Running ? "Running" : "Not running",
            state.Running ? "the server answers on its ports" : "press Start the server",
            state.Running ? CheckStatus.Ok : CheckStatus.Missing);
    }

    private static void ApplyRow(CheckRow row, string value, string detail, CheckStatus status)
        => row.SetResult(new CheckResult(row.Title, value, detail, status));

    /// <summary>
    /// Declared async void because it handles ActionRequested. The body catches its own exceptions.
    /// </summary>
    private async void OnActionRequested()
    {
        if (_gate.IsBusy) return;
        // The gate also receives a callback that raises StateChanged, alongside the one raised at
        // the start of the action.
        await _gate.RunBusyAsync(async ct =>
        {
            PipelineLog.Begin();
            StateChanged?.Invoke();
            Actions.SetBusy(true, allowCancel: true);
            Actions.SecondaryButtonEnabled = false;
            try
            {
                Downloader.ReportDelegate report = Actions.Report;
                var profile = ProfileRuntime.CurrentOrDefault();
                // Returns without starting anything. The finally block still clears the busy state
                // and refreshes the rows.
                if (!GameFiles.ServerFilesPresent())
                {
                    Actions.Activity = "The server files are missing: step 3 downloads them first.";
                    return;
                }
                var snap = await ServerRun.DetectAsync(GameFiles.ServerDir);
                int attempt = 0;
                // Each pass handles only the first conflicting owner, with at most 8 passes. The
                // shell asks how to resolve it: PortsChanged or Cancel ends the action, and any
                // other result re-detects and loops. If the snapshot is still in Conflict after
                // the loop, the next check stops the action.
                while (snap.Status == ServerRun.ServerStatus.Conflict && snap.Conflicts.Count > 0 && attempt < 8)
                {
                    var owner = snap.Conflicts[0];
                    var shell = App.Shell;
                    if (shell == null)
                    {
                        Actions.Activity = "Cannot start: the server port is in use.";
                        return;
                    }
                    var res = await shell.ResolveForeignServerAsync(owner, GameFiles.ServerDir, ct);
                    if (res == ConflictResolution.PortsChanged)
                    {
                        Actions.Activity = "Ports changed and the client was rebuilt. Install it in step 4, then press Start.";
                        return;
                    }
                    else if (res == ConflictResolution.Cancel)
                    {
                        Actions.Activity = $"The server was not started: port {owner.Port} is used by {owner.Name}.";
                        return;
                    }
                    snap = await ServerRun.DetectAsync(GameFiles.ServerDir);
                    attempt++;
                }
                if (snap.Status == ServerRun.ServerStatus.Conflict)
                {
                    Actions.Activity = "The server ports are still in use.";
                    return;
                }
                // A server that is running but not owned by this installation is reused instead of
                // restarted.
                if (snap.Running && !snap.Owned)
                {
                    Actions.Activity = "Using the server that is already running.";
                    await RefreshStateAsync(force: true);
                    return;
                }
                // An owned running server is stopped first, and a failed stop throws so the catch
                // below logs it. The 2 second pause takes the token, so cancelling during it skips
                // the start.
                if (snap.Running)
                {
                    report(-1, "Restarting the server (stop and start)...");
                    if (!await ServerRun.StopAsync(GameFiles.ServerDir, report, ct))
                        throw new Exception("The server did not stop. See the log line above for why.");
                    await Task.Delay(2000, ct);
                }
                // The result only sets the activity text. The rows are updated by the forced
                // refresh in finally.
                bool ok = await Session.EnsureServerAsync(report, ct);
                Actions.Activity = ok ? "The server is answering." : "The server did not answer: open the log for the last lines it printed.";
            }
            catch (OperationCanceledException)
            {
                MainWindow.LogToWindow?.Invoke("Server: operation cancelled.");
                Actions.Activity = "Cancelled - the server state did not change.";
            }
            catch (Exception ex)
            {
                MainWindow.LogToWindow?.Invoke($"Server: failed - {Failure.Describe(ex)}");
                Actions.Activity = "Failed - see the log strip for details.";
            }
            finally
            {
                // Runs on every path, including the early returns, so the buttons are re-enabled
                // and the rows match the final server state. Errors from this refresh are ignored.
                Actions.SetBusy(false, allowCancel: true);
                Actions.SecondaryButtonEnabled = true;
                try { await RefreshStateAsync(force: true); } catch { }
            }
        }, () => StateChanged?.Invoke());
    }

    /// <summary>
    /// Stop path behind the secondary button. It uses the same gate and busy handling as the start
    /// action, refreshing once inside the try and again in finally.
    /// </summary>
    private async Task RunStopAsync()
    {
        if (_gate.IsBusy) return;
        await _gate.RunBusyAsync(async ct =>
        {
            PipelineLog.Begin();
            StateChanged?.Invoke();
            Actions.SetBusy(true, allowCancel: true);
            Actions.SecondaryButtonEnabled = false;
            try
            {
                // A false result only sets a warning; the refresh that follows shows what is still
                // bound.
                if (!await Session.StopServerAsync(Actions.Report, ct))
                    Actions.Activity = "Warning: the server is still listening.";
                await RefreshStateAsync(force: true);
            }
            catch (OperationCanceledException)
            {
                MainWindow.LogToWindow?.Invoke("Server: stop cancelled.");
            }
            catch (Exception ex)
            {
                MainWindow.LogToWindow?.Invoke($"Server: stop failed - {Failure.Describe(ex)}");
                Actions.Activity = "Stop failed - see the log strip for details.";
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
