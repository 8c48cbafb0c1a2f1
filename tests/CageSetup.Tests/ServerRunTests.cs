using System.Net;
using System.Net.Sockets;
using CageSetup.WinUI.Core;
using Xunit;
using static CageSetup.WinUI.Core.ServerRun;

namespace CageSetup.Tests;

/// <summary>
/// The local game server's start, detection and stop, with the stand-in server (stubs/server)
/// placed as the server folder's wizard.exe, and the status rules from a given socket-owner table.
/// </summary>
public sealed class ServerRunTests : ReportingTests
{
    [Fact]
    public async Task SessionStartsTheServerDetectsItAsOursAndStopsIt()
    {
        using var root = new TempRoot();
        var ports = root.PlaceServer();
        string serverDir = GameFiles.ServerDir;
        try
        {
            Assert.True(await Session.EnsureServerAsync(Report, CancellationToken.None));
            // The stand-in listens on what the written configuration says.
            Assert.All(ports, port => Assert.True(PortListening(port)));
            Assert.True(ConfigOk(serverDir));

            var snap = await DetectAsync(serverDir);
            Assert.Equal(ServerStatus.Running, snap.Status);
            Assert.True(snap.Owned);
            Assert.True(snap.GrpcOpen && snap.HttpOpen && snap.AuthOpen);

            Assert.True(await Session.StopServerAsync(Report, CancellationToken.None));
            Assert.False(AnyPortListening());
            Assert.Empty(ServerProcesses(serverDir));
            Assert.Equal(ServerStatus.NotRunning, (await DetectAsync(serverDir)).Status);
        }
        finally { await StopAsync(serverDir, (_, _) => { }, CancellationToken.None); }
    }

    [Fact]
    public async Task AForeignListenerFailsTheStartIsNeverStoppedAndMovesThePorts()
    {
        using var root = new TempRoot();
        var ports = root.PlaceServer();
        string serverDir = GameFiles.ServerDir;
        var foreign = new TcpListener(IPAddress.Loopback, ports[0]);
        foreign.Start();
        try
        {
            // The stand-in cannot bind gRPC and exits; its last lines reach the report.
            Assert.False(await ServerRun.EnsureRunningAsync(serverDir, Report, CancellationToken.None));
            Assert.Contains(Lines, line => line.Contains("exited during start-up"));
            Assert.Contains(Lines, line => line.Contains("Address already in use"));

            // Stop leaves the foreign listener alone and says the port still listens.
            Assert.False(await StopAsync(serverDir, Report, CancellationToken.None));
            Assert.True(PortListening(ports[0]));
            Assert.Contains(Lines, line => line.Contains("still listening") && line.Contains(ports[0].ToString()));

            // Only the held port moves.
            var free = ChooseFreePorts();
            Assert.True(free.Changed);
            Assert.NotEqual(ports[0], free.Grpc);
            Assert.Equal((ports[1], ports[2]), (free.Http, free.Auth));
            // Numbered in a row, the free ports keep their numbers and the held one skips them.
            Assert.True(SetPorts(ports[0], ports[0] + 1, ports[0] + 2));
            free = ChooseFreePorts();
            Assert.Equal((ports[0] + 3, ports[0] + 1, ports[0] + 2), (free.Grpc, free.Http, free.Auth));
        }
        finally
        {
            foreign.Stop();
            await StopAsync(serverDir, (_, _) => { }, CancellationToken.None);
        }
    }

    [Fact]
    public void SnapshotRulesFromASocketOwnerTable()
    {
        ApplyProfile(null);
        Func<int, string> names = pid => pid == 200 ? "openvpn" : "wizard";
        Func<int, bool> none = _ => false;

        // A running server wins over a conflict on the auth port, which is reported all the same.
        var snap = Snapshot(new Dictionary<int, int> { [8003] = 100, [8080] = 100, [8081] = 200 }, new[] { 100 }, none, names);
        Assert.Equal(ServerStatus.Running, snap.Status);
        Assert.True(snap.Owned);
        Assert.Equal(8081, Assert.Single(snap.Conflicts).Port);

        // A foreign holder of a needed port is a conflict that names it, even beside our own server.
        snap = Snapshot(new Dictionary<int, int> { [8003] = 100, [8080] = 200 }, new[] { 100 }, none, names);
        Assert.Equal(ServerStatus.Conflict, snap.Status);
        var owner = Assert.Single(snap.Conflicts);
        Assert.Equal((8080, 200, "openvpn"), (owner.Port, owner.ProcessId, owner.Name));
        Assert.Equal("a VPN or proxy program", owner.Kind());
        Assert.Contains("port 8080 is used by openvpn (PID 200)", snap.Describe());

        // Without owners: ports that answer run a server whose owner is unknown, unless a server
        // of ours is alive; a single port is a partial bind; nothing open is not running.
        snap = Snapshot(new Dictionary<int, int>(), Array.Empty<int>(), port => port != 8081, names);
        Assert.Equal((ServerStatus.Running, false, false), (snap.Status, snap.Owned, snap.AuthOpen));
        Assert.True(Snapshot(new Dictionary<int, int>(), new[] { 100 }, port => port != 8081, names).Owned);
        Assert.Equal(ServerStatus.Partial, Snapshot(new Dictionary<int, int>(), Array.Empty<int>(), port => port == 8003, names).Status);
        Assert.Equal(ServerStatus.NotRunning, Snapshot(new Dictionary<int, int>(), Array.Empty<int>(), none, names).Status);
    }

    [Fact]
    public void SetPortsReachesTheSavedProfileTheNextApplyProfileAndTheConfiguration()
    {
        using var root = new TempRoot();
        InstallProfile.CreateMigrated(root.Dir, root.Dir, null, 60, 0).Save(InstallProfile.DefaultPath(root.Dir));
        // Loading the profile applies it: ports of 0 mean the defaults.
        string serverDir = GameFiles.ServerDir;
        Assert.Equal(new[] { 8003, 8080, 8081 }, Ports);

        // A configuration that names another machine keeps its address; only the ports are set.
        root.Put(Path.Combine("server", ".wizard.json"), "{\"ip\": \"game.example\", \"grpc_port\": 1}");
        Assert.False(ConfigOk(serverDir));
        EnsureWizardConfig(serverDir, Report);
        Assert.True(ConfigOk(serverDir));
        Assert.False(SaveData.IsLocalServer());

        Assert.True(SetPorts(9101, 9102, 9103));
        Assert.False(ConfigOk(serverDir));
        ApplyProfile(null);
        var saved = ProfileRuntime.Reload();
        Assert.Equal((9101, 9102, 9103), (saved.Server.GrpcPort, saved.Server.CdnPort, saved.Server.AuthPort));
        Assert.Equal(new[] { 9101, 9102, 9103 }, Ports);
    }
}
