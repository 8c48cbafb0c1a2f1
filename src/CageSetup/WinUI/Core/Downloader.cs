using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Every download, unpack and tool run of the setup goes through here, reporting as it goes. A
/// download that fails is reported and left resumable rather than thrown, because every caller
/// looks at the disk afterwards; a cancellation always throws.
/// </summary>
public static class Downloader
{
    /// <summary>One progress line; a negative percent means "no percentage".</summary>
    public delegate void ReportDelegate(double percent, string message);

    /// <summary>
    /// Brings <paramref name="url"/> to <paramref name="destination"/>. The data goes into
    /// destination + ".part", which is moved into place only once its size (when
    /// <paramref name="expectedBytes"/> is above 0) and any given hash match, so the destination
    /// is always a whole file. A .part left by a failed or cancelled pass is resumed by the next.
    /// </summary>
    public static async Task SendDownloadAsync(string url, string destination, string label, long expectedBytes,
        string sha1, string sha256, int attempts, ReportDelegate report, CancellationToken ct)
    {
        if (File.Exists(destination) && await Task.Run(() => Matches(destination, expectedBytes, sha1, sha256), ct))
        {
            report(-1, $"{label}: already downloaded");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        string part = destination + ".part";
        report(-1, $"{label}: downloading {url}");

        // Only a large file of known size is worth several connections; once the segmented path
        // declines (no ranges, or another size on the server), the later attempts go single.
        bool segmented = expectedBytes > SegmentedDownload.ThresholdBytes;
        int tries = Math.Max(1, attempts);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (!segmented || !await SegmentedDownload.TryDownloadAsync(url, part, label, expectedBytes, report, ct))
                {
                    segmented = false;
                    await FetchSingleAsync(url, part, label, expectedBytes, report, ct);
                }
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                report(-1, $"{label}: attempt {attempt} of {tries} failed: {Failure.Describe(exception)}");
                if (attempt >= tries)
                {
                    report(-1, $"{label}: not downloaded; the next try resumes what has arrived");
                    return;
                }
                // one second more for each failed attempt
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
        }

        if (sha1.Length > 0 || sha256.Length > 0) report(-1, $"{label}: checking the checksum...");
        if (!await Task.Run(() => Matches(part, expectedBytes, sha1, sha256), ct))
        {
            // A whole file that is not the one expected cannot be resumed into the right one.
            report(-1, $"{label}: the download does not match its expected size or checksum and was discarded");
            DeletePart(part);
            return;
        }
        File.Move(part, destination, overwrite: true);
        DeletePart(part);
        report(100, $"{label}: {FormatSize(new FileInfo(destination).Length)} downloaded");
    }

    /// <summary>A file meets the expectations when it is not empty, has the expected length when
    /// one is given, and the given hashes.</summary>
    private static bool Matches(string path, long expectedBytes, string sha1, string sha256)
    {
        long length = new FileInfo(path).Length;
        if (length == 0 || (expectedBytes > 0 && length != expectedBytes)) return false;
        if (sha1.Length > 0 && !HashHelper.Sha1(path).Equals(sha1, StringComparison.OrdinalIgnoreCase)) return false;
        return sha256.Length == 0 || HashHelper.Sha256(path).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Removes a part file together with the state and marker of the segmented path.</summary>
    private static void DeletePart(string part)
    {
        foreach (string path in new[] { part, part + ".state", part + ".segmented" })
        {
            SegmentedDownload.TryDelete(path);
        }
    }

    /// <summary>One connection, resuming a plain .part with a range request. A server that
    /// answers the range with the whole file starts the part over.</summary>
    private static async Task FetchSingleAsync(string url, string part, string label, long expectedBytes,
        ReportDelegate report, CancellationToken ct)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (expectedBytes > 0 && have == expectedBytes) return;
        if (expectedBytes > 0 && have > expectedBytes) have = 0;

        using HttpClient client = SegmentedDownload.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A range from the very end of the file: the part already holds all of it.
        if (have > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
            && response.Content.Headers.ContentRange?.Length == have) return;
        response.EnsureSuccessStatusCode();
        if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
        else if (response.Content.Headers.ContentRange?.From != have)
            throw new IOException($"the server answered bytes {response.Content.Headers.ContentRange} for a resume at {have}");
        long total = response.Content.Headers.ContentRange?.Length
                     ?? response.Content.Headers.ContentLength ?? expectedBytes;
        if (have > 0) report(-1, $"{label}: resuming at {FormatSize(have)}");

        long done = have;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task monitor = SegmentedDownload.MonitorAsync(report, label, () => Interlocked.Read(ref done), total, stop.Token);
        try
        {
            await using var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                                  FileAccess.Write, FileShare.Read, 1 << 16, useAsync: true);
            await using Stream body = await response.Content.ReadAsStreamAsync(ct);
            byte[] buffer = new byte[1 << 16];
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                Interlocked.Add(ref done, read);
            }
            // a body that ends short of the known size is a failed attempt, and the next resumes it
            if (expectedBytes > 0 && done < expectedBytes) throw new IOException($"the connection closed at byte {done}");
        }
        finally
        {
            stop.Cancel();
            await monitor;
        }
    }

    /// <summary>Unpacks a zip with its folders, overwriting what is there. A missing or broken
    /// archive is reported and leaves the destination folder in place: the callers look for
    /// what they need afterwards and say what is missing.</summary>
    public static async Task ExtractZipAsync(string archive, string destination, ReportDelegate report)
    {
        Directory.CreateDirectory(destination);
        string name = Path.GetFileName(archive);
        if (!File.Exists(archive))
        {
            report(-1, $"Cannot extract {name}: the file is not there");
            return;
        }
        report(-1, $"Extracting {name}...");
        try
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(archive, destination, overwriteFiles: true));
        }
        catch (Exception exception)
        {
            report(-1, $"Cannot extract {name}: {Failure.Describe(exception)}");
        }
    }

    /// <summary>Unpacks a .7z with its folders into <paramref name="destination"/>, overwriting
    /// what is there. The entries are streamed in order, so a solid archive is decompressed once;
    /// the cancellation is checked between entries. A failure throws with a readable message.</summary>
    public static async Task Extract7zAsync(string archive, string destination, string label, ReportDelegate report,
        CancellationToken ct)
    {
        report(-1, $"{label}: {Path.GetFileName(archive)}");
        long done = 0;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task monitor = Task.CompletedTask;
        try
        {
            await Task.Run(() =>
            {
                using var sevenZip = SevenZipArchive.Open(archive, new ReaderOptions());
                monitor = SegmentedDownload.MonitorAsync(report, label, () => Interlocked.Read(ref done), sevenZip.TotalUncompressSize, stop.Token);
                using IReader reader = sevenZip.ExtractAllEntries();
                var options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
                // SharpCompress writes only into a folder that exists
                Directory.CreateDirectory(destination);
                while (reader.MoveToNextEntry())
                {
                    ct.ThrowIfCancellationRequested();
                    reader.WriteEntryToDirectory(destination, options);
                    Interlocked.Add(ref done, reader.Entry.Size);
                }
            }, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new IOException($"{label}: {Path.GetFileName(archive)} could not be extracted ({Failure.Describe(exception)})", exception);
        }
        finally
        {
            stop.Cancel();
            await monitor;
        }
        report(100, $"{label}: {FormatSize(done)} extracted");
    }

    /// <summary>
    /// Runs a tool without a window, the arguments passed one by one and its output read as UTF-8
    /// (paths may not be ASCII); each line is reported. A non-zero exit or the timeout throws with
    /// the last lines of output, and a process still running at the end is killed with its
    /// children.
    /// </summary>
    public static async Task InvokeToolAsync(string exe, string[] args, string label, ReportDelegate report,
        int timeoutSeconds, CancellationToken ct)
    {
        report(-1, label + "...");
        var start = new ProcessStartInfo
        {
            FileName = exe, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);

        var tail = new Queue<string>();
        void OnLine(object? sender, DataReceivedEventArgs line)
        {
            if (string.IsNullOrWhiteSpace(line.Data)) return;
            lock (tail)
            {
                tail.Enqueue(line.Data);
                if (tail.Count > 5) tail.Dequeue();
            }
            report(-1, line.Data);
        }
        string LastOutput()
        {
            lock (tail) return tail.Count == 0 ? "" : ": " + string.Join(" / ", tail);
        }

        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += OnLine;
        process.ErrorDataReceived += OnLine;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        guard.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            await process.WaitForExitAsync(guard.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"{label}: no result within {timeoutSeconds} seconds{LastOutput()}");
        }
        finally
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        }
        if (process.ExitCode != 0)
            throw new Exception($"{label} failed with exit code {process.ExitCode}{LastOutput()}");
    }

    /// <summary>The last lines of a log that may still be written to, read from at most its last
    /// <paramref name="maxBytes"/>; a missing file gives none.</summary>
    public static string[] LastLogLines(string path, int maxLines, int maxBytes)
    {
        if (!File.Exists(path)) return [];
        // Sharing read, write and delete lets the logger keep appending to or replacing the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long start = Math.Max(0, stream.Length - maxBytes);
        stream.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        var lines = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        // Seeking can land mid-line (or mid-character), so the first line of a partial read is
        // dropped; the newline that ends the file leaves an empty last entry.
        if (start > 0) lines.RemoveAt(0);
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines.TakeLast(maxLines).ToArray();
    }

    /// <summary>A size as the plan states it (<see cref="ReconcilePlan"/>): binary units with one decimal, e.g. 4194304 gives "4.0 MB".</summary>
    public static string FormatSize(long bytes) => ReconcilePlan.Size(bytes);

    /// <summary>
    /// "label: 1.2 GB of 13.9 GB (8 %), 5.3 MB/s, 43:10 left". The part that is not known (a zero
    /// total or speed) is left out. The time left is a clock, which PipelineLog holds back to one
    /// line in ten seconds, so a long download does not fill the log with half-second lines.
    /// </summary>
    public static string ProgressText(string label, long current, long total, double bytesPerSecond)
    {
        var text = new StringBuilder(label).Append(": ").Append(FormatSize(current));
        if (total > 0) text.Append(" of ").Append(FormatSize(total)).Append(" (").Append(current * 100 / total).Append(" %)");
        if (bytesPerSecond > 0)
        {
            text.Append(", ").Append(FormatSize((long)bytesPerSecond)).Append("/s");
            if (total > current)
            {
                var left = TimeSpan.FromSeconds(Math.Min((total - current) / bytesPerSecond, 99 * 3600));
                text.Append(", ").Append((int)left.TotalHours > 0
                    ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
                    : $"{left.Minutes}:{left.Seconds:00}").Append(" left");
            }
        }
        return text.ToString();
    }
}
