/*
 * Tests drive the Adb helpers and GameLauncher against the stub device.py, which is copied into a
 * temp root as both adb.exe and MuMuManager.exe and keeps its device state in state.json under
 * CAGE_DEVICE_DIR. Each test places the device, boots it through EnsureEmulatorRunningAsync, then
 * installs APKs built here as small zips whose manifest and certificate entries the stub reads.
 * The environment variable is process-wide state shared by every test in the class.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using CageSetup.WinUI.Core;
using Xunit;
using static CageSetup.WinUI.Core.Adb;

namespace CageSetup.Tests;

/// <summary>
/// Step 4's install pipeline and the game launch against the stand-in device (stubs/emulator),
/// placed as the root's tools/platform-tools/adb.exe and as a MuMu folder's nx_main/MuMuManager.exe.
/// </summary>
public sealed class AdbTests : ReportingTests, IDisposable
{
    /// <summary>
    /// Written into each built APK's manifest and expected back as the device's foreground package
    /// after a launch.
    /// </summary>
    private const string Game = "com.square_enix.android_googleplay.nierspww";
    private readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>
    /// xUnit creates and disposes one instance per test, so clearing the variable here keeps a
    /// test's device folder from leaking into the next test.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("CAGE_DEVICE_DIR", null);

    /// <summary>The stand-in device in a stopped state; returns the MuMu folder and adb.exe.</summary>
    private static (string MuMuDir, string Adb) PlaceDevice(TempRoot root)
    {
        // Set before the copies run, so the stub keeps its state under root/device, where Device
        // reads it back.
        Environment.SetEnvironmentVariable("CAGE_DEVICE_DIR", Path.Combine(root.Dir, "device"));
        string muMuDir = Path.Combine(root.Dir, "MuMuPlayer");
        TempRoot.CopyExecutable(TempRoot.Stub("emulator", "device.py"), Path.Combine(muMuDir, "nx_main", "MuMuManager.exe"));
        TempRoot.CopyExecutable(TempRoot.Stub("emulator", "device.py"), Path.Combine(root.Dir, "tools", "platform-tools", "adb.exe"));
        // The ! assumes FindAdbExe locates one of the two copies just placed.
        return (muMuDir, Adb.FindAdbExe(muMuDir, GameFiles.Root)!);
    }

    /// <summary>A client APK as the stand-in reads it: the package name and a signing key.</summary>
    private static string Apk(TempRoot root, string name, string key)
    {
        // ZipFile.Open in Create mode fails on an existing file, so the file made by Put is
        // deleted first.
        string path = root.Put(Path.Combine("apk", "out", name));
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
            writer.Write($"<manifest package=\"{Game}\"/>");
        // The certificate text acts as the signing key: two APKs with different strings, such as
        // key-1 and key-2, make the stub report a signature mismatch.
        using (var writer = new StreamWriter(zip.CreateEntry("META-INF/CERT.RSA").Open()))
            writer.Write(key);
        return path;
    }

    /// <summary>
    /// Re-reads state.json on every call, so each assertion sees the state after the preceding
    /// step.
    /// </summary>
    private static JsonNode Device(TempRoot root)
        => JsonNode.Parse(File.ReadAllText(Path.Combine(root.Dir, "device", "state.json")))!;

    [Fact]
    public async Task Step4BootsTheEmulatorDebloatsInstallsAndConfirmsTheGame()
    {
        using var root = new TempRoot();
        var (muMuDir, adb) = PlaceDevice(root);
        Apk(root, "client.apk", "key-1");

        Assert.Equal(DeviceState.None, await DeviceStateAsync(adb));
        Assert.True(await EnsureEmulatorRunningAsync(muMuDir, GameFiles.Root, Report, _ct));
        Assert.Equal(DeviceState.Device, await DeviceStateAsync(adb));

        // The check runs before and after applying, so the pair proves ApplyDebloatAsync changed
        // the reported state.
        Assert.False(await DebloatAppliedAsync(adb, restoreDropIns: true, _ct));
        Assert.True(await ApplyDebloatAsync(adb, Report, _ct));
        Assert.True(await DebloatAppliedAsync(adb, restoreDropIns: false));
        // Only the listed packages go; the emulator's own launcher stays.
        Assert.NotNull(Device(root)["packages"]!["com.mumu.launcher"]);

        Assert.False(await GameInstalledAsync(adb, syncDropIns: true, _ct));
        // Expects GetClientApkPath to resolve to the client.apk built above under apk/out.
        Assert.Equal(InstallOutcome.Ok, await InstallApkAsync(adb, GameFiles.GetClientApkPath()!, Report, _ct));
        Assert.True(await GameInstalledAsync(adb, syncDropIns: true, _ct));

        // Closing the window stops the emulator; afterwards it no longer answers.
        Assert.True(await ShutdownEmulatorAsync(muMuDir, Report, _ct));
        Assert.False(await EmulatorRunningAsync(adb, quick: true, _ct));
    }

    [Fact]
    public async Task AClientWithAnotherKeyIsAMismatchThatWithoutRootOnlyAFreshReinstallReplaces()
    {
        using var root = new TempRoot();
        var (muMuDir, adb) = PlaceDevice(root);
        string oldApk = Apk(root, "old.apk", "key-1");
        string newApk = Apk(root, "new.apk", "key-2");
        Assert.True(await EnsureEmulatorRunningAsync(muMuDir, GameFiles.Root, Report, _ct));

        // Old key installs first, so the next install of the new key meets an installed package
        // signed differently.
        Assert.Equal(InstallOutcome.Ok, await InstallApkAsync(adb, oldApk, Report, _ct));
        Assert.Equal(InstallOutcome.SignatureMismatch, await InstallApkAsync(adb, newApk, Report, _ct));
        // A file that is not a zip fails outright rather than counting as a mismatch.
        Assert.Equal(InstallOutcome.Failed, await InstallApkAsync(adb, root.Put("broken.apk", "not a zip"), Report, _ct));

        // The stand-in, like MuMu as shipped, has no su: nothing on the device is touched.
        Assert.Equal(ReinstallOutcome.NeedsRoot, await ReinstallKeepingDataAsync(adb, newApk, Report, _ct));
        // Still a mismatch after NeedsRoot, showing the keep-data reinstall left the old package
        // in place.
        Assert.Equal(InstallOutcome.SignatureMismatch, await InstallApkAsync(adb, newApk, Report, _ct));

        // A fresh reinstall drops the old package, which is why the same APK then installs as Ok.
        Assert.True(await ReinstallFreshAsync(adb, newApk, Report, _ct));
        Assert.Equal(InstallOutcome.Ok, await InstallApkAsync(adb, newApk, Report, _ct));
    }

    [Fact]
    public async Task LaunchStopsAtACancelledConflictAndOtherwiseStartsServerEmulatorAndGame()
    {
        using var root = new TempRoot();
        var (muMuDir, adb) = PlaceDevice(root);
        Assert.True(await EnsureEmulatorRunningAsync(muMuDir, GameFiles.Root, Report, _ct));
        Assert.Equal(InstallOutcome.Ok, await InstallApkAsync(adb, Apk(root, "client.apk", "key-1"), Report, _ct));
        var ports = root.PlaceServer();
        // These values come back as the debug.cage.fps and debug.cage.render_size device props
        // checked at the end.
        Options.Fps = 60;
        Options.RenderSize = 3;
        try
        {
            // The socket-owner table is read only on Windows; here the conflict it would report
            // is placed in the detection's short-lived cache.
            var conflict = ServerRun.Snapshot(new Dictionary<int, int> { [ports[0]] = 4242 }, Array.Empty<int>(), _ => false, _ => "vpnclient");
            // Writes the private static _cached tuple of server folder, timestamp and snapshot;
            // stamping it UtcNow keeps it inside the cache's lifetime, so LaunchAsync sees the
            // placed conflict.
            typeof(ServerRun).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, ((string, DateTime, ServerRun.ServerSnapshot)?)(GameFiles.ServerDir, DateTime.UtcNow, conflict));
            var asked = new List<int>();
            // The callback answers Cancel, so the launch must throw naming the port's owner and
            // start neither server nor game.
            var error = await Assert.ThrowsAsync<Exception>(() => GameLauncher.LaunchAsync(Report, _ct,
                owner => { asked.Add(owner.Port); return Task.FromResult(ConflictResolution.Cancel); }));
            Assert.Contains($"port {ports[0]} is used by vpnclient", error.Message);
            Assert.Equal(new[] { ports[0] }, asked);
            Assert.False(ServerRun.AnyPortListening());
            Assert.Null(Device(root)["foreground"]);

            // Clears the cached conflict; the second callback throws, so the launch passes only if
            // no conflict is reported.
            ServerRun.InvalidateStatus();
            await GameLauncher.LaunchAsync(Report, _ct, _ => throw new InvalidOperationException("no conflict expected"));
            Assert.True(await ServerRun.IsRunningAsync(quick: false));
            var device = Device(root);
            Assert.Equal(Game, (string?)device["foreground"]);
            Assert.Equal(("60", "3"), ((string?)device["props"]!["debug.cage.fps"], (string?)device["props"]!["debug.cage.render_size"]));
        }
        finally { await ServerRun.StopAsync(GameFiles.ServerDir, (_, _) => { }, _ct); }
    }
}
