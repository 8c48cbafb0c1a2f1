namespace CageSetup.WinUI.Core;

/// <summary>
/// Starts the game: the server if it is not running, then the emulator, the display options and
/// the game itself on the device. Every stop is an exception whose message the caller shows.
/// </summary>
public static class GameLauncher
{
    public static async Task LaunchAsync(Downloader.ReportDelegate report, CancellationToken ct,
        Func<ServerRun.PortOwner, Task<ConflictResolution>> resolveConflict)
    {
        // Port conflicts are settled as step 5 settles them: each pass hands the first holder to
        // resolveConflict and detects again, at most 8 times.
        var snap = await ServerRun.DetectAsync(GameFiles.ServerDir);
        for (int attempt = 0; snap.Status == ServerRun.ServerStatus.Conflict && snap.Conflicts.Count > 0 && attempt < 8; attempt++)
        {
            var owner = snap.Conflicts[0];
            report(-1, "Server: " + owner.Describe());
            var resolution = await resolveConflict(owner);
            if (resolution == ConflictResolution.PortsChanged)
                throw new Exception("The ports changed and the client was rebuilt: install it in step 4, then launch again.");
            if (resolution == ConflictResolution.Cancel)
                throw new Exception($"The server was not started: port {owner.Port} is used by {owner.Name}.");
            snap = await ServerRun.DetectAsync(GameFiles.ServerDir);
        }
        if (snap.Status == ServerRun.ServerStatus.Conflict)
            throw new Exception("The server ports are still in use.");

        if (snap.Running)
            report(-1, "The server is already running.");
        else if (!await Session.EnsureServerAsync(report, ct))
            throw new Exception("The server did not answer: open the log for the last lines it printed.");

        // The emulator start looks for a running instance first, so a MuMu folder that cannot be
        // found only matters when the emulator has to be booted.
        string? muMuDir = Emulator.FindMuMuDir();
        if (!await Adb.EnsureEmulatorRunningAsync(muMuDir, GameFiles.Root, report, ct))
            throw new Exception("MuMu instance not reachable via ADB");
        string adb = Adb.FindAdbExe(muMuDir, GameFiles.Root)
            ?? throw new Exception("adb.exe not found in the MuMu folders");

        await Adb.SetDisplayOptionsAsync(adb, Options.Fps, Options.RenderSize, ct);
        report(-1, $"Display options sent: {Options.Fps} fps, render size {Options.RenderSize}");

        var (started, output) = await Adb.StartGameAsync(adb, ct);
        if (!started)
            throw new Exception("The game did not open: " + output);
        report(100, "The game is opening on MuMu.");
    }
}
