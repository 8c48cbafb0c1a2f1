using System.Net;
using System.Net.Sockets;
using CageSetup.WinUI.Core;
using Xunit;

// GameFiles and the profile cache are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CageSetup.Tests;

/// <summary>
/// A fresh program folder for one test: GameFiles.BaseDir follows AppContext.BaseDirectory, so
/// every path the program computes lands under it; the profile cache is dropped on the way in and out.
/// </summary>
public sealed class TempRoot : IDisposable
{
    private readonly object? _previous = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cage-test-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

    public TempRoot()
    {
        Directory.CreateDirectory(Dir);
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Dir);
        ProfileRuntime.Invalidate();
    }

    /// <summary>Writes a file under the root, creating its folder.</summary>
    public string Put(string relative, string contents = "")
    {
        string path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
        return path;
    }

    /// <summary>
    /// Places the stand-in server (stubs/server) as the server folder's wizard.exe beside a bin
    /// folder and gives it three free ports.
    /// </summary>
    public int[] PlaceServer()
    {
        CopyExecutable(Stub("server", "wizard.py"), GameFiles.ServerExe);
        Directory.CreateDirectory(Path.Combine(GameFiles.ServerDir, "bin"));
        return UseFreePorts();
    }

    /// <summary>Gives the server three free ports; without a profile they are kept in memory only.</summary>
    public static int[] UseFreePorts()
    {
        var ports = FreePorts(3);
        Assert.True(ServerRun.SetPorts(ports[0], ports[1], ports[2]));
        return ports;
    }

    /// <summary>
    /// A path under the repository's stubs folder (the stand-ins), found above the test assembly:
    /// not above AppContext.BaseDirectory, which a TempRoot moves.
    /// </summary>
    public static string Stub(params string[] parts)
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TempRoot).Assembly.Location)!);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine([dir.FullName, "stubs", .. parts]);
    }

    /// <summary>Copies a stand-in to target as a file that runs, creating its folder.</summary>
    public static void CopyExecutable(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Loopback ports nothing listens on, held together while chosen so they differ.</summary>
    public static int[] FreePorts(int count)
    {
        var probes = Enumerable.Range(0, count).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
        probes.ForEach(probe => probe.Start());
        var ports = probes.Select(probe => ((IPEndPoint)probe.LocalEndpoint).Port).ToArray();
        probes.ForEach(probe => probe.Stop());
        return ports;
    }

    public void Dispose()
    {
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", _previous);
        ProfileRuntime.Invalidate();
        // Other tests see the default ports again.
        ServerRun.ApplyProfile(null);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>A test class whose calls report into one list of lines, which a test may read.</summary>
public abstract class ReportingTests
{
    protected readonly List<string> Lines = new();

    /// <summary>Collects a reported line; the program may report from any thread.</summary>
    protected void Report(double percent, string message)
    {
        lock (Lines) Lines.Add(message);
    }
}
