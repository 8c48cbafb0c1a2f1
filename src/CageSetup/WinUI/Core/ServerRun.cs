using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Starts, stops and detects this installation's local game server: its three ports (taken from
/// the install profile), its configuration (.wizard.json in the server folder), its processes, and
/// the programs that hold its ports when it is not the one holding them.
/// </summary>
public static class ServerRun
{
    // gRPC and CDN are the ports step 6 names; the auth port defaults to the next number after
    // the CDN port.
    private const int DefaultGrpc = 8003, DefaultHttp = 8080, DefaultAuth = 8081;
    // The address the emulator reaches the host PC at; SaveData.IsLocalServer counts it as local.
    internal const string DefaultIp = "10.0.2.2";
    internal const string ExeName = "wizard.exe";
    // The server loads its data before it binds, so a first start is given a minute.
    private const int StartTimeoutSeconds = 60;
    // Long enough for one page to ask several times in a pass, short enough that Refresh shows
    // a program that was closed in between.
    private static readonly TimeSpan CacheLife = TimeSpan.FromSeconds(2);

    private static volatile int _grpc = DefaultGrpc, _http = DefaultHttp, _auth = DefaultAuth;

    private static readonly object Gate = new();
    // The server StartServer launched: found by its id, because a server run through an
    // interpreter (the test stand-in) has no executable path in the server folder.
    private static Process? _started;
    // The last lines the started server printed, for the report of a start that failed.
    private static readonly Queue<string> Output = new();
    private static (string Dir, DateTime At, ServerSnapshot Snapshot)? _cached;

    public static int GrpcPort => _grpc;
    /// <summary>The CDN port; the profile stores it as CdnPort.</summary>
    public static int HttpPort => _http;
    public static int AuthPort => _auth;
    public static IEnumerable<int> Ports => new[] { GrpcPort, HttpPort, AuthPort };

    /// <summary>True when a connection to the port on this PC is accepted.</summary>
    public static bool PortListening(int port) => Answers(port, 500);

    public static bool AnyPortListening() => Ports.Any(PortListening);

    private static bool Answers(int port, int timeoutMs)
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            client.ConnectAsync(IPAddress.Loopback, port, timeout.Token).AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Takes the profile's ports; a missing profile or a port of 0 means the default.</summary>
    public static void ApplyProfile(InstallProfile? profile)
    {
        _grpc = OrDefault(profile?.Server.GrpcPort, DefaultGrpc);
        _http = OrDefault(profile?.Server.CdnPort, DefaultHttp);
        _auth = OrDefault(profile?.Server.AuthPort, DefaultAuth);
        InvalidateStatus();
    }

    private static int OrDefault(int? port, int fallback) => port is > 0 and <= IPEndPoint.MaxPort ? port.Value : fallback;

    /// <summary>
    /// Saves the ports in the profile and uses them from now on. They are taken only after the
    /// save, so a failed save keeps the previous ports here as well.
    /// </summary>
    public static bool SetPorts(int grpc, int http, int auth)
    {
        if (!ProfileRuntime.SetServerPorts(grpc, http, auth)) return false;
        _grpc = grpc;
        _http = http;
        _auth = auth;
        InvalidateStatus();
        return true;
    }

    /// <summary>
    /// A port that is free stays; a taken one moves to the next free number above it that is not
    /// one of the other two. Changed is false when every port is free already or a taken one found
    /// no free number.
    /// </summary>
    public static FreePorts ChooseFreePorts()
    {
        static bool Free(int port) => port <= IPEndPoint.MaxPort && !PortListening(port) && CanBind(port);
        var current = Ports.ToList();
        var chosen = current.Select(port => Free(port) ? port : 0).ToList();
        for (int i = 0; i < chosen.Count; i++)
        {
            if (chosen[i] != 0) continue;
            chosen[i] = Enumerable.Range(current[i], 100).FirstOrDefault(p => !chosen.Contains(p) && Free(p));
            if (chosen[i] == 0) return new FreePorts { Grpc = current[0], Http = current[1], Auth = current[2] };
        }
        return new FreePorts { Changed = !chosen.SequenceEqual(current), Grpc = chosen[0], Http = chosen[1], Auth = chosen[2] };
    }

    private static bool CanBind(int port)
    {
        var probe = new TcpListener(IPAddress.Any, port);
        try
        {
            probe.Start();
            return true;
        }
        catch (SocketException) { return false; }
        finally { probe.Stop(); }
    }

    /// <summary>
    /// Without a dialog: when another program keeps the server from running, the ports move to a
    /// free set before the client is built for them.
    /// </summary>
    public static async Task ChoosePortsForConflictAsync(string serverDir, Downloader.ReportDelegate report, CancellationToken ct)
    {
        InvalidateStatus();
        var snap = await DetectAsync(serverDir);
        ct.ThrowIfCancellationRequested();
        if (snap.Status != ServerStatus.Conflict) return;
        var owner = snap.Conflicts[0];
        var ports = ChooseFreePorts();
        if (!ports.Changed)
            report(-1, $"Server: {owner.Describe()} and no free port was found; the client is built for the current ports.");
        else if (!SetPorts(ports.Grpc, ports.Http, ports.Auth))
            report(-1, "Server: the new ports could not be saved in the profile; the client is built for the current ports.");
        else
            report(-1, $"Server: {owner.Describe()}; the server and the client use {ports.Describe()} instead.");
    }

    /// <summary>
    /// What holds the server ports. A null folder means the current installation's. The result is
    /// kept for a moment; InvalidateStatus drops it.
    /// </summary>
    public static Task<ServerSnapshot> DetectAsync(string? serverDir)
    {
        string dir = serverDir ?? GameFiles.ServerDir;
        lock (Gate)
        {
            if (_cached is { } cached && cached.Dir == dir && DateTime.UtcNow - cached.At < CacheLife)
                return Task.FromResult(cached.Snapshot);
        }
        return Task.Run(() =>
        {
            // The socket-owner table is Windows' own; elsewhere only the ports themselves answer.
            var owners = OperatingSystem.IsWindows() ? TcpListeners.Read() : new Dictionary<int, int>();
            var own = Ports.Where(owners.ContainsKey).Select(port => owners[port]).Distinct()
                .Where(pid => IsOwn(pid, dir)).ToList();
            if (StartedId() is int started) own.Add(started);
            var snap = Snapshot(owners, own, PortListening, NameOf);
            lock (Gate) _cached = (dir, DateTime.UtcNow, snap);
            return snap;
        });
    }

    /// <summary>
    /// The status rules apart from the system calls. owners maps a listening port to the process
    /// that holds it (it may be empty), own lists this installation's server processes. gRPC and
    /// CDN make a running server; the auth port is reported but not needed. A running server wins
    /// over conflicts, conflicts win over a partial bind.
    /// </summary>
    internal static ServerSnapshot Snapshot(IReadOnlyDictionary<int, int> owners, ICollection<int> own,
        Func<int, bool> listening, Func<int, string> nameOf)
    {
        bool Open(int port) => owners.ContainsKey(port) || listening(port);
        var snap = new ServerSnapshot { GrpcOpen = Open(GrpcPort), HttpOpen = Open(HttpPort), AuthOpen = Open(AuthPort) };
        foreach (int port in Ports.Distinct())
        {
            if (owners.TryGetValue(port, out int pid) && !own.Contains(pid))
                snap.Conflicts.Add(new PortOwner { Port = port, ProcessId = pid, Name = nameOf(pid) });
        }
        bool blocked = snap.Conflicts.Any(c => c.Port == GrpcPort || c.Port == HttpPort);
        snap.Running = snap.GrpcOpen && snap.HttpOpen && !blocked;
        // With no owner in the table, a live server process of ours is taken as the holder.
        snap.Owned = snap.Running && own.Count > 0;
        snap.Status = snap.Running ? ServerStatus.Running
            : snap.Conflicts.Count > 0 ? ServerStatus.Conflict
            : snap.GrpcOpen || snap.HttpOpen || snap.AuthOpen ? ServerStatus.Partial
            : ServerStatus.NotRunning;
        return snap;
    }

    private static string NameOf(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch { return "an unknown program"; }
    }

    public static void InvalidateStatus()
    {
        lock (Gate) _cached = null;
    }

    /// <summary>
    /// Answers from the ports alone: gRPC and CDN must accept a connection. Quick gives each a
    /// short timeout; otherwise a busy server has longer to answer.
    /// </summary>
    public static Task<bool> IsRunningAsync(bool quick)
    {
        int timeout = quick ? 300 : 2000;
        return Task.Run(() => Answers(GrpcPort, timeout) && Answers(HttpPort, timeout));
    }

    private static string ConfigPath(string serverDir) => Path.Combine(serverDir, ".wizard.json");

    /// <summary>The configuration exists, names an address, and holds the current ports.</summary>
    public static bool ConfigOk(string serverDir)
    {
        try
        {
            var config = JsonNode.Parse(File.ReadAllText(ConfigPath(serverDir)));
            return !string.IsNullOrEmpty((string?)config?["ip"])
                && (int?)config?["grpc_port"] == GrpcPort
                && (int?)config?["http_port"] == HttpPort
                && (int?)config?["auth_port"] == AuthPort;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes the current ports into the configuration. An address already there is kept, since
    /// it may name a server on another machine; other keys are kept as well.
    /// </summary>
    public static void EnsureWizardConfig(string serverDir, Downloader.ReportDelegate report)
    {
        if (ConfigOk(serverDir)) return;
        string path = ConfigPath(serverDir);
        JsonObject config;
        // A missing or unreadable file is written afresh.
        try { config = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        catch { config = new JsonObject(); }
        if (config["ip"] is not JsonValue ip || !ip.TryGetValue(out string? host) || string.IsNullOrEmpty(host))
            config["ip"] = DefaultIp;
        config["grpc_port"] = GrpcPort;
        config["http_port"] = HttpPort;
        config["auth_port"] = AuthPort;
        Directory.CreateDirectory(serverDir);
        GameInstall.WriteAtomic(path, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        report(-1, $"Server: configuration written ({GrpcPort} gRPC, {HttpPort} CDN, {AuthPort} auth)");
    }

    /// <summary>
    /// Starts the server unless it runs or is starting, and waits until gRPC and CDN answer. A
    /// server that already answers is used as it is; a port held by another program fails.
    /// </summary>
    public static async Task<bool> EnsureRunningAsync(string serverDir, Downloader.ReportDelegate report, CancellationToken ct)
    {
        InvalidateStatus();
        var snap = await DetectAsync(serverDir);
        if (snap.Running)
        {
            report(-1, snap.Owned ? "Server: already running" : "Server: a server already answers on the ports; it is used as it is");
            return true;
        }
        if (snap.Status == ServerStatus.Conflict)
        {
            report(-1, "Server: cannot start - " + snap.Describe());
            return false;
        }
        if (!File.Exists(Path.Combine(serverDir, ExeName)))
        {
            report(-1, $"Server: {ExeName} is missing - step 3 downloads it");
            return false;
        }
        var processes = await Task.Run(() => ServerProcesses(serverDir), ct);
        bool alreadyStarting = processes.Count > 0;
        foreach (var process in processes) process.Dispose();
        Process? started = null;
        if (alreadyStarting)
        {
            report(-1, "Server: already starting, waiting for its ports");
        }
        else
        {
            EnsureWizardConfig(serverDir, report);
            report(-1, $"Server: starting {ExeName} on {GrpcPort} / {HttpPort} / {AuthPort}");
            StartServer(serverDir);
            lock (Gate) started = _started;
        }

        var clock = Stopwatch.StartNew();
        string? failure = null;
        for (int pass = 1; failure == null; pass++)
        {
            await Task.Delay(500, ct);
            if (PortListening(GrpcPort) && PortListening(HttpPort))
            {
                InvalidateStatus();
                report(-1, $"Server: answering on {GrpcPort} and {HttpPort}");
                return true;
            }
            if (started is { HasExited: true })
            {
                // This wait also lets the last printed lines arrive.
                await started.WaitForExitAsync(ct);
                failure = $"the server exited during start-up (code {started.ExitCode})";
            }
            else if (clock.Elapsed.TotalSeconds >= StartTimeoutSeconds) failure = $"the ports did not answer within {StartTimeoutSeconds} s";
            else if (pass % 10 == 0) report(-1, $"Server: waiting for ports {GrpcPort} and {HttpPort} ({(int)clock.Elapsed.TotalSeconds} s)");
        }
        report(-1, "Server: " + failure + ". Its last lines:");
        string[] lines;
        lock (Gate) lines = Output.ToArray();
        foreach (string line in lines) report(-1, "  " + line);
        InvalidateStatus();
        return false;
    }

    /// <summary>
    /// Stops this installation's server processes; a foreign program is left alone. False while a
    /// server port still listens, with the reason in the report.
    /// </summary>
    public static async Task<bool> StopAsync(string serverDir, Downloader.ReportDelegate report, CancellationToken ct)
    {
        var processes = await Task.Run(() => ServerProcesses(serverDir), ct);
        foreach (var process in processes)
        {
            using (process)
            {
                report(-1, $"Server: stopping PID {process.Id}");
                try
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(10), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    report(-1, $"Server: PID {process.Id} did not stop - {Failure.Describe(ex)}");
                }
            }
        }
        // A closed socket can take a moment to leave the table after its process is gone.
        for (int wait = 0; processes.Count > 0 && wait < 10 && AnyPortListening(); wait++) await Task.Delay(300, ct);
        InvalidateStatus();
        var snap = await DetectAsync(serverDir);
        if (!snap.GrpcOpen && !snap.HttpOpen && !snap.AuthOpen)
        {
            if (processes.Count > 0) report(-1, "Server: stopped");
            return true;
        }
        report(-1, "Server: still listening - " + (snap.Conflicts.Count > 0
            ? string.Join("; ", snap.Conflicts.Select(c => c.Describe()))
            : "port(s) " + string.Join(", ", Ports.Where(PortListening))));
        return false;
    }

    /// <summary>Starts the server folder's executable without waiting; throws when it cannot start.</summary>
    public static void StartServer(string serverDir)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(serverDir, ExeName))
            {
                WorkingDirectory = serverDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        process.OutputDataReceived += (_, e) => Keep(e.Data);
        process.ErrorDataReceived += (_, e) => Keep(e.Data);
        lock (Gate) Output.Clear();
        try { process.Start(); }
        catch
        {
            process.Dispose();
            throw;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        lock (Gate)
        {
            _started?.Dispose();
            _started = process;
            _cached = null;
        }
    }

    private static void Keep(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (Gate)
        {
            Output.Enqueue(line);
            if (Output.Count > 20) Output.Dequeue();
        }
    }

    private static int? StartedId()
    {
        lock (Gate)
        {
            try { return _started is { HasExited: false } process ? process.Id : null; }
            catch { return null; }
        }
    }

    /// <summary>
    /// This installation's server processes: the one StartServer launched, and any whose
    /// executable lies in the server folder. The caller disposes them.
    /// </summary>
    public static List<Process> ServerProcesses(string serverDir)
    {
        var found = new List<Process>();
        foreach (var process in Process.GetProcesses())
        {
            if (IsOwn(process, serverDir)) found.Add(process);
            else process.Dispose();
        }
        return found;
    }

    private static bool IsOwn(int pid, string serverDir)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return IsOwn(process, serverDir);
        }
        catch { return false; }
    }

    private static bool IsOwn(Process process, string serverDir)
    {
        if (StartedId() == process.Id) return true;
        try
        {
            // Another user's or an elevated process cannot be read, and is not taken as ours.
            string? exe = process.MainModule?.FileName;
            string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(serverDir)) + Path.DirectorySeparatorChar;
            return exe != null && Path.GetFullPath(exe).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Whether the holder of a port is this installation's own server (a null folder means the current one).</summary>
    public static bool IsThisGameServer(PortOwner owner, string? serverDir) => IsOwn(owner.ProcessId, serverDir ?? GameFiles.ServerDir);

    /// <summary>
    /// Stops a server of this installation that was started outside this program. Any other
    /// process is refused, so a foreign program is never stopped.
    /// </summary>
    public static bool StopForeignGameServer(PortOwner owner, string? serverDir, out string? message)
    {
        message = null;
        if (!IsThisGameServer(owner, serverDir))
        {
            message = $"{owner.Name} (PID {owner.ProcessId}) is not this installation's server";
            return false;
        }
        try
        {
            using var process = Process.GetProcessById(owner.ProcessId);
            process.Kill(entireProcessTree: true);
            if (process.WaitForExit(10000)) return true;
            message = "it did not exit within 10 seconds";
            return false;
        }
        catch (Exception ex)
        {
            message = Failure.Describe(ex);
            return false;
        }
        finally { InvalidateStatus(); }
    }

    /// <summary>The zero value is NotRunning, which a snapshot has before any detection.</summary>
    public enum ServerStatus { NotRunning, Running, Conflict, Partial }

    public sealed class ServerSnapshot
    {
        public ServerStatus Status;
        public bool Running, Owned, GrpcOpen, HttpOpen, AuthOpen;
        /// <summary>Ports held by a process that is not this installation's server.</summary>
        public List<PortOwner> Conflicts = new();

        public string Describe() => Status switch
        {
            ServerStatus.Running => Owned ? "running (this installation)" : "running (owner unknown)",
            ServerStatus.Conflict => string.Join("; ", Conflicts.Select(c => c.Describe())),
            ServerStatus.Partial => "only part of the ports is open",
            _ => "not running",
        };
    }

    /// <summary>A process that holds one of the server ports.</summary>
    public sealed class PortOwner
    {
        // Name parts of common VPN and proxy programs, which often hold ports such as 8080.
        private static readonly string[] VpnNames =
            { "vpn", "wireguard", "tailscale", "zerotier", "clash", "v2ray", "xray", "sing-box", "shadowsocks", "proxifier", "psiphon", "hiddify", "nekoray" };

        public int Port;
        public string Name = "";
        public int ProcessId;

        public string Describe() => $"port {Port} is used by {Name} (PID {ProcessId})";

        /// <summary>What kind of program this is, when its name tells; otherwise null.</summary>
        public string? Kind() => VpnNames.Any(part => Name.Contains(part, StringComparison.OrdinalIgnoreCase)) ? "a VPN or proxy program" : null;
    }

    /// <summary>A port set for the server; Changed is false when no new set was found.</summary>
    public sealed class FreePorts
    {
        public bool Changed;
        public int Grpc, Http, Auth;

        public string Describe() => $"ports {Grpc} (gRPC), {Http} (CDN) and {Auth} (auth)";
    }
}
