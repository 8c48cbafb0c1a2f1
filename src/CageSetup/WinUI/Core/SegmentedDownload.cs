using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace CageSetup.WinUI.Core;

// A large download moves as many small chunks through a queue, with several connections a server and
// any number of servers at once.  Failed or stalled chunks are returned to the queue and fetched again,
// so one slow route affects that chunk and not the whole pass.
internal static class SegmentedDownload
{
    internal const long ThresholdBytes = 32L * 1024 * 1024;   // files larger than this use the segmented path
    internal const long DefaultChunkSize = 4L * 1024 * 1024;  // one unit of work and retry

    // connections a server gets when there are several servers, and when the file has a single source
    private const int SlotsPerSource = 4;
    private const int SingleSourceSlots = 8;
    private const int MaxAttemptsPerChunk = 6;
    private const int BufferSize = 1 << 20;
    private const int SaveEveryChunks = 32;

    // a source is skipped for this long after its last failure: 5, 10 ... 30 s.  Its chunks go back to
    // the queue and are picked up by other sources meanwhile.
    internal static long CooldownMilliseconds(int failures)
    {
        // A failure count of zero is treated as one. For example, 1 failure gives 5 s, 3 gives 15
        // s, and 6 or more stay capped at 30 s.
        return Math.Min(30_000L, 5_000L * Math.Max(1, failures));
    }

    public static Task<bool> TryDownloadAsync(string url, string destination, string label,
                                              long totalBytes, Downloader.ReportDelegate? report,
                                              CancellationToken ct)
    {
        return TryDownloadAsync(url, destination, label, totalBytes, report, ct, DefaultChunkSize, null);
    }

    internal static async Task<bool> TryDownloadAsync(string url, string destination, string label,
                                                      long totalBytes, Downloader.ReportDelegate? report,
                                                      CancellationToken ct, long chunkSize,
                                                      TimeSpan? probeTimeout = null)
    {
        using HttpClient client = CreateClient();

        string statePath = destination + ".state";
        string segmentedMarker = destination + ".segmented";

        // the server must honour a range; if it does, that URL becomes the first source - the probe
        // costs the round-trip that establishes the total size anyway.  The probe gets three attempts
        // so that one slow answer does not send the file down the single-connection path.
        Probe? first = await ProbeWithRetriesAsync(client, url, ct, 3, probeTimeout ?? TimeSpan.FromSeconds(20));
        var sourceUris = new List<Uri>();
        if (first != null)
        {
            // A size mismatch means the expected file is not what the server now holds, and
            // resuming would mix two files.
            if (first.TotalBytes != totalBytes)
            {
                DiscardSegmentedPart(destination, statePath, segmentedMarker);
                // DiscardSegmentedPart deletes only when a state file or marker exists, so a plain
                // partial from another path is left alone.
                return false; // the file changed on the server - the caller falls back to static
            }
            sourceUris.Add(first.FinalUri);
        }

        await AddArchiveMirrorsAsync(client, url, totalBytes, sourceUris, ct);

        // The first URI for each host is kept. The probed original URL was added first, so it wins
        // over a mirror on the same host.
        var sources = sourceUris.GroupBy(uri => uri.Host, StringComparer.OrdinalIgnoreCase)
                                .Select(group => group.First()).ToList(); // one connection set a host
        // Only a server that answered a range probe can be a source, so an empty list means the
        // file cannot be fetched in ranges.
        if (sources.Count == 0)
        {
            DiscardSegmentedPart(destination, statePath, segmentedMarker);
            return false; // no ranges anywhere
        }

        var map = ChunkMap.Load(statePath, chunkSize, totalBytes);
        bool partExists = File.Exists(destination);
        long partLength = partExists ? new FileInfo(destination).Length : 0;
        if (map.Loaded)
        {
            // After SetLength, a segmented part is always exactly totalBytes long. Any other
            // length means the saved map no longer describes this file.
            if (!partExists || partLength != totalBytes)
            {
                map = ChunkMap.Empty(chunkSize, totalBytes); // either side changed - start over
                TryDelete(statePath);
            }
        }
        else if (partExists)
        {
            // Here the part came from the segmented path but its state is gone, so its contents
            // are scattered and cannot be trusted. Without a marker, the file is a plain
            // sequential partial, and its length is a valid finished prefix.
            if (File.Exists(segmentedMarker))
            {
                TryDelete(destination);
                TryDelete(segmentedMarker);
            }
            else if (partLength > 0 && partLength < totalBytes)
            {
                map.SeedPrefix(partLength);
            }
            else
            {
                TryDelete(destination);
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
        using var file = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.Write,
                                        FileShare.Read, BufferSize,
                                        FileOptions.RandomAccess | FileOptions.Asynchronous);
        // Preallocating the file lets any worker write at any offset. It also truncates a file
        // that is too long.
        file.SetLength(totalBytes);
        // The marker goes down before any chunk is written. A later run that finds the marker but
        // no loaded state cannot tell which ranges hold data, so it deletes the part file.
        try { File.WriteAllText(segmentedMarker, "cage-segmented-1"); } catch { }
        map.Save(statePath);

        // connections a server, and chunks already finished count as progress from the start
        int slotsPerSource = sources.Count > 1 ? SlotsPerSource : SingleSourceSlots;
        var states = sources.Select(uri => new Source(uri, slotsPerSource)).ToList();
        // For example, three servers give 3 × 4 = 12 workers, and a single server gets 8.
        int workerCount = states.Count * slotsPerSource;

        long downloaded = map.DoneBytes;
        int nextChunk = -1;
        var retries = new System.Collections.Concurrent.ConcurrentQueue<int>();
        var attempts = new int[map.Count];
        long ReadProgress() => Interlocked.Read(ref downloaded);
        int NextQueued()
        {
            if (retries.TryDequeue(out int index)) return index;
            int candidate = Interlocked.Increment(ref nextChunk);
            return candidate < map.Count ? candidate : -1;
        }

        report?.Invoke(-1, $"{label}: {sources.Count} server(s), {workerCount} connections, " +
            $"{Downloader.FormatSize(map.ChunkSize)} chunks");
        if (map.DoneBytes > 0) report?.Invoke(-1, label + ": resuming at " + Downloader.FormatSize(map.DoneBytes));

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        object failureGate = new();
        Exception? failure = null;

        async Task Worker(int workerIndex)
        {
            byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                // open the connections 75 ms apart rather than all at once
                if (workerIndex > 0) await Task.Delay(workerIndex * 75, linked.Token);

                while (true)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    int index = NextQueued();
                    if (index < 0)
                    {
                        // The download counter starts at DoneBytes and grows only by finished
                        // chunk lengths. A worker therefore leaves only when every chunk is done;
                        // until then it keeps waiting for retries.
                        if (Interlocked.Read(ref downloaded) >= map.TotalBytes) break;
                        // chunks still held by other workers may fail and come back to the queue
                        await Task.Delay(200, linked.Token);
                        continue;
                    }
                    // Chunks restored from the state file or seeded from a prefix are skipped
                    // without a request.
                    if (map.IsDone(index)) continue;

                    long length = map.LengthOf(index);
                    long start = index * map.ChunkSize;
                    long end = start + length - 1;
                    // The timer starts before a source is picked, so the measured speed includes
                    // any wait for a slot.
                    long startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                    Source source = await PickSourceAsync(states, linked.Token);
                    try
                    {
                        await FetchChunkAsync(client, source.Uri, file, start, end, length, totalBytes,
                                              buffer, linked.Token);
                        double seconds = (System.Diagnostics.Stopwatch.GetTimestamp() - startedTicks)
                                         / (double)System.Diagnostics.Stopwatch.Frequency;
                        double bytesPerSecond = seconds > 0 ? length / seconds : 0;
                        // This is a moving average weighted 0.7 old and 0.3 new. Starting from 1.5
                        // MB/s, a chunk at 3 MB/s gives 1.5 × 0.7 + 3 × 0.3 = 1.95 MB/s.
                        source.Ewma = source.Ewma * 0.7 + bytesPerSecond * 0.3;
                        source.Failures = 0;
                        map.MarkDone(index);
                        Interlocked.Add(ref downloaded, length);
                        // Only every 32nd index triggers a save, which bounds state-file writes.
                        // An interruption can lose the record of up to about 31 finished chunks,
                        // and those are fetched again.
                        if (index % SaveEveryChunks == 0) map.Save(statePath);
                    }
                    catch (OperationCanceledException) when (linked.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        source.Failures++;
                        source.CooldownUntil = Environment.TickCount64 + CooldownMilliseconds(source.Failures);
                        // Attempts are counted per chunk across all sources. The sixth failure of
                        // one chunk ends the whole pass.
                        int count = Interlocked.Increment(ref attempts[index]);
                        if (count >= MaxAttemptsPerChunk)
                            throw new Exception($"chunk {index} failed {count} times: {ex.Message}", ex);
                        retries.Enqueue(index);
                    }
                    finally
                    {
                        // The slot was taken in PickSourceAsync and is released here on success
                        // and on failure alike. Without this, each failed chunk would permanently
                        // shrink the source's connection count.
                        source.Slots.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is kept. Firing the linked token stops the other workers,
                // and their cancellations must not hide the real cause.
                lock (failureGate) failure ??= ex;
                linked.Cancel();
                throw;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        Task monitor = MonitorAsync(report, label, ReadProgress, totalBytes, linked.Token);
        try
        {
            var workers = Enumerable.Range(0, workerCount)
                                    .Select(index => Task.Run(() => Worker(index), linked.Token)).ToArray();
            try
            {
                await Task.WhenAll(workers);
            }
            // a failure inside a worker surfaces as cancellation in the others once the linked source is fired
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Rethrowing the stored failure gives the caller the worker's error instead of a
                // cancellation it never requested.
                if (failure != null && !ct.IsCancellationRequested) throw failure;
                throw;
            }
        }
        finally
        {
            linked.Cancel();
            try { await monitor; } catch { }
            // This save also runs on failure and cancellation, so a resumed run starts from every
            // chunk that completed.
            map.Save(statePath); // every finished chunk is durable before the caller sees the file
        }

        // The workers can all finish while the caller cancels. The caller's cancellation still
        // wins over success.
        ct.ThrowIfCancellationRequested();
        return true;
    }

    internal static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 32,                 // no cap below the per-source connection count
            ConnectTimeout = TimeSpan.FromSeconds(30),    // still no response timeout - a chunk read can
            AutomaticDecompression = DecompressionMethods.None, // stall; cancellation is the backstop
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        // This whole-request limit only has to exceed the longest run. Individual chunks and
        // probes carry their own tighter deadlines.
        return new HttpClient(handler) { Timeout = TimeSpan.FromHours(10) };
    }

    static async Task<Source> PickSourceAsync(List<Source> sources, CancellationToken ct)
    {
        // The two-minute limit counts from the first poll that found no usable source. A success
        // returns at once and ends the wait.
        long noSourceSince = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            long now = Environment.TickCount64;
            Source? best = null;
            double bestSpeed = double.NegativeInfinity;
            foreach (Source candidate in sources)
            {
                if (candidate.CooldownUntil > now) continue;
                if (candidate.Slots.CurrentCount == 0) continue;
                if (candidate.Ewma > bestSpeed) { bestSpeed = candidate.Ewma; best = candidate; }
            }
            // Another worker can take the last slot between the CurrentCount check and this call.
            // WaitAsync(0) then returns false instead of blocking, and the loop polls again.
            if (best != null && await best.Slots.WaitAsync(0, ct)) return best;
            // poll again shortly; if nothing has opened a source for two minutes the pass has no path left
            if (noSourceSince == 0) noSourceSince = now;
            else if (now - noSourceSince > 120_000) throw new Exception("no server is answering for this file");
            await Task.Delay(200, ct);
        }
    }

    // one GET with a byte range; a response that is not 206 is fatal for this source (403 / 429 / 5xx)
    internal static async Task FetchChunkAsync(HttpClient client, Uri source, FileStream file,
                                               long start, long end, long length, long totalBytes,
                                               byte[] buffer, CancellationToken ct)
    {
        // a connection that stalls mid-chunk holds a slot but moves nothing.  Size the deadline to the
        // chunk at roughly 64 KB/s, between 30 seconds and two minutes.
        int timeoutSeconds = (int)Math.Min(120, Math.Max(30, length / (64L * 1024)));
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        guard.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            request.Headers.Range = new RangeHeaderValue(start, end);

            using HttpResponseMessage response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, guard.Token);
            if (response.StatusCode != HttpStatusCode.PartialContent)
                throw new Exception($"HTTP {(int)response.StatusCode} for bytes {start}-{end}");
            // The final chunk can be shorter than the chunk size, so the server's reported end is
            // compared against the clamped end.
            long expectedEnd = Math.Min(end, totalBytes - 1);
            var partRange = response.Content.Headers.ContentRange;
            if (partRange is null
                || !string.Equals(partRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase)
                || partRange.From != start || partRange.To != expectedEnd || partRange.Length != totalBytes)
            {
                throw new IOException($"Content-Range {partRange?.ToString() ?? "(missing)"} received "
                    + $"for bytes {start}-{end}/{totalBytes}");
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(guard.Token);
            long position = start;
            while (position <= end)
            {
                int want = (int)Math.Min(buffer.Length, end - position + 1);
                int read = await stream.ReadAsync(buffer.AsMemory(0, want), guard.Token);
                // A read of zero before the range is complete means the body ended early. Throwing
                // makes the chunk go back to the queue instead of being marked done with a gap.
                if (read <= 0) throw new IOException($"the connection closed at byte {position}");
                await RandomAccess.WriteAsync(file.SafeFileHandle, buffer.AsMemory(0, read), position, guard.Token);
                position += read;
            }
            // Writes go through RandomAccess at explicit offsets, so parallel workers never share
            // a file position.
            if (position - start != length) throw new IOException($"short read for bytes {start}-{end}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // the guard above, not the pass - report it as a source failure so the chunk is retried
            throw new IOException($"no answer for bytes {start}-{end} within {timeoutSeconds} seconds");
        }
    }

    // a source's answer to "what are you": where its file lives, and how big it is
    sealed class Probe
    {
        public Probe(Uri finalUri, long totalBytes)
        {
            FinalUri = finalUri;
            TotalBytes = totalBytes;
        }

        public Uri FinalUri { get; }
        public long TotalBytes { get; }
    }

    // one server: its connection slots, measured speed and failure cooldown
    sealed class Source
    {
        private const double InitialSpeed = 1.5 * 1024 * 1024;

        public Source(Uri uri, int slots)
        {
            Uri = uri;
            Slots = new SemaphoreSlim(slots, slots);
            Ewma = InitialSpeed;
        }

        public Uri Uri { get; }
        public SemaphoreSlim Slots { get; }
        public double Ewma { get; set; }
        public long CooldownUntil { get; set; }
        public int Failures { get; set; }
    }

    static async Task<Probe?> ProbeWithRetriesAsync(HttpClient client, string url, CancellationToken ct,
                                                    int attempts, TimeSpan timeout)
    {
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var probe = await ProbeAsync(client, url, ct, timeout);
                if (probe != null) return probe;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // slow or refused - back off below and ask again
            }
            // The backoff grows by one second per attempt. With three attempts, the waits are 1 s
            // and then 2 s.
            if (attempt < attempts)
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
        }
        return null;
    }

    static async Task<Probe?> ProbeAsync(HttpClient client, string url, CancellationToken ct, TimeSpan timeout)
    {
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        guard.CancelAfter(timeout);

        // only a 206 with a Content-Range length counts; an echoed Accept-Ranges is not trusted
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A one-byte range keeps the probe cheap while still forcing the server to show whether it
        // honours ranges and what the full size is.
        request.Headers.Range = new RangeHeaderValue(0, 0);

        using HttpResponseMessage response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, guard.Token);
        if (response.StatusCode != HttpStatusCode.PartialContent) return null;

        long? total = response.Content.Headers.ContentRange?.Length;
        if (total is null) return null;
        // The request message seen on the response reflects redirects, so chunks go straight to
        // the final location.
        return new Probe(response.RequestMessage?.RequestUri ?? new Uri(url), total.Value);
    }

    // An archive.org file is looked up in its item's metadata; each advertised storage host must then
    // answer a range request on that same path with the same size before it becomes a source.
    static async Task AddArchiveMirrorsAsync(HttpClient client, string url, long totalBytes,
                                             List<Uri> sources, CancellationToken ct)
    {
        try
        {
            var uri = new Uri(url);
            if (!uri.Host.Equals("archive.org", StringComparison.OrdinalIgnoreCase)) return;

            var segments = uri.AbsolutePath.Trim('/').Split('/');
            // The path expected is /download/identifier/.../file. The identifier is the second
            // segment, and the file is the path after it, subfolders included.
            if (segments.Length < 3 || !segments[0].Equals("download", StringComparison.OrdinalIgnoreCase)) return;
            string identifier = Uri.UnescapeDataString(segments[1]);
            string[] file = segments[2..].Select(Uri.UnescapeDataString).ToArray();

            using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
            guard.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await client.GetAsync($"https://archive.org/metadata/{identifier}", guard.Token);
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync(guard.Token);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            string? directory = root.TryGetProperty("dir", out var dirValue) ? dirValue.GetString() : null;
            if (string.IsNullOrEmpty(directory)) return;

            foreach (string name in new[] { "d1", "d2", "server" })
            {
                if (!root.TryGetProperty(name, out var storage)) continue;
                string? host = storage.ValueKind == JsonValueKind.String ? storage.GetString() : null;
                if (string.IsNullOrEmpty(host)) continue;
                // Each part of the file's path is escaped again because it was unescaped from the path above.
                var candidate = new Uri($"https://{host}{directory.TrimEnd('/')}/{string.Join('/', file.Select(Uri.EscapeDataString))}");
                try
                {
                    var probe = await ProbeAsync(client, candidate.ToString(), ct, TimeSpan.FromSeconds(20));
                    // A mirror becomes a source only if its size matches, so chunks from different
                    // copies cannot mix.
                    if (probe != null && probe.TotalBytes == totalBytes) sources.Add(candidate);
                }
                // Only the caller's cancel stops the download; a probe's own deadline skips the mirror.
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
            }
        }
        // Only the caller's cancel stops the download; the metadata's own deadline skips the mirrors.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
    }

    // a progress line every half second, with the speed over the recent window
    internal static async Task MonitorAsync(Downloader.ReportDelegate? report, string label,
                                   Func<long> readProgress, long totalBytes, CancellationToken ct)
    {
        var meter = new SpeedMeter(windowSeconds: 10);
        meter.Reset(readProgress());
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(500, ct); }
            catch (OperationCanceledException) { break; }
            long current = readProgress();
            meter.Add(current);
            // Progress is reported as -1 when the total size is zero, which avoids dividing by
            // zero.
            report?.Invoke(totalBytes > 0 ? current * 100.0 / totalBytes : -1,
                           Downloader.ProgressText(label, current, totalBytes, meter.Speed));
        }
    }

    static void DiscardSegmentedPart(string destination, string statePath, string markerPath)
    {
        // only a part left by the segmented path is removed, together with its state and marker;
        // a plain partial download without them stays
        if (!File.Exists(statePath) && !File.Exists(markerPath)) return;
        File.Delete(destination);
        File.Delete(statePath);
        File.Delete(markerPath);
    }

    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
