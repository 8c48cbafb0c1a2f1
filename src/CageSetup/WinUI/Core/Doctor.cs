namespace CageSetup.WinUI.Core;

/// <summary>How wrong a finding is, and how it is worded in the report.</summary>
public enum DoctorSeverity
{
    /// <summary>Expected state for this user, or purely informational.</summary>
    Ok,
    /// <summary>Off, but the client can be played as it is.</summary>
    Note,
    /// <summary>A problem the doctor repaired itself.</summary>
    Fixed,
    /// <summary>Needs the member's attention.</summary>
    Attention,
}

/// <param name="Id">Stable identifier of the finding.</param>
/// <param name="Title">One line, plain language.</param>
/// <param name="Detail">What was observed, with the facts the member can check themselves.</param>
/// <param name="Severity">How serious the finding is.</param>
/// <param name="Action">What is done about it.</param>
/// <param name="Advice">Why it matters, in everyday words.</param>
/// <param name="RepairStep">The repair step whose success should clear the finding, when there is one.</param>
public sealed record DoctorFinding(
    string Id,
    string Title,
    string Detail,
    DoctorSeverity Severity,
    string? Action,
    string? Advice = null,
    int? RepairStep = null);

/// <summary>A repair the doctor attempted.</summary>
/// <param name="Id">The id of the finding it repaired.</param>
/// <param name="Title">Same title as the finding.</param>
/// <param name="Applied">False when the repair could not be done.</param>
/// <param name="Detail">What was done, or why it could not be.</param>
public sealed record DoctorOutcome(string Id, string Title, bool Applied, string Detail);

/// <summary>The doctor's complete answer: what is off, and which repairs were applied.</summary>
public sealed class DoctorReport
{
    public DoctorReport(IReadOnlyList<DoctorFinding> findings, IReadOnlyList<DoctorOutcome> outcomes)
    {
        Findings = findings;
        Outcomes = outcomes;
    }

    public IReadOnlyList<DoctorFinding> Findings { get; }
    public IReadOnlyList<DoctorOutcome> Outcomes { get; }
    public bool NothingFound => Findings.Count == 0;
    /// <summary>
    /// Only Attention findings count here; Note and Ok findings leave this false.
    /// </summary>
    public bool HasAttention => Findings.Any(f => f.Severity == DoctorSeverity.Attention);

    /// <summary>
    /// The repair step of the first finding that needs attention and names one; null when none does.
    /// </summary>
    public int? RepairStep => Findings
        .Where(f => f.Severity == DoctorSeverity.Attention && f.RepairStep.HasValue)
        .Select(f => f.RepairStep)
        .FirstOrDefault();

    /// <summary>Whether the member can open Fix from the result (there is something to repair).</summary>
    public bool CanOpenRepair => RepairStep.HasValue;

    /// <summary>One-line summary of the findings and repairs.</summary>
    public string Summary()
    {
        if (Findings.Count == 0) return "Everything is in order.";
        // Only Attention findings count as still needing the member; Notes stay out of the
        // sentence.
        var remaining = Findings.Count(f => f.Severity == DoctorSeverity.Attention);
        var fixedCount = Outcomes.Count(o => o.Applied);
        var failedCount = Outcomes.Count(o => !o.Applied);
        // The "when" guard sends zero fixes with some failures to the general arm. With 0 fixed
        // and 2 failed the text reads "0 problems fixed. 2 fixes failed."
        var text = fixedCount switch
        {
            0 when failedCount == 0 => "Nothing needed a local fix.",
            1 => "1 problem fixed.",
            _ => fixedCount + " problems fixed.",
        };
        // Failures and remaining items are appended in this order, so 1 fixed, 1 failed and 2
        // remaining reads "1 problem fixed. 1 fix failed. 2 items need your attention."
        if (failedCount > 0) text += " " + failedCount + (failedCount == 1 ? " fix failed." : " fixes failed.");
        if (remaining > 0) text += " " + remaining + (remaining == 1 ? " item needs" : " items need") + " your attention.";
        return text;
    }
}

/// <summary>
/// The measured state of an installation, gathered without asking the user.
/// Every field is a fact, and the planner turns the facts into findings.
/// </summary>
public sealed class DoctorState
{
    public bool ServerBinaries { get; set; }
    public bool MasterData { get; set; }
    public bool MasterOriginal { get; set; }
    public bool Assets { get; set; }
    public bool Client { get; set; }
    public bool ProfileReady { get; set; }
    public string? ProfileMissing { get; set; }
    public bool ServerRunning { get; set; }
    public bool SaveExists { get; set; }
    public bool SaveOk { get; set; }
    public string? SaveProblem { get; set; }
    public bool SaveHasAccount { get; set; }
    public int Versions { get; set; }
    public bool ServerReachable { get; set; }
    /// <summary>The server points at this machine.</summary>
    public bool LocalServer { get; set; } = true;
    public bool EmulatorInstalled { get; set; }
    public bool EmulatorRunning { get; set; }
    public string? EmulatorProblem { get; set; }
    public bool ConfigOk { get; set; }
    public List<int> StaleMarkers { get; set; } = new();
    public bool PortConflict { get; set; }
    public string? PortDetail { get; set; }
}

/// <summary>
/// Diagnoses an installation and repairs what can be repaired without losing
/// data.
/// </summary>
public static class Doctor
{
    public const string PatchMasterId = "patch-master";
    public const string RebuildProfileId = "rebuild-profile";
    public const string ServerConfigId = "server-config";
    public const string SaveVersionId = "save-version";
    public const string MarkersId = "markers";

    /// <summary>The step whose files the doctor downloads.</summary>
    public const int DownloadStep = 3;

    /// <summary>The fixes the doctor applies, in the order it applies them.</summary>
    public static readonly IReadOnlyList<string> SafeActions = new[]
    {
        PatchMasterId, RebuildProfileId, ServerConfigId, SaveVersionId, MarkersId,
    };

    /// <summary>
    /// Every finding the measured state produces; the caller decides what to
    /// show and in which order, and which of them the doctor may fix on its own.
    /// </summary>
    public static List<DoctorFinding> Plan(DoctorState state)
    {
        var findings = new List<DoctorFinding>();

        if (!state.EmulatorInstalled)
        {
            findings.Add(new DoctorFinding("emulator", "MuMu Player",
                "The MuMu Player folder was not found.",
                DoctorSeverity.Attention, null,
                "Install it from step 2, then run the doctor again."));
        }
        else if (state.EmulatorProblem != null)
        {
            findings.Add(new DoctorFinding("emulator", "MuMu Player",
                "The emulator cannot be reached: " + state.EmulatorProblem + ".",
                DoctorSeverity.Attention, null,
                "Open MuMu once by hand, or press Launch the game: the app starts it when it is closed."));
        }

        if (!state.ServerBinaries)
        {
            findings.Add(new DoctorFinding("server-binaries", "Server binaries",
                "wizard.exe or its bin folder is missing.",
                DoctorSeverity.Attention, null,
                "Re-run the wizard to download them.", DownloadStep));
        }

        if (!state.MasterData)
        {
            // Patching rewrites the master file in place, so it is offered only while the server
            // is stopped; a running server may hold the file.
            if (state.MasterOriginal && !state.ServerRunning)
            {
                findings.Add(new DoctorFinding("master-data", "Master data",
                    "The master data is present but not patched.",
                    DoctorSeverity.Fixed, PatchMasterId));
            }
            else if (state.MasterOriginal)
            {
                findings.Add(new DoctorFinding("master-data", "Master data",
                    "The master data is present but not patched, and the server is running.",
                    DoctorSeverity.Attention, null,
                    "Stop the server from step 5, then run the doctor again."));
            }
            else
            {
                findings.Add(new DoctorFinding("master-data", "Master data",
                    "The master data is missing.",
                    DoctorSeverity.Attention, null,
                    "Re-run the wizard to download it.", DownloadStep));
            }
        }

        if (!state.Assets)
        {
            findings.Add(new DoctorFinding("game-assets", "Game assets",
                "The game assets are missing or incomplete.",
                DoctorSeverity.Attention, null,
                "Re-run the wizard to download them.", DownloadStep));
        }

        if (!state.Client)
        {
            findings.Add(new DoctorFinding("client", "Game client",
                "The patched client is missing or not built.",
                DoctorSeverity.Attention, null,
                "Re-run the wizard to build it.", DownloadStep));
        }

        if (!state.ProfileReady)
        {
            string detail = state.ProfileMissing == null
                ? "The server profile is incomplete."
                : "The server profile is missing " + state.ProfileMissing + ".";
            // Rebuilding the profile while the server runs could change files it has open, so the
            // user is asked to stop it first.
            if (state.ServerRunning)
            {
                findings.Add(new DoctorFinding("server-profile", "Server profile",
                    detail + " The server is running.",
                    DoctorSeverity.Attention, null,
                    "Stop the server from step 5, then run the doctor again."));
            }
            else
            {
                findings.Add(new DoctorFinding("server-profile", "Server profile",
                    detail, DoctorSeverity.Fixed, RebuildProfileId));
            }
        }

        if (!state.ConfigOk)
        {
            // The configuration is rewritten only with the server stopped, for the same reason as
            // the profile.
            if (state.ServerRunning)
            {
                findings.Add(new DoctorFinding(ServerConfigId, "Server configuration",
                    ".wizard.json is missing or altered, and the server is running.",
                    DoctorSeverity.Attention, null,
                    "Stop the server from step 5, then run the doctor again."));
            }
            else
            {
                findings.Add(new DoctorFinding(ServerConfigId, "Server configuration",
                    ".wizard.json is missing or altered.",
                    DoctorSeverity.Fixed, ServerConfigId));
            }
        }

        // A save that exists but cannot be read is never repaired here; restoring a version is
        // left to the user so no progress is overwritten.
        if (state.SaveExists && !state.SaveOk)
        {
            findings.Add(new DoctorFinding("save", "Save database",
                state.SaveProblem ?? "The save database cannot be read.",
                DoctorSeverity.Attention, null,
                "Open Save files and restore a version."));
        }

        // A first save version is written only for a local server with a readable save that holds
        // an account; an empty or unreadable save gets no version.
        if (state.LocalServer && state.SaveExists && state.SaveOk && state.SaveHasAccount
            && state.Versions == 0)
        {
            findings.Add(new DoctorFinding(SaveVersionId, "Save history",
                "No version of the save exists yet.",
                DoctorSeverity.Fixed, SaveVersionId));
        }

        if (!state.ServerReachable)
        {
            findings.Add(new DoctorFinding("server", "Local server",
                "The server is not answering on its ports.",
                DoctorSeverity.Attention, null,
                "Start it from step 5 (Start the server), then run the doctor again."));
        }

        // Markers are cleared only when the files for a step marked done are missing, so the
        // wizard runs that step again.
        if (state.StaleMarkers.Count > 0)
        {
            findings.Add(new DoctorFinding(MarkersId, "Installation markers",
                "Steps " + string.Join(", ", state.StaleMarkers) + " are marked done but the files are not there.",
                DoctorSeverity.Fixed, MarkersId));
        }

        if (state.PortConflict)
        {
            findings.Add(new DoctorFinding("ports", "Server ports", state.PortDetail
                ?? "Another program holds one of the server ports.",
                DoctorSeverity.Attention, null,
                "Close that program, then press Start again."));
        }

        return findings;
    }

    /// <summary>Gathers the measured state of the installation.</summary>
    public static async Task<DoctorState> ProbeAsync(CancellationToken ct = default)
    {
        var state = new DoctorState
        {
            ServerBinaries = GameFiles.ServerFilesPresent(),
            MasterData = GameFiles.MasterDataReady(),
            MasterOriginal = File.Exists(GameFiles.MasterFile),
            Assets = GameFiles.AssetsStatusNow() == GameFiles.AssetsStatus.Complete,
            Client = GameInstall.ClientReady(),
            ProfileReady = GameFiles.ServerProfileReady(),
            LocalServer = SaveData.IsLocalServer(),
            SaveExists = File.Exists(SaveData.GameDbPath),
            ConfigOk = ServerRun.ConfigOk(GameFiles.ServerDir),
        };
        // Read after the initializer so the missing part is reported even when the profile counts
        // as ready, in which case Plan ignores it.
        state.ProfileMissing = GameFiles.MissingProfilePart();

        if (state.SaveExists)
        {
            // Reading the save database runs off the calling thread so the interface stays
            // responsive.
            var save = await Task.Run(SaveData.Current, ct);
            state.SaveOk = save.Ok;
            state.SaveProblem = save.Problem;
            state.SaveHasAccount = save.HasAccount;
        }

        // Save versions are counted only for a local server; for a remote one Versions stays 0 and
        // no version is planned.
        if (state.LocalServer)
        {
            state.Versions = SaveHistory.Count();
        }

        // A failing reachability check counts as unreachable, never as an error of the probe.
        try
        {
            state.ServerReachable = await ServerRun.IsRunningAsync(quick: true);
        }
        catch
        {
            state.ServerReachable = false;
        }

        string? mumuDir = Emulator.FindMuMuDir();
        state.EmulatorInstalled = mumuDir != null;
        if (mumuDir == null)
        {
            state.EmulatorProblem = "the MuMu Player folder was not found";
        }
        else
        {
            string? adbExe = Adb.FindAdbExe(mumuDir, GameFiles.Root);
            if (adbExe == null)
            {
                state.EmulatorProblem = "adb.exe is missing from the MuMu folder";
            }
            else
            {
                try
                {
                    // A false answer and a thrown exception both leave EmulatorRunning false; only
                    // the problem text differs.
                    state.EmulatorRunning = await Adb.EmulatorRunningAsync(adbExe, quick: true, ct);
                    if (!state.EmulatorRunning)
                    {
                        state.EmulatorProblem = "the instance does not answer on 127.0.0.1:7555 "
                            + "(start MuMu once, or press Launch the game)";
                    }
                }
                catch (Exception ex)
                {
                    state.EmulatorProblem = Failure.Describe(ex);
                }
            }
        }

        // A failed detection leaves ServerRunning and PortConflict false, so fixes that need a
        // stopped server are still offered.
        try
        {
            var snap = await ServerRun.DetectAsync(GameFiles.ServerDir);
            state.ServerRunning = snap.Status == ServerRun.ServerStatus.Running;
            state.PortConflict = snap.Status == ServerRun.ServerStatus.Conflict;
            // With a conflict but no listed holders, PortDetail stays null and Plan falls back to
            // a general message.
            if (state.PortConflict && snap.Conflicts.Count > 0)
            {
                state.PortDetail = string.Join("; ", snap.Conflicts.Select(c => c.Describe()));
            }
        }
        catch
        {
            // No answer from the server never blocks starting it.
        }

        state.StaleMarkers = FindStaleMarkers();
        return state;
    }

    /// <summary>Steps marked done whose files are missing.</summary>
    private static List<int> FindStaleMarkers()
    {
        var stale = new List<int>();
        try
        {
            // Step 2 installs the emulator and step 3 the game files; only these two markers are
            // checked here.
            if (SetupState.IsDone(2) && Emulator.FindMuMuDir() == null)
            {
                stale.Add(2);
            }
            if (SetupState.IsDone(3) && !GameInstall.GameReady())
            {
                stale.Add(3);
            }
        }
        catch
        {
            // A marker read never blocks the doctor.
        }
        return stale;
    }

    /// <summary>
    /// Diagnoses and repairs. Every progress line it emits names the action,
    /// because the doctor touches files the user did not open by hand.
    /// </summary>
    public static async Task<DoctorReport> RunAsync(Downloader.ReportDelegate report,
        CancellationToken ct = default)
    {
        DoctorState state = await ProbeAsync(ct);
        List<DoctorFinding> plan = Plan(state);
        var failures = new Dictionary<string, string>();
        var applied = new List<string>();

        foreach (DoctorFinding finding in plan)
        {
            // Only findings marked Fixed with an action are applied; everything else is advice for
            // the user and is never touched here.
            if (finding.Severity != DoctorSeverity.Fixed || finding.Action == null)
            {
                continue;
            }
            // Cancellation is checked between fixes, never in the middle of one, so a fix is never
            // abandoned halfway by this loop.
            ct.ThrowIfCancellationRequested();

            try
            {
                // ApplyAsync writes the measured result back into state, so Check and the final
                // Plan see the repaired installation without probing again.
                await ApplyAsync(finding.Action, state, report, ct);
                // Never claim a fix that the end state does not confirm.
                if (Check(finding.Action, state))
                {
                    applied.Add(finding.Action);
                }
                else
                {
                    // A fix that ran without throwing but left its check false is recorded as a
                    // failure under the finding id, not the action id.
                    failures[finding.Id] = "The check still fails after the fix.";
                }
            }
            catch (Exception ex)
            {
                failures[finding.Id] = ex.Message;
            }
        }

        // Outcomes come from the first plan, so every fix the doctor tried is reported, including
        // those whose check passed but did not reach the end state.
        var outcomes = plan.Where(f => f.Severity == DoctorSeverity.Fixed && f.Action != null)
            .Select(f =>
            {
                string action = f.Action!;
                bool ok = applied.Contains(action);
                return new DoctorOutcome(action, f.Title, ok,
                    ok ? "fixed" : failures.GetValueOrDefault(f.Id, "not applied"));
            })
            .ToList();

        // The plan is rebuilt from the state the fixes updated, so a finding whose fix succeeded
        // disappears; ApplyFailures then keeps each failed fix visible as needing attention.
        return new DoctorReport(ApplyFailures(Plan(state), failures), outcomes);
    }

    /// <summary>
    /// A fix that failed stays visible: the end state's check may still pass,
    /// and a severity copied from the previous plan would show it as fixed.
    /// </summary>
    internal static List<DoctorFinding> ApplyFailures(List<DoctorFinding> findings,
        IReadOnlyDictionary<string, string> failures)
    {
        // The failure replaces the finding's detail and advice while keeping its id and title.
        return findings.Select(finding =>
            failures.TryGetValue(finding.Id, out string? why)
            ? finding with { Severity = DoctorSeverity.Attention, Detail = why,
                Advice = "Re-run the wizard, then run the doctor again." }
            : finding).ToList();
    }

    /// <summary>Applies one planned fix, updating the state it was planned from.</summary>
    private static async Task ApplyAsync(string action, DoctorState state,
        Downloader.ReportDelegate report, CancellationToken ct)
    {
        // An unknown action does nothing here, and Check returns false for it, so it is reported
        // as failed.
        switch (action)
        {
            case PatchMasterId:
                report(-1, "Doctor: patching the master data");
                await PatchMaster(state, report, ct);
                break;

            case RebuildProfileId:
                report(-1, "Doctor: rebuilding the server profile");
                string? missing = GameFiles.RebuildServerProfile();
                state.ProfileReady = missing == null;
                state.ProfileMissing = missing;
                break;

            case ServerConfigId:
                report(-1, "Doctor: rewriting the server configuration");
                ServerRun.EnsureWizardConfig(GameFiles.ServerDir, report);
                state.ConfigOk = ServerRun.ConfigOk(GameFiles.ServerDir);
                break;

            case SaveVersionId:
                report(-1, "Doctor: writing a save version");
                await SaveHistory.CreateAsync("doctor", report, ct);
                state.Versions = SaveHistory.Count();
                break;

            case MarkersId:
                report(-1, "Doctor: clearing stale installation markers");
                // Each step is cleared before the list is emptied, so Check sees zero stale
                // markers only after all were cleared.
                foreach (int step in state.StaleMarkers)
                {
                    SetupState.Clear(step);
                }
                state.StaleMarkers.Clear();
                break;
        }
    }

    /// <summary>Patches the master data in place.</summary>
    private static async Task PatchMaster(DoctorState state, Downloader.ReportDelegate report,
        CancellationToken ct)
    {
        // Source and target are the same file, so the patch overwrites the master data in place.
        await GameInstall.PatchMasterData(GameFiles.MasterFile, GameFiles.MasterFile,
            report, ct);
        state.MasterData = GameFiles.MasterDataReady();
    }

    /// <summary>Whether the fix left the end state it is supposed to reach.</summary>
    private static bool Check(string action, DoctorState state) => action switch
    {
        PatchMasterId => state.MasterData,
        RebuildProfileId => state.ProfileReady,
        ServerConfigId => state.ConfigOk,
        SaveVersionId => state.Versions > 0,
        MarkersId => state.StaleMarkers.Count == 0,
        _ => false,
    };
}
