using System;
using System.Threading;
using System.Threading.Tasks;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Starts and stops the background processes the game needs: the server and the emulator.
/// </summary>
public static class Session
{
    /// <summary>Starts The Cage's server.</summary>
    public static Task<bool> EnsureServerAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        return ServerRun.EnsureRunningAsync(GameFiles.ServerDir, report, ct);
    }

    /// <summary>Stops The Cage's server.</summary>
    public static Task<bool> StopServerAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        return ServerRun.StopAsync(GameFiles.ServerDir, report, ct);
    }

    /// <summary>Boots the emulator and connects its ADB port.</summary>
    public static async Task<bool> EnsureEmulatorAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        // A null folder means MuMu Player was not found, so there is nothing to boot and the start
        // reports failure.
        string dir = Emulator.FindMuMuDir();
        if (dir == null)
        {
            report(-1, "The MuMu Player folder was not found.");
            return false;
        }
        // The emulator start is given the game root as well as the MuMu folder; only the stop can
        // do without it.
        return await Adb.EnsureEmulatorRunningAsync(dir, GameFiles.Root, report, ct);
    }

    /// <summary>
    /// Shuts the emulator down. When no MuMu Player folder is found there is nothing to stop, which counts as success.
    /// </summary>
    public static async Task<bool> StopEmulatorAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        string dir = Emulator.FindMuMuDir();
        if (dir == null)
        {
            report(-1, "The MuMu Player folder was not found: nothing to stop.");
            // A missing emulator counts as stopped, so StopAllAsync does not fail on a machine
            // without MuMu.
            return true;
        }
        return await Adb.ShutdownEmulatorAsync(dir, report, ct);
    }

    /// <summary>
    /// Stops the server, then the emulator. Each stop gets its own result; a failure in one never skips the other.
    /// </summary>
    public static async Task<bool> StopAllAsync(Downloader.ReportDelegate report, CancellationToken ct = default)
    {
        // Both start true and turn false only on a failed result or an exception.
        bool server = true;
        bool emulator = true;
        try
        {
            server = await StopServerAsync(report, ct);
        }
        catch (Exception e)
        {
            report(-1, "Server: the stop failed - " + Failure.Describe(e));
            server = false;
        }
        // This is a separate try, so the emulator stop still runs after the server stop throws.
        try
        {
            emulator = await StopEmulatorAsync(report, ct);
        }
        catch (Exception e)
        {
            report(-1, "Emulator: the stop failed - " + Failure.Describe(e));
            emulator = false;
        }
        return server && emulator;
    }
}
