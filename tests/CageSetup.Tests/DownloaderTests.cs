using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

/// <summary>Downloads, unpacks and tool runs, called as GameInstall, Toolchain and SaveData call
/// them, against a file server on 127.0.0.1.</summary>
public class DownloaderTests : ReportingTests
{
    [Fact]
    public async Task SmallFile_IsVerifiedAndMovedIntoPlace_ResumedByRange_AndNeverLeftWrong()
    {
        using var root = new TempRoot();
        byte[] data = RandomNumberGenerator.GetBytes(100_000);
        using var server = new FileServer(data);
        string sha1 = Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

        // as GetMasterData calls it: size and SHA-1 known, the folder not there yet
        string master = Path.Combine(root.Dir, "server", "assets", "master.bin");
        await Downloader.SendDownloadAsync(server.Url, master, "Master data", data.Length, sha1, "", 6, Report, default);
        Assert.Equal(data, File.ReadAllBytes(master));
        Assert.False(File.Exists(master + ".part"));

        // a destination that meets the expectations is not fetched again
        long served = server.Served;
        await Downloader.SendDownloadAsync(server.Url, master, "Master data", data.Length, sha1, "", 6, Report, default);
        Assert.Equal(served, server.Served);

        // as GetLunarScript calls it, nothing known: a .part holding the first 40000 bytes is
        // finished by a range request for the rest
        string script = Path.Combine(root.Dir, "scripts", "patch.py");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllBytes(script + ".part", data[..40_000]);
        served = server.Served;
        await Downloader.SendDownloadAsync(server.Url, script, "script", 0, "", "", 3, Report, default);
        Assert.Equal(data, File.ReadAllBytes(script));
        Assert.Equal(data.Length - 40_000, server.Served - served);

        // a wrong checksum and a missing file are reported, not thrown, and leave no file behind
        string wrong = Path.Combine(root.Dir, "downloads", "wrong.zip");
        await Downloader.SendDownloadAsync(server.Url, wrong, "Server binaries", 0, "", new string('0', 64), 6, Report, default);
        await Downloader.SendDownloadAsync(server.Url + ".missing", wrong, "Server binaries", 0, "", "", 1, Report, default);
        Assert.False(File.Exists(wrong));
        Assert.False(File.Exists(wrong + ".part"));
        Assert.Contains(Lines, line => line.Contains("discarded"));
        Assert.Contains(Lines, line => line.Contains("404"));
    }

    [Fact]
    public async Task LargeFile_GoesSegmented_AndResumesFromItsPartAfterACutOff()
    {
        using var root = new TempRoot();
        byte[] data = RandomNumberGenerator.GetBytes((int)SegmentedDownload.ThresholdBytes + 8 * 1024 * 1024);
        using var server = new FileServer(data) { HoldFrom = data.Length / 2 };
        string sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        string archive = Path.Combine(root.Dir, "downloads", "jdk17.zip");

        // the second half is held back, and the download is cut off once the first half arrived
        using var cut = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Downloader.SendDownloadAsync(
            server.Url, archive, "Java JDK 17", data.Length, "", sha256, 6,
            (percent, message) => { if (percent >= 50) cut.Cancel(); }, cut.Token));
        Assert.False(File.Exists(archive));
        Assert.True(File.Exists(archive + ".part.state"));
        Assert.True(server.RangeRequests > 2);

        // a second server, so no request of the cut-off run can arrive late and be counted
        using var resumed = new FileServer(data);
        await Downloader.SendDownloadAsync(resumed.Url, archive, "Java JDK 17", data.Length, "", sha256, 6, Report, default);
        Assert.Equal(data, File.ReadAllBytes(archive));
        // only the second half is fetched, after a one-byte range probe
        Assert.Equal(data.Length / 2 + 1, resumed.Served);
        Assert.Equal(new[] { archive }, Directory.GetFiles(Path.GetDirectoryName(archive)!));
    }

    [Fact]
    public async Task ArchiveMetadataThatNeverAnswers_OnlySkipsTheMirrors()
    {
        using var root = new TempRoot();
        // A proxy that takes every connection and never answers: the range probes and the
        // metadata request each run into their own deadline, and the caller cancelled nothing.
        var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var held = new List<TcpClient>();
        _ = Task.Run(async () =>
        {
            try { while (true) { var client = await proxy.AcceptTcpClientAsync(); lock (held) held.Add(client); } }
            catch { }
        });
        IWebProxy previous = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}");
        try
        {
            string part = Path.Combine(root.Dir, "downloads", "resource_dump_android.7z.part");
            Assert.False(await SegmentedDownload.TryDownloadAsync("https://archive.org/download/item/dump.7z", part, "Game assets",
                64L << 20, Report, default, SegmentedDownload.DefaultChunkSize, TimeSpan.FromSeconds(1)));
        }
        finally
        {
            HttpClient.DefaultProxy = previous;
            proxy.Stop();
            lock (held) held.ForEach(client => client.Dispose());
        }
    }

    [Fact]
    public async Task SevenZip_ExtractsWithItsFolders_IntoAnExistingTree_AndABrokenOneFails()
    {
        using var root = new TempRoot();
        string fixture = Path.Combine(Path.GetDirectoryName(typeof(DownloaderTests).Assembly.Location)!, "Data", "tree.7z");
        root.Put(Path.Combine("assets", "top.txt"), "old");
        root.Put(Path.Combine("assets", "keep.txt"), "kept");
        string assets = Path.Combine(root.Dir, "assets");

        await Downloader.Extract7zAsync(fixture, assets, "Extracting game assets", Report, default);
        Assert.Equal("top level\n", File.ReadAllText(Path.Combine(assets, "top.txt")));
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(assets, "a", "one.txt")));
        Assert.Equal("two in b\n", File.ReadAllText(Path.Combine(assets, "a", "b", "two.txt")));
        Assert.True(Directory.Exists(Path.Combine(assets, "empty")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(assets, "keep.txt")));

        // a save restored from a broken .7z carries the reason as its problem
        string broken = root.Put("broken.7z");
        File.WriteAllBytes(broken, File.ReadAllBytes(fixture)[..120]);
        var save = await SaveData.InspectAsync(broken, Report, default);
        Assert.Contains("could not be extracted", save.Problem);
    }

    [Fact]
    public async Task Tool_ThatFails_ThrowsWithItsLastOutput_AndOneThatHangsIsStopped()
    {
        using var root = new TempRoot();
        string script = root.Put("patch.py",
            "import sys\nprint('reading ' + sys.argv[1])\nprint('bad header', file=sys.stderr)\nsys.exit(3)\n");

        // as PatchMasterData calls it: a path with a space and a non-ASCII letter stays one argument
        var failed = await Assert.ThrowsAnyAsync<Exception>(() => Downloader.InvokeToolAsync("python3",
            new[] { "-X", "utf8", script, "in é.bin" }, "Patching the master data", Report, 60, default));
        Assert.Contains("exit code 3", failed.Message);
        Assert.Contains("bad header", failed.Message);
        Assert.Contains("reading in é.bin", Lines);

        var clock = Stopwatch.StartNew();
        await Assert.ThrowsAsync<TimeoutException>(() => Downloader.InvokeToolAsync("python3",
            new[] { "-c", "import time; time.sleep(30)" }, "Hanging", Report, 1, default));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void LogTail_DropsThePartialFirstLine_AndKeepsTheLastLines()
    {
        using var root = new TempRoot();
        string log = root.Put("cage.log", "first line\nsecond\nthird\nfourth\n");
        Assert.Equal(new[] { "third", "fourth" }, Downloader.LastLogLines(log, 2, 1000));
        // the last 16 bytes start inside "second"
        Assert.Equal(new[] { "third", "fourth" }, Downloader.LastLogLines(log, 10, 16));
        Assert.Empty(Downloader.LastLogLines(log + ".missing", 10, 1000));
    }

    /// <summary>Serves one file at /file.bin, honouring a byte range, and counts what it sent.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly byte[] _data;
        private long _served;
        private int _ranges;

        public FileServer(byte[] data)
        {
            _data = data;
            int port = TempRoot.FreePorts(1)[0];
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Url = $"http://127.0.0.1:{port}/file.bin";
            _ = Task.Run(LoopAsync);
        }

        public string Url { get; }
        public long Served => Interlocked.Read(ref _served);
        public int RangeRequests => Volatile.Read(ref _ranges);
        /// <summary>Range requests from this offset on are held until the server closes, and never served.</summary>
        public long HoldFrom { get; init; } = long.MaxValue;

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (context.Request.Url!.AbsolutePath != "/file.bin")
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }
                long start = 0, end = _data.Length - 1;
                string? range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range[6..].Split('-');
                    start = long.Parse(bounds[0]);
                    if (bounds[1].Length > 0) end = Math.Min(end, long.Parse(bounds[1]));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {start}-{end}/{_data.Length}");
                    Interlocked.Increment(ref _ranges);
                    if (start >= HoldFrom)
                    {
                        while (_listener.IsListening) Thread.Sleep(20);
                        response.Abort();
                        return;
                    }
                }
                // counted before the client can have it all, so a test never reads a stale count
                Interlocked.Add(ref _served, end - start + 1);
                response.ContentLength64 = end - start + 1;
                response.OutputStream.Write(_data, (int)start, (int)(end - start + 1));
                response.Close();
            }
            catch
            {
                response.Abort();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
