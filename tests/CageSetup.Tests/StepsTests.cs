using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

/// <summary>
/// The wizard's steps 1, 2 and 5 and the dashboard, through the Core calls their pages make. Step 4
/// and step 6 (AdbTests) and the server's start and stop (ServerRunTests) are tested there.
/// </summary>
public sealed class StepsTests : ReportingTests
{
    [Fact]
    public void Step1ChecksTheFolderChosenWithChooseFolder()
    {
        using var root = new TempRoot();
        string chosen = Path.Combine(root.Dir, "games");
        Directory.CreateDirectory(chosen);

        // As Step1Page.ChooseFolder and the recheck it asks for: SetRoot, then RunAll(DataRoot).
        GameFiles.SetRoot(chosen);
        var results = SystemCheck.RunAll(GameFiles.DataRoot);

        // The page paints its rows by index: Fix sits on row 1, Choose folder on row 5.
        Assert.Equal(new[] { "Windows", "Administrator", "Virtualization", "Hypervisor", "Free space", "Game folder" },
            results.Select(result => result.Title));
        var folder = results[5];
        Assert.Equal(("Writable", CheckStatus.Ok), (folder.Value, folder.Status));
        Assert.Equal(Path.GetFullPath(chosen), Path.GetFullPath(folder.Detail));
        Assert.Empty(Directory.GetFileSystemEntries(chosen));

        // Free space is read on the chosen folder's drive; below 25 GB it is only a warning.
        var space = results[4];
        double gb = double.Parse(space.Value.Replace(" GB", ""), NumberStyles.Number, CultureInfo.InvariantCulture);
        Assert.True(gb > 0);
        Assert.Equal(gb >= 25 ? CheckStatus.Ok : CheckStatus.Warn, space.Status);

        // A folder that is not there yet warns and names the folder, and the drive is still read.
        string missing = Path.Combine(root.Dir, "later");
        GameFiles.SetRoot(missing);
        results = SystemCheck.RunAll(GameFiles.DataRoot);
        Assert.Equal(("Not found", CheckStatus.Warn), (results[5].Value, results[5].Status));
        Assert.Equal(space.Value, results[4].Value);

        // Where the registry, the token and WMI cannot be read, the rows say unknown: nothing
        // is an error, so Continue stays open.
        if (!OperatingSystem.IsWindows())
            Assert.DoesNotContain(results, result => result.Status == CheckStatus.Error);
    }

    [Fact]
    public async Task Step2InstallerDownloadLandsWhereDetectionLooksAndAnUnsignedOneIsRefused()
    {
        using var root = new TempRoot();
        var state = Emulator.Detect(GameFiles.BaseDir);
        Assert.False(state.Installed || state.InstallerPresent || state.OfflineInstallerPresent);

        // A failed download is reported, not thrown, and leaves no installer: the page stops there.
        await Downloader.SendDownloadAsync($"http://127.0.0.1:{TempRoot.FreePorts(1)[0]}/win", state.InstallerPath,
            "MuMu Player installer", 0, "", "", 1, Report, CancellationToken.None);
        Assert.Contains(Lines, line => line.Contains("not downloaded"));
        Assert.False(Emulator.Detect(GameFiles.BaseDir).InstallerPresent);

        byte[] data = new byte[4096];
        Random.Shared.NextBytes(data);
        int port = TempRoot.FreePorts(1)[0];
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = data.Length;
            await context.Response.OutputStream.WriteAsync(data);
            context.Response.Close();
        });
        await Downloader.SendDownloadAsync($"http://127.0.0.1:{port}/win", state.InstallerPath,
            "MuMu Player installer", 0, "", "", 3, Report, CancellationToken.None);
        await serve;

        state = Emulator.Detect(GameFiles.BaseDir);
        Assert.True(state.InstallerPresent);
        Assert.Equal(data, File.ReadAllBytes(state.InstallerPath));
        // The installer runs elevated, so a file without the publisher's signature never starts.
        Assert.False(Emulator.IsSignedBy(state.InstallerPath, "Netease"));

        // The watch waits on a MuMu installer, not on the system's own module installer.
        string system = Path.Combine(root.Dir, "TrustedInstaller"), offline = Path.Combine(root.Dir, "MuMuNG-offline-setup");
        TempRoot.CopyExecutable("/bin/sleep", system);
        TempRoot.CopyExecutable("/bin/sleep", offline);
        using var module = Process.Start(system, "60");
        try
        {
            Assert.False(Emulator.InstallerRunning());
            using var mumu = Process.Start(offline, "60");
            try { Assert.True(Emulator.InstallerRunning()); }
            finally { mumu.Kill(); }
        }
        finally { module.Kill(); }
    }

    [Fact]
    public void EngineFoldersAreVersionShapedAndHoldTheAdbThatSteps4And6Use()
    {
        using var root = new TempRoot();
        string muMu = Path.Combine(root.Dir, "MuMuPlayer");
        foreach (string name in new[] { "12", "temp", "12.0.1" })
            Directory.CreateDirectory(Path.Combine(muMu, "nx_device", name));
        Assert.False(Emulator.EnginePresent(muMu));

        string engineAdb = root.Put(Path.Combine("MuMuPlayer", "nx_device", "12.0", "shell", "adb.exe"), new string('x', 1000));
        string toolsAdb = root.Put(Path.Combine("tools", "platform-tools", "adb.exe"));
        var found = new List<string>();
        Assert.True(Emulator.EnginePresent(muMu, found));
        Assert.Equal(new[] { "12.0" }, found);

        // The emulator's own adb comes first; without the emulator folder the root's tools serve.
        Assert.Equal(engineAdb, Adb.FindAdbExe(muMu, GameFiles.Root));
        Assert.Equal(toolsAdb, Adb.FindAdbExe(null, GameFiles.Root));
        // Step 2's progress counts the bytes written under the install folder.
        Assert.Equal(1000, Emulator.MeasuredInstallBytes(muMu));
    }

    [Fact]
    public async Task Step5CloseThatServerStopsOnlyThisInstallationsServerStartedElsewhere()
    {
        using var root = new TempRoot();
        // A program whose executable lies in the server folder, started outside this program.
        TempRoot.CopyExecutable("/bin/sleep", GameFiles.ServerExe);
        // Ports nothing else holds, so the stop's final check sees only what this test leaves.
        TempRoot.UseFreePorts();
        using var outside = Process.Start(GameFiles.ServerExe, "60");
        using var foreign = Process.Start("/bin/sleep", "60");
        try
        {
            var ours = new ServerRun.PortOwner { Port = ServerRun.GrpcPort, ProcessId = outside.Id, Name = "wizard" };
            var other = new ServerRun.PortOwner { Port = ServerRun.GrpcPort, ProcessId = foreign.Id, Name = "sleep" };
            // The dialog offers "Close that server" only for this installation's own server.
            Assert.True(ServerRun.IsThisGameServer(ours, null));
            Assert.False(ServerRun.IsThisGameServer(other, null));
            Assert.Contains(ServerRun.ServerProcesses(GameFiles.ServerDir), process => process.Id == outside.Id);

            Assert.True(ServerRun.StopForeignGameServer(ours, null, out string? message));
            Assert.Null(message);
            Assert.True(outside.HasExited);
            Assert.False(ServerRun.StopForeignGameServer(other, null, out string? refused));
            Assert.Contains("not this installation's server", refused);
            Assert.False(foreign.HasExited);

            // Stop in step 5 finds a server of this installation by its folder as well.
            using var again = Process.Start(GameFiles.ServerExe, "60");
            Assert.True(await Session.StopServerAsync(Report, CancellationToken.None));
            Assert.True(again.WaitForExit(5000));
        }
        finally
        {
            foreach (var process in ServerRun.ServerProcesses(GameFiles.ServerDir)) { process.Kill(); process.Dispose(); }
            foreign.Kill();
        }
    }

    [Fact]
    public async Task DashboardServerTileReadsTheCurrentPortsAndRunGameWaitsForTheFiles()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        var grpc = new TcpListener(IPAddress.Loopback, ServerRun.GrpcPort);
        var cdn = new TcpListener(IPAddress.Loopback, ServerRun.HttpPort);
        grpc.Start();
        try
        {
            // Running needs gRPC and CDN; the auth port is not needed.
            Assert.False(await ServerRun.IsRunningAsync(quick: true));
            cdn.Start();
            Assert.True(await ServerRun.IsRunningAsync(quick: true));
        }
        finally
        {
            grpc.Stop();
            cdn.Stop();
        }

        // Run game refuses before the launch and names the first missing part.
        Assert.False(GameInstall.GameReady());
        Assert.Equal("the server binaries are missing", GameInstall.MissingPart());
    }
}
