/*
 * Shows the emulator's detected state in four rows and drives its installation. A refresh runs
 * detection on a worker thread, drops results that a newer refresh has superseded, repaints the
 * rows, syncs the stored step 2 flag and the install button, and raises StateChanged. The host can
 * then read IsComplete, IsInstalling and SummaryText. An install runs under the busy gate: it
 * downloads the installer if none is on disk, checks its signature, starts it silently and
 * elevated, and then polls the install folder every two seconds until the manager executable
 * appears or a time limit throws. After an install, a forced refresh repaints the page.
 */
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CageSetup.WinUI.Pages;

public partial class Step2Page : Page, IActivatablePage
{
    static readonly (string Title, CheckIconKind Icon)[] RowSpec =
    {
        ("MuMu Player", CheckIconKind.Android),
        ("Install folder", CheckIconKind.Folder),
        ("Android engine", CheckIconKind.Disk),
        ("Installer package", CheckIconKind.Installer)
    };

    /// <summary>
    /// Holds the busy flag for installs, the cancellation for the running install, and the sequence
    /// numbers that let only the latest refresh paint.
    /// </summary>
    readonly PageBusyGate _gate = new PageBusyGate();

    List<CheckRow> _rows = new List<CheckRow>();
    EmulatorState _state;
    /// <summary>
    /// Installed state from the last painted refresh; _installedKnown stays false until that first
    /// refresh completes.
    /// </summary>
    bool _installed;
    bool _installedKnown;

    public event Action StateChanged;

    public Step2Page()
    {
        this.InitializeComponent();

        Actions.ActionLabel = "Install MuMu Player";
        Actions.Activity = "Downloads the emulator installer from its official source and runs it.";
        Actions.Note = "The Android engine (~4 GB) downloads the first time MuMu starts. Store, SDK and account packages are removed in step 4.";
        Actions.SecondaryLabel = "Refresh state";
        Actions.ActionRequested += OnInstallRequested;
        // Cancels only the install's token. The catch in OnInstallRequested notes that an
        // installer which already started keeps running.
        Actions.CancelRequested += () => _gate.Cancel();
        Actions.SecondaryRequested += async () =>
        {
            if (_gate.IsBusy)
                return;
            await RefreshStateAsync(true);
        };

        BuildRows();
        // The first detection is started without being awaited, so the rows stay pending until it
        // completes.
        _ = RefreshStateAsync(false);
    }

    void BuildRows()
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

    /// <summary>
    /// Joins the parts with " · ". Installed without an engine gives two parts; not installed gives
    /// one.
    /// </summary>
    public string SummaryText()
    {
        var state = _state;
        if (state == null)
            return "Detecting the emulator...";
        var parts = new List<string>();
        if (state.Installed)
        {
            parts.Add("MuMu Player installed");
            parts.Add(state.EnginePresent ? "engine present" : "engine downloads on first launch");
        }
        else
            parts.Add("not installed");
        return string.Join(" · ", parts);
    }

    public bool IsInstalling => _gate.IsBusy;

    /// <summary>
    /// Skipped while an install runs. Any detection error is swallowed so activation itself does
    /// not throw.
    /// </summary>
    public async Task RefreshOnActivateAsync()
    {
        if (_gate.IsBusy)
            return;
        try
        {
            await RefreshStateAsync(false);
        }
        catch
        {
        }
    }

    public bool IsComplete => _state?.Installed ?? false;

    /// <summary>
    /// The install path passes force as true for the refreshes it runs while the gate is busy.
    /// </summary>
    async Task RefreshStateAsync(bool logReport, bool force = false)
    {
        if (!_gate.MayRefresh(force))
            return;

        // Only the latest request may paint rows.
        int seq = _gate.BeginRefresh();

        var state = await Task.Run(() => Emulator.Detect(GameFiles.BaseDir));
        // A newer refresh began while this one was detecting, so this older state is dropped
        // rather than painted over newer rows.
        if (_gate.IsStale(seq))
            return;
        _state = state;

        ApplyRow(_rows[0],
            state.Installed ? "Installed" : "Not installed",
            state.Installed ? "MuMuManager available" : "Install with the button below",
            state.Installed ? CheckStatus.Ok : CheckStatus.Missing);
        ApplyRow(_rows[1],
            state.Installed ? "Found" : "Not found",
            state.Installed ? state.MuMuDir : "Use the registry + Program Files discovery",
            state.Installed ? CheckStatus.Ok : CheckStatus.Missing);
        // Warn only when installed without the engine; when not installed the engine row is
        // Missing whatever is on disk.
        ApplyRow(_rows[2],
            state.EnginePresent ? "Present" : "Not downloaded",
            state.EnginePresent
                ? string.Join(", ", state.EngineFolders) + " engine folders"
                : "~4 GB downloads on first launch",
            state.Installed
                ? (state.EnginePresent ? CheckStatus.Ok : CheckStatus.Warn)
                : CheckStatus.Missing);
        // Prefers the offline package over the downloaded installer. Once installed, the row is Ok
        // and collapsed below.
        ApplyRow(_rows[3],
            state.Installed ? "Not needed" : state.OfflineInstallerPresent ? "OFFLINE package" : state.InstallerPresent ? "MuMu-installer.exe" : "Not downloaded",
            state.Installed ? "MuMu Player is already installed" : state.OfflineInstallerPresent ? state.OfflineInstallerPath : state.InstallerPresent ? state.InstallerPath : "Downloaded from api.mumuplayer.com",
            state.Installed || state.InstallerPresent || state.OfflineInstallerPresent ? CheckStatus.Ok : CheckStatus.Missing);
        _rows[3].Visibility = state.Installed ? Visibility.Collapsed : Visibility.Visible;

        if (logReport)
            MainWindow.LogToWindow?.Invoke("Emulator: state refreshed. " + SummaryText());

        // The step 2 flag is cleared only if the last known state was installed, or before the
        // first refresh if the stored flag says done. An uninstall therefore clears it without
        // rewriting the flag on every refresh.
        if (state.Installed)
            SetupState.MarkDone(2);
        else if (_installedKnown ? _installed : SetupState.IsDone(2))
            SetupState.Clear(2);
        _installed = state.Installed;
        _installedKnown = true;

        Actions.ActionLabel = state.Installed ? "Already installed" : "Install MuMu Player";
        Actions.ActionButtonEnabled = !_gate.IsBusy && !state.Installed;

        StateChanged?.Invoke();
    }

    static void ApplyRow(CheckRow row, string value, string detail, CheckStatus status)
    {
        row.SetResult(new CheckResult(row.Title, value, detail, status));
    }

    async void OnInstallRequested()
    {
        if (_gate.IsBusy)
            return;
        await _gate.RunBusyAsync(async token =>
        {
            PipelineLog.Begin();
            StateChanged?.Invoke();
            Actions.SetBusy(true, true);
            RefreshStateEnabled(false);
            try
            {
                await InstallPipelineAsync(Actions.Report, token);
                await RefreshStateAsync(false, true);
            }
            catch (OperationCanceledException)
            {
                MainWindow.LogToWindow?.Invoke("Emulator: watch cancelled. The installer, if it already started, keeps running.");
                Actions.Activity = "Watch cancelled - an installer that already started keeps running.";
            }
            catch (Exception ex)
            {
                // A still-running installer is reported apart from a real failure.
                bool stillInstalling = Emulator.InstallerRunning();
                MainWindow.LogToWindow?.Invoke("Emulator: installation " + (stillInstalling ? "still running" : "failed") + " - " + Failure.Describe(ex));
                // Errors from this refresh are swallowed so the original failure stays the
                // reported one.
                try { await RefreshStateAsync(false, true); } catch { }
                Actions.Activity = stillInstalling
                    ? "Installer still running - press Refresh state when it finishes."
                    : "Installation failed - see the log.";
            }
            finally
            {
                Actions.SetBusy(false, true);
                RefreshStateEnabled(true);
                // Re-enabling the actions must not turn the install button back on when the final
                // refresh found the emulator installed.
                if (_state?.Installed ?? false)
                    Actions.ActionButtonEnabled = false;
            }
        }, () => StateChanged?.Invoke());
    }

    void RefreshStateEnabled(bool enabled)
    {
        Actions.SecondaryButtonEnabled = enabled;
    }

    async Task InstallPipelineAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        string baseDir = GameFiles.BaseDir;

        report(-1, "Detecting MuMu Player...");
        var current = Emulator.Detect(baseDir);
        if (current.Installed)
        {
            report(-1, "MuMu Player is already installed: " + current.MuMuDir);
            return;
        }

        // With no installer on disk, InstallerPath serves as the download target.
        string onDisk = current.OfflineInstallerPresent ? current.OfflineInstallerPath : current.InstallerPath;
        if (!(current.OfflineInstallerPresent || current.InstallerPresent))
            await Downloader.SendDownloadAsync(
                Emulator.InstallerUrl, onDisk, "MuMu Player installer", 0, "", "", 3, report, ct);
        else
            report(-1, "Using the local installer: " + Path.GetFileName(onDisk));

        report(-1, "Verifying the installer signature...");
        // A failed signature check throws before any process starts; the generic catch reports it.
        if (!Emulator.IsSignedBy(onDisk, "Netease"))
        {
            report(-1, "The installer is not signed by Netease. Installation STOPPED.");
            throw new Exception("Untrusted installer signature.");
        }
        report(-1, "Signature verified: " + Path.GetFileName(onDisk) + " (Netease)");
        report(-1, "Starting the silent installation (/S). Confirm the UAC prompt.");

        var startInfo = new ProcessStartInfo
        {
            FileName = onDisk,
            Arguments = Emulator.SilentArgs,
            UseShellExecute = true,
            Verb = "runas"
        };
        // Process.Start with the shell may return null, which IsAlive treats as not running.
        using var installer = Process.Start(startInfo);

        // Cancellation from here on ends the watch only; the launched installer is not stopped.
        ct.ThrowIfCancellationRequested();
        // MuMuDir can be null before installation. When the folder is found later, the baseline is
        // reset so files already there do not count as progress.
        string watchDir = current.MuMuDir;
        long baseSize = Emulator.MeasuredInstallBytes(watchDir);
        DateTime start = DateTime.UtcNow;
        DateTime lastGrowth = start;
        long lastSize = baseSize;
        bool uacSeen = false;
        // Polls every 2 seconds for at most 3600 seconds in total.
        while ((DateTime.UtcNow - start).TotalSeconds <= 3600)
        {
            await Task.Delay(2000, ct);

            if (watchDir == null)
            {
                watchDir = Emulator.FindMuMuDir();
                if (watchDir != null)
                {
                    baseSize = Emulator.MeasuredInstallBytes(watchDir);
                    lastSize = baseSize;
                }
            }

            // The manager executable under nx_main is the sole success condition.
            if (watchDir != null && File.Exists(Path.Combine(watchDir, "nx_main", "MuMuManager.exe")))
            {
                report(100, "MuMu Player installed: " + watchDir);
                SetupState.MarkDone(2);
                return;
            }
            long size = Emulator.MeasuredInstallBytes(watchDir);
            // Any growth proves the installer got elevated and restarts the stall timer.
            if (size > lastSize)
            {
                lastSize = size;
                lastGrowth = DateTime.UtcNow;
                uacSeen = true;
            }
            // Counts as alive while the launched handle runs or any installer process is detected.
            bool alive = IsAlive(installer) || Emulator.InstallerRunning();
            // Capped at 99 so only the success report shows 100; -1 when nothing has been measured
            // yet.
            double pct = size > 0 ? Math.Min(99.0, size / Emulator.EngineBytes * 100.0) : -1.0;
            string detail = uacSeen
                ? "Installing MuMu Player (silent)..."
                : alive ? "Installer running (downloading/extracting)..." : "Waiting for the UAC prompt...";
            // For example, 524288000 bytes of growth divided by 1048576 shows "500 MB written".
            if (size > baseSize)
                detail = "Installing MuMu Player... " + ((size - baseSize) / 1048576.0).ToString("F0") + " MB written";
            report(pct, detail);
            // Aborts after 120 seconds only if nothing grew and no installer is alive.
            if (!uacSeen && !alive && (DateTime.UtcNow - start).TotalSeconds > 120)
            {
                report(-1, "No elevation after 120 seconds: the installation was not started.");
                throw new Exception("UAC prompt not confirmed.");
            }
            // A stall needs growth seen earlier, no live installer and 240 seconds since the last
            // growth.
            if (uacSeen && !alive && (DateTime.UtcNow - lastGrowth).TotalSeconds > 240)
            {
                report(-1, "No progress for 240 seconds: the installation looks stuck.");
                throw new Exception("Installation stalled.");
            }
        }
        report(-1, "Timed out while waiting for the MuMu installation.");
        throw new Exception("Installation timed out.");
    }

    static bool IsAlive(Process process)
    {
        // HasExited can throw for a process this code cannot inspect; that case counts as not
        // alive.
        try { return process != null && !process.HasExited; }
        catch { return false; }
    }
}
