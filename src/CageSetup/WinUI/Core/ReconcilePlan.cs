using System.Globalization;

namespace CageSetup.WinUI.Core;

/// <summary>
/// What is missing, what would be asked to download, and in what order it must happen.
/// One plan serves every button that needs it: the main button applies the whole of it, the
/// per-step button applies the part that step needs, and every one of them refuses until the
/// plan has been reviewed.
///
/// The order is the point. Installing the game client launches the device and publishes the
/// instance's debug port while it runs, so installation is ordered to finish first: the game
/// assets are already extracted onto the instance by then, and nothing has to be started in a
/// particular sequence or with a wait in between.
///
/// A plan is a snapshot. It is computed from the machine at a moment, the user reviews that
/// snapshot, and because installing drains the disk, the snapshot is recomputed before the
/// first action rather than trusted.
/// </summary>
public sealed class ReconcilePlan
{
    public ReconcilePlan(IReadOnlyList<ReconcileAction> actions) => Actions = actions;

    public static ReconcilePlan Empty { get; } = new(Array.Empty<ReconcileAction>());

    public IReadOnlyList<ReconcileAction> Actions { get; }

    public bool IsEmpty => Actions.Count == 0;

    /// <summary>True when any action downloads or changes something the user has to review.</summary>
    public bool NeedsConfirmation => Actions.Any(action => action.RequiresConfirmation);

    /// <summary>Estimated bytes to be written before anything is verified. Never exact: the server
    /// archive is the one number that is known, a file is replaced only once its bytes have arrived
    /// intact, and an unpatched client's size depends on that file. Rendered as an approximation.</summary>
    public long EstimatedBytes => Actions.Sum(action => action.EstimatedBytes);

    /// <summary>Whether the part the per-step button applies is already in place.</summary>
    public bool IsStepInstalled(int step) => !Actions.Any(action => action.Step == step && action.IsInstallation);

    /// <summary>The actions belonging to one step, in order.</summary>
    public IEnumerable<ReconcileAction> ForStep(int step) => Actions.Where(action => action.Step == step);

    /// <summary>
    /// The actions that check rather than change: starting a server or an instance, and nothing else.
    /// The background runs exactly this and never the plan, so it may heal a setup that is still
    /// running but can never change what is installed.
    /// </summary>
    public ReconcilePlan SelfHeal()
    {
        // Install and confirmation actions are both excluded, so the result holds only the start
        // and display actions that were flagged false.
        var actions = Actions
            .Where(action => !action.IsInstallation && !action.RequiresConfirmation)
            .ToList();

        return actions.Count == 0 ? Empty : new ReconcilePlan(actions);
    }

    /// <summary>One line the wizard shows above the list, and the dialog shows for full installation.</summary>
    public string Summary()
    {
        if (IsEmpty)
            return "Everything is in place.";

        // Every action that is not an installation is counted as live, including a conflict
        // resolution.
        var installation = Actions.Count(action => action.IsInstallation);
        var live = Actions.Count - installation;

        var parts = new List<string>();
        if (installation > 0)
            parts.Add(installation == 1 ? "1 installation action" : $"{installation} installation actions");
        if (live > 0)
            parts.Add(live == 1 ? "1 live action" : $"{live} live actions");
        if (EstimatedBytes > 0)
            parts.Add(Size(EstimatedBytes));

        // Example: two installs and one start with 14,928,186,871 bytes reads "2 installation
        // actions · 1 live action · 13.9 GB: ..." followed by the titles in plan order.
        return string.Join(" · ", parts) + ": " + string.Join(", ", Actions.Select(action => action.Title));
    }

    /// <summary>
    /// Everything that is missing, in the order it has to happen, plus the start and display actions
    /// the content needs once it is there.
    ///
    /// Two conditions deliberately do not come from the database. The server has to be running for
    /// any of the rest to matter, and the instance has to be up for anything to be reachable, so
    /// both are facts about the machine right now rather than about a run that may have ended.
    /// </summary>
    public static ReconcilePlan For(ActualState actual)
    {
        var actions = new List<ReconcileAction>();

        var emulator = actual.Get(ArtifactId.Emulator);
        var emulatorInstalled = emulator.Status == ArtifactStatus.Complete;
        var running = actual.IsComplete(ArtifactId.EmulatorProcess);

        // A port conflict is reported before anything else so it heads the list; a conflicting
        // server is never also given a start action below.
        if (actual.Status(ArtifactId.ServerProcess) == ArtifactStatus.Conflict)
        {
            actions.Add(new ReconcileAction("resolve-server-conflict", 5, ReconcileKind.ResolveConflict,
                "Free the server ports", actual.Get(ArtifactId.ServerProcess).Detail, 0, true));
        }

        // Without the emulator folder the engine status is moot, so only one emulator action is
        // ever added, and both share step 2.
        if (!emulatorInstalled)
        {
            actions.Add(new ReconcileAction("install-emulator", 2, ReconcileKind.InstallEmulator,
                "Install MuMu Player", "The emulator is " + Describe(emulator) + ".", 0, true));
        }
        else if (actual.Status(ArtifactId.EmulatorEngine) != ArtifactStatus.Complete)
        {
            actions.Add(new ReconcileAction("install-emulator-engine", 2, ReconcileKind.InstallEmulator,
                "Complete the MuMu installation", "The emulator folder exists but its Android engine is missing.", 0, true));
        }

        if (!actual.IsComplete(ArtifactId.ServerFiles))
        {
            // The archive size is the one exact figure in the estimate; the other download sizes
            // are approximations.
            actions.Add(new ReconcileAction("download-server", 3, ReconcileKind.Download,
                "Download the server binaries", "The server files are " + Describe(actual.Get(ArtifactId.ServerFiles)) + ".",
                GameInstall.ServerZipBytes, true));
        }

        var master = actual.Get(ArtifactId.MasterData);
        // Stale is checked before the general not-complete case so an unpatched file present on
        // disk gets a patch rather than a full download.
        if (master.Status == ArtifactStatus.Stale)
        {
            actions.Add(new ReconcileAction("patch-master", 3, ReconcileKind.PatchMaster,
                "Patch the master data", "The master data is the original file; the 2030 patch is missing.", 0, true));
        }
        else if (!actual.IsComplete(ArtifactId.MasterData))
        {
            actions.Add(new ReconcileAction("download-master", 3, ReconcileKind.Download,
                "Download the master data", "The master data is " + Describe(master) + ".",
                GameInstall.MasterBytes, true));
        }

        var assets = actual.Get(ArtifactId.GameAssets);
        // Partial keeps the same action and byte estimate and only changes the title, so a resumed
        // extraction is still counted at the full size in the summary.
        if (!actual.IsComplete(ArtifactId.GameAssets))
        {
            actions.Add(new ReconcileAction(
                "download-assets",
                3,
                ReconcileKind.Download,
                assets.Status == ArtifactStatus.Partial ? "Resume the game assets" : "Download the game assets",
                "The game assets are " + Describe(assets) + ".",
                GameInstall.AssetsBytes,
                true
            ));
        }

        if (!actual.IsComplete(ArtifactId.Client))
        {
            actions.Add(new ReconcileAction("build-client", 3, ReconcileKind.BuildClient,
                "Build the patched client", "The client is " + Describe(actual.Get(ArtifactId.Client)) + ".",
                263571029L, true));
        }

        var serverStatus = actual.Status(ArtifactId.ServerProcess);
        // Starting the server is only planned once its files are complete; with files missing, the
        // download earlier in the list has to run first and a later probe adds the start.
        if (actual.IsComplete(ArtifactId.ServerFiles)
            && serverStatus != ArtifactStatus.Complete
            && serverStatus != ArtifactStatus.Conflict)
        {
            actions.Add(new ReconcileAction("start-server", 5, ReconcileKind.StartServer,
                "Start the server", "The server is " + Describe(actual.Get(ArtifactId.ServerProcess)) + ".", 0, false));
        }

        // An emulator that is installed but whose engine is incomplete still gets a start action
        // here, because only the emulator folder gates this.
        if (emulatorInstalled && !running)
        {
            actions.Add(new ReconcileAction("start-emulator", 6, ReconcileKind.StartEmulator,
                "Start the MuMu instance", "The emulator is " + Describe(actual.Get(ArtifactId.EmulatorProcess)) + ".", 0, false));
        }

        // The game client is installed only against an instance that is reachable, so it is
        // added after every other installation action.
        if (running)
        {
            var package = actual.Get(ArtifactId.Package);
            if (package.Status is ArtifactStatus.Missing or ArtifactStatus.Partial or ArtifactStatus.Stale)
            {
                actions.Add(new ReconcileAction("install-package", 4, ReconcileKind.InstallPackage,
                    "Install the game client", "The game package is " + Describe(package) + ".",
                    263571029L, true));
            }
        }

        // DisplayOptions is probed as Unknown in every path shown, so this action is only reached
        // when some other source reports Stale.
        if (running && actual.Status(ArtifactId.DisplayOptions) == ArtifactStatus.Stale)
        {
            actions.Add(new ReconcileAction("apply-display-options", 6, ReconcileKind.ApplyOptions,
                "Apply the display options", "The running instance still uses different frame-rate settings.", 0, false));
        }

        // Returning the shared Empty instance keeps IsEmpty and reference checks consistent with a
        // plan built from no actions.
        return actions.Count == 0 ? Empty : new ReconcilePlan(actions);
    }

    /// <summary>
    /// The state of every artifact, read from the files on disk. A probe that fails leaves its
    /// artifact Unknown rather than guessed.
    ///
    /// <paramref name="live"/> adds the machine's current state: the server and the emulator run
    /// independently of the files, so they are probed rather than read from the database. Passing
    /// false turns that off, which is what the per-step button wants — it must never decide anything
    /// about machines.
    /// </summary>
    public static async Task<ActualState> ProbeAsync(
        InstallProfile? profile = null,
        CancellationToken ct = default,
        bool live = true)
    {
        var items = new List<Artifact>();
        var serverDir = GameFiles.ServerDir;

        EmulatorState emulator;
        try
        {
            // A failed detection leaves a default EmulatorState, so the adb lookup below still
            // runs but with no emulator folder.
            emulator = Emulator.Detect(GameFiles.Root);
        }
        catch (Exception error)
        {
            emulator = new EmulatorState();
            items.Add(new Artifact(ArtifactId.Emulator, ArtifactStatus.Unknown, error.Message));
        }

        // An empty list here means detection succeeded; on failure only Emulator is recorded and
        // EmulatorEngine is left out of the state entirely.
        if (items.Count == 0)
        {
            items.Add(new Artifact(
                ArtifactId.Emulator,
                emulator.Installed ? ArtifactStatus.Complete : ArtifactStatus.Missing,
                emulator.Installed ? emulator.MuMuDir ?? "installed" : "MuMu Player is not installed"
            ));
            items.Add(new Artifact(
                ArtifactId.EmulatorEngine,
                emulator.EnginePresent ? ArtifactStatus.Complete : (emulator.Installed ? ArtifactStatus.Partial : ArtifactStatus.Missing),
                emulator.EnginePresent ? "engine present" : "no Android engine folder"
            ));
        }

        AddSafely(items, ArtifactId.ServerFiles, () => GameFiles.ServerFilesPresent()
            ? Ready(ArtifactId.ServerFiles, "wizard.exe and bin are present")
            : Missing(ArtifactId.ServerFiles, "the server files are not present"));

        AddSafely(items, ArtifactId.MasterData, () => File.Exists(GameFiles.MasterFile)
            ? (GameFiles.MasterDataReady()
                ? Ready(ArtifactId.MasterData, "the master data is patched")
                : Stale(ArtifactId.MasterData, "the master data is not the patched version"))
            : Missing(ArtifactId.MasterData, "the master data is not present"));

        AddSafely(items, ArtifactId.GameAssets, () =>
        {
            var status = GameFiles.AssetsStatusNow(false);
            return status == GameFiles.AssetsStatus.Complete
                ? Ready(ArtifactId.GameAssets, "the extracted assets are complete")
                : (status == GameFiles.AssetsStatus.Partial
                    ? new Artifact(ArtifactId.GameAssets, ArtifactStatus.Partial, "the extraction is incomplete")
                    : Missing(ArtifactId.GameAssets, "the game assets are not present"));
        });

        AddSafely(items, ArtifactId.Client, () => !GameInstall.ClientReady()
            ? Missing(ArtifactId.Client, "the patched client is not ready")
            : (ClientBuild.BuiltForThisRelease()
                ? Ready(ArtifactId.Client, "the patched client is ready")
                : Stale(ArtifactId.Client, "the patched client was built by an earlier release")));

        // Files-only probes still add every live artifact as Unknown so that each id is present in
        // the state.
        if (!live)
        {
            items.Add(new Artifact(ArtifactId.ServerProcess, ArtifactStatus.Unknown, "not checked (files only)"));
            items.Add(new Artifact(ArtifactId.EmulatorProcess, ArtifactStatus.Unknown, "not checked (files only)"));
            items.Add(new Artifact(ArtifactId.Package, ArtifactStatus.Unknown, "checked on a reachable instance"));
            items.Add(new Artifact(ArtifactId.DisplayOptions, ArtifactStatus.Unknown, "applied when the game starts"));
            return new ActualState(items);
        }

        try
        {
            var server = await ServerRun.DetectAsync(serverDir);
            items.Add(new Artifact(
                ArtifactId.ServerProcess,
                server.Status switch
                {
                    ServerRun.ServerStatus.Running => ArtifactStatus.Complete,
                    ServerRun.ServerStatus.Conflict => ArtifactStatus.Conflict,
                    ServerRun.ServerStatus.Partial => ArtifactStatus.Partial,
                    _ => ArtifactStatus.Missing
                },
                server.Describe()
            ));
        }
        catch (Exception error)
        {
            items.Add(new Artifact(ArtifactId.ServerProcess, ArtifactStatus.Unknown, error.Message));
        }

        int? emulatorIndex = null;
        try
        {
            var adb = Adb.FindAdbExe(emulator.MuMuDir, GameFiles.Root);
            var running = adb is not null && await Adb.EmulatorRunningAsync(adb, true, ct);
            // The index is remembered so that a failure during the package check replaces this
            // entry instead of adding a second EmulatorProcess.
            emulatorIndex = items.Count;
            items.Add(new Artifact(
                ArtifactId.EmulatorProcess,
                adb is null ? ArtifactStatus.Unknown : (running ? ArtifactStatus.Complete : ArtifactStatus.Missing),
                adb is null ? "adb.exe was not found" : (running ? "reachable on 127.0.0.1:7555" : "not reachable on 127.0.0.1:7555")
            ));

            if (running && adb is not null)
            {
                var installed = await Adb.GameInstalledAsync(adb, true, ct);
                items.Add(new Artifact(
                    ArtifactId.Package,
                    installed ? ArtifactStatus.Complete : ArtifactStatus.Missing,
                    installed
                        ? "com.square_enix.android_googleplay.nierspww is installed"
                        : "com.square_enix.android_googleplay.nierspww is not installed"
                ));
            }
            else
            {
                items.Add(new Artifact(ArtifactId.Package, ArtifactStatus.Unknown, "checked on a reachable instance"));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            var detail = Failure.Describe(error);
            if (emulatorIndex is int index)
            {
                items[index] = new Artifact(ArtifactId.EmulatorProcess, ArtifactStatus.Unknown, detail);
            }
            else
            {
                items.Add(new Artifact(ArtifactId.EmulatorProcess, ArtifactStatus.Unknown, detail));
            }
            // Any Package entry already added is removed first, so the state holds exactly one
            // Package entry after a failure.
            items.RemoveAll(item => item.Id == ArtifactId.Package);
            items.Add(new Artifact(ArtifactId.Package, ArtifactStatus.Unknown, detail));
        }

        // Display options are never probed here; they are always Unknown.
        items.Add(new Artifact(ArtifactId.DisplayOptions, ArtifactStatus.Unknown, "applied when the game starts"));
        return new ActualState(items);
    }

    private static void AddSafely(List<Artifact> items, ArtifactId id, Func<Artifact> probe)
    {
        try
        {
            items.Add(probe());
        }
        catch (Exception error)
        {
            items.Add(new Artifact(id, ArtifactStatus.Unknown, error.Message));
        }
    }

    private static Artifact Ready(ArtifactId id, string detail) => new(id, ArtifactStatus.Complete, detail);

    private static Artifact Missing(ArtifactId id, string detail) => new(id, ArtifactStatus.Missing, detail);

    private static Artifact Stale(ArtifactId id, string detail) => new(id, ArtifactStatus.Stale, detail);

    /// <summary>The word the wizard uses, so a reason never depends on how the state was worded before.</summary>
    private static string Describe(Artifact artifact) => artifact.Status switch
    {
        ArtifactStatus.Complete => "ready",
        ArtifactStatus.Missing => "not present",
        ArtifactStatus.Partial => "incomplete",
        ArtifactStatus.Stale => "out of date",
        ArtifactStatus.Conflict => "blocked by another program",
        _ => "not checked"
    };

    /// <summary>
    /// A rough size in GB or MB with one decimal, since the figure is only ever an estimate.
    /// </summary>
    internal static string Size(long bytes)
    {
        if (bytes <= 0) return "0 B";
        // Binary units: 14,928,186,871 bytes is about 13.9 GB, while 33,872,763 bytes is under 1
        // GB and shows as 32.3 MB.
        var gigabytes = bytes / (1024.0 * 1024 * 1024);
        return gigabytes >= 1
            ? gigabytes.ToString("F1", CultureInfo.InvariantCulture) + " GB"
            : (bytes / (1024.0 * 1024)).ToString("F1", CultureInfo.InvariantCulture) + " MB";
    }
}
