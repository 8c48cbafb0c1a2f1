using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CageSetup.WinUI.Core;
using static CageSetup.WinUI.Core.Downloader;

namespace CageSetup.WinUI.Core;

/// <summary>
/// The automated <see cref="IReconcileOperations"/>: the concrete actions
/// the setup UI passes where a wizard passes <c>null</c> and gets manual
/// guidance instead.
/// </summary>
/// <remarks>
/// <para>
/// Every action re-checks after it runs and reports what changed, not
/// whether its single command returned: downloads are resumable and may
/// come up short, the emulator can lose the start/kill race, and the server
/// can refuse a port. The reconcile loop decides what to do next from the
/// fresh state, so an action never has to know the whole plan.
/// </para>
/// <para>
/// Actions that would damage what the user has (the server port held by
/// another program) stop and keep their advice instead of guessing.
/// </para>
/// </remarks>
public sealed class AutomatedReconcileOperations : IReconcileOperations
{
    /// <summary>What each action id does, so the table can be built and examined.</summary>
    internal delegate Task<ReconcileOutcome> Handler(
        ReconcileAction action,
        InstallProfile profile,
        ReportDelegate report,
        CancellationToken ct);

    private readonly IReadOnlyDictionary<string, Handler> _handlers;
    private readonly IReadOnlyDictionary<string, string> _advice;
    private readonly bool _allowConfirmedActions;
    private readonly ReportDelegate? _sink;

    /// <summary>The default operations: everything automatic, options applied live.</summary>
    public AutomatedReconcileOperations(
        bool allowConfirmedActions = false,
        ReportDelegate? sink = null)
    {
        _advice = DefaultAdvice();
        _allowConfirmedActions = allowConfirmedActions;
        _sink = sink;
        _handlers = DefaultHandlers();
    }

    /// <summary>With an explicit table: how the tests substitute single actions.</summary>
    internal AutomatedReconcileOperations(
        IReadOnlyDictionary<string, Handler> handlers,
        IReadOnlyDictionary<string, string> advice,
        bool allowConfirmedActions,
        ReportDelegate? sink = null)
    {
        _handlers = handlers;
        _advice = advice;
        _allowConfirmedActions = allowConfirmedActions;
        _sink = sink;
    }

    /// <summary>With the real action table, substituting the advice: how the tests reach the refusals.</summary>
    internal AutomatedReconcileOperations(
        IReadOnlyDictionary<string, string> advice,
        bool allowConfirmedActions,
        ReportDelegate? sink = null)
    {
        _advice = advice;
        _allowConfirmedActions = allowConfirmedActions;
        _sink = sink;
        _handlers = DefaultHandlers();
    }

    /// <inheritdoc />
    public bool CanRun(ReconcileAction action) =>
        _handlers.ContainsKey(action.Id) &&
        (!action.RequiresConfirmation || _allowConfirmedActions);

    /// <inheritdoc />
    public Task<ReconcileOutcome> RunAsync(
        ReconcileAction action,
        InstallProfile profile,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // Advice is checked before the handler table, so an id listed in both always answers with
        // its advice and never runs.
        if (_advice.TryGetValue(action.Id, out var advice))
            return Task.FromResult(new ReconcileOutcome(action, Success: false, advice));

        if (!_handlers.TryGetValue(action.Id, out var handler))
        {
            return Task.FromResult(new ReconcileOutcome(
                action,
                Success: false,
                "No automatic action is defined for " + action.Id + "."));
        }

        // Refused here as well as in CanRun, so a caller that skips CanRun still cannot run a
        // confirmed action.
        if (action.RequiresConfirmation && !_allowConfirmedActions)
        {
            return Task.FromResult(new ReconcileOutcome(
                action,
                Success: false,
                "Needs confirmation before it can run."));
        }

        // A sink given at construction takes every report and the progress argument is then
        // ignored; without one, a null progress drops the messages.
        ReportDelegate report = _sink ??
            ((_, message) => progress?.Report(message));
        return handler(action, profile, report, ct);
    }

    /// <summary>
    /// Ordinal keys: an id must match exactly, including case, or it falls through to the "no
    /// automatic action" outcome.
    /// </summary>
    private Dictionary<string, Handler> DefaultHandlers() => new(StringComparer.Ordinal)
    {
        ["download-server"] = DownloadServer,
        ["download-master"] = DownloadMaster,
        ["patch-master"] = PatchMaster,
        ["download-assets"] = DownloadAssets,
        ["build-client"] = BuildClient,
        ["install-package"] = InstallPackage,
        ["start-server"] = StartServer,
        ["start-emulator"] = StartEmulator,
        ["apply-display-options"] = ApplyDisplayOptions
    };

    /// <summary>Actions with no safe automatic form: the advice they show instead.</summary>
    private static Dictionary<string, string> DefaultAdvice() => new(StringComparer.Ordinal)
    {
        ["install-emulator"] =
            "Step 2 installs MuMu Player with its own installer.",
        ["install-emulator-engine"] =
            "Step 2 completes the MuMu installation with its own installer.",
        ["resolve-server-conflict"] =
            "Close the program that holds ports " + string.Join(", ", ServerRun.Ports) +
            ", then retry, or change the port."
    };

    // ------------------------------------------------------------------
    // Actions

    private async Task<ReconcileOutcome> DownloadServer(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        // The download's result alone is not trusted; success needs the files to be found
        // afterwards too.
        var ok = await GameInstall.GetServerBinaries(report, ct);
        var present = GameFiles.ServerFilesPresent();
        return Result(action, ok && present, present
            ? "the server binaries are present"
            : "the server binaries are still missing");
    }

    private async Task<ReconcileOutcome> DownloadMaster(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        // The download alone is not enough: this action means the file is there too.
        var ok = await GameInstall.GetMasterData(report, ct) &&
                 System.IO.File.Exists(GameFiles.MasterFile);
        return Result(action, ok, ok
            ? "the master data is in place"
            : "the master data is still missing");
    }

    private async Task<ReconcileOutcome> PatchMaster(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        // Patching works on the downloaded master data, so without that file there is nothing to
        // patch and nothing is fetched here.
        if (!System.IO.File.Exists(GameFiles.MasterFile))
        {
            return new ReconcileOutcome(action, Success: false,
                "The original master data is not present.");
        }

        // GetMasterData is run again and success is decided by MasterDataReady, not by the file's
        // presence.
        var ok = await GameInstall.GetMasterData(report, ct) && GameFiles.MasterDataReady();
        return Result(action, ok, ok
            ? "the master data is patched"
            : "the master data is not patched");
    }

    private async Task<ReconcileOutcome> DownloadAssets(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        var ok = await GameInstall.GetGameAssets(report, ct) && GameFiles.GameAssetsPresent();
        return Result(action, ok, ok
            ? "the game assets are complete"
            : "the game assets are still incomplete");
    }

    private async Task<ReconcileOutcome> BuildClient(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        // A finished build is not proof of a usable client, so readiness is
        // asked of the built file itself.
        var ok = await GameInstall.GetClientApk(report, ct) && GameInstall.ClientReady();
        return Result(action, ok, ok
            ? "the patched client is ready"
            : "the patched client is not ready" +
              (GameFiles.GetClientApkPath() == null
                  ? ": the APK was not produced"
                  : ": the APK is there but is not a usable client build"));
    }

    private async Task<ReconcileOutcome> InstallPackage(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        var mumuDir = Emulator.FindMuMuDir();
        // MuMu's folder may be null here; FindAdbExe is given GameFiles.Root as well.
        var adb = Adb.FindAdbExe(mumuDir, GameFiles.Root);
        if (adb is null)
            return new ReconcileOutcome(action, Success: false, "adb.exe was not found in the MuMu folders.");

        var apk = GameFiles.GetClientApkPath();
        if (apk == null)
            return new ReconcileOutcome(action, Success: false,
                "The game client APK is not present.");
        // A client that is not ready, or was built by an earlier release or
        // by different options, is the wrong client: the record, not the
        // file, is what says this one is ready.
        if (!GameInstall.ClientReady() || !ClientBuild.BuiltForThisRelease())
            return new ReconcileOutcome(action, Success: false,
                "The game client was built by an earlier release: build it first.");

        var outcome = await Adb.InstallApkAsync(adb, apk, report, ct);
        if (outcome != Adb.InstallOutcome.Ok)
            return new ReconcileOutcome(action, Success: false,
                "adb install reported " + outcome + ".");

        // The package listing, not adb's own answer, decides success.
        var installed = await Adb.GameInstalledAsync(adb, true, ct);
        return Result(action, installed, installed
            ? "the game package is installed"
            : "the game package is not listed");
    }

    private async Task<ReconcileOutcome> StartServer(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        var launched = await ServerRun.EnsureRunningAsync(GameFiles.ServerDir, report, ct);
        var running = launched && await ServerRun.IsRunningAsync(true);
        return Result(action, running, running
            ? "the server answers on its ports"
            : "the server is not answering");
    }

    private async Task<ReconcileOutcome> StartEmulator(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        var mumuDir = Emulator.FindMuMuDir();
        if (mumuDir == null)
            return new ReconcileOutcome(action, Success: false, "MuMu Player is not installed.");

        var started = await Adb.EnsureEmulatorRunningAsync(mumuDir, GameFiles.Root, report, ct);
        var adb = Adb.FindAdbExe(mumuDir, GameFiles.Root);
        // The adb lookup follows the start, and success needs the emulator to answer through it,
        // not just the start call to return true.
        var running = started && adb != null &&
                      await Adb.EmulatorRunningAsync(adb, true, ct);
        return Result(action, running, running
            ? "the emulator answers on 127.0.0.1:7555"
            : "the emulator is not reachable");
    }

    private async Task<ReconcileOutcome> ApplyDisplayOptions(
        ReconcileAction action, InstallProfile profile, ReportDelegate report, CancellationToken ct)
    {
        var adb = Adb.FindAdbExe(Emulator.FindMuMuDir(), GameFiles.Root);
        if (adb is null)
            return new ReconcileOutcome(action, Success: false, "adb.exe was not found in the MuMu folders.");

        // Success is reported once the options are sent; nothing here reads them back from the
        // emulator.
        await Adb.SetDisplayOptionsAsync(adb, Options.Fps, Options.RenderSize, ct);
        return Result(action, success: true, "the display options were sent");
    }

    private static ReconcileOutcome Result(
        ReconcileAction action, bool success, string detail) =>
        new(action, success, detail);
}
