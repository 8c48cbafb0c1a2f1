using System.IO.Compression;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

/// <summary>
/// What the window does at start and at close: the first screen (and --plan) follow
/// GameInstall.MissingPart, and closing stops the server before it turns to the emulator.
/// </summary>
public sealed class StartUpTests : ReportingTests
{
    [Fact]
    public async Task TheFirstScreenIsTheDashboard_OnlyOnceEveryGameFileIsInPlace()
    {
        using var root = new TempRoot();
        Assert.Equal("the server binaries are missing", GameInstall.MissingPart());
        root.Put(Path.Combine("server", "wizard.exe"));
        Assert.Equal("the server binaries are missing", GameInstall.MissingPart());
        Directory.CreateDirectory(Path.Combine(GameFiles.ServerDir, "bin"));
        Assert.Equal("the master data is missing or not patched", GameInstall.MissingPart());

        // Master data the user put in place: an unreadable file is left alone and not used, an
        // archive is kept as it is and counts as ready.
        string master = root.Put(Path.GetRelativePath(root.Dir, GameFiles.MasterFile), "not an archive");
        Assert.False(await GameInstall.GetMasterData(Report, CancellationToken.None));
        Assert.Equal("not an archive", File.ReadAllText(master));
        File.Delete(master);
        using (var zip = ZipFile.Open(master, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("master.bin", CompressionLevel.NoCompression).Open()))
            writer.Write(new string('m', 2048));
        Assert.True(await GameInstall.GetMasterData(Report, CancellationToken.None));
        Assert.Equal("the game assets are missing", GameInstall.MissingPart());

        GameFiles.MarkAssetsComplete();
        Assert.Equal("the patched client is missing", GameInstall.MissingPart());
        string apk = Path.Combine(root.Dir, "picked.apk");
        using (var zip = ZipFile.Open(apk, ZipArchiveMode.Create)) zip.CreateEntry("AndroidManifest.xml");
        Assert.True(ClientBuild.AdoptExternal(apk, Report));
        Assert.Null(GameInstall.MissingPart());

        // Master data changed since it was taken: the dashboard is no longer the first screen.
        File.AppendAllText(master, "x");
        Assert.Equal("the master data is missing or not patched", GameInstall.MissingPart());
    }

    [Fact]
    public async Task ClosingTheWindow_StopsTheServer_AndThenStillTurnsToTheEmulator()
    {
        using var root = new TempRoot();
        root.PlaceServer();
        try
        {
            Assert.True(await Session.EnsureServerAsync(Report, CancellationToken.None));

            bool stopped = await Session.StopAllAsync(Report);

            Assert.False(ServerRun.AnyPortListening());
            Assert.Empty(ServerRun.ServerProcesses(GameFiles.ServerDir));
            // No MuMu Player here: either none is found (nothing to stop) or the registry cannot
            // be read on this system (a failed stop); the emulator's turn comes all the same and
            // decides the result.
            string emulator = Assert.Single(Lines, line => line.StartsWith("Emulator: the stop failed") || line.Contains("MuMu Player folder"));
            Assert.Equal(!emulator.StartsWith("Emulator: the stop failed"), stopped);
        }
        finally { await ServerRun.StopAsync(GameFiles.ServerDir, (_, _) => { }, CancellationToken.None); }
    }
}
