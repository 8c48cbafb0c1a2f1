namespace CageSetup.WinUI.Core;

/// <summary>
/// Which chunks of a segmented download are already on disk. The download's workers mark chunks
/// and save the map at the same time, so every access takes the lock. The state file holds the
/// chunk size and total on its first line and one '0' or '1' a chunk on the second; a map is only
/// reused for the same chunk size and total, so a file that changed size starts over.
/// </summary>
internal sealed class ChunkMap
{
    private readonly object _gate = new();
    private readonly bool[] _done;
    private long _doneBytes;

    private ChunkMap(long chunkSize, long totalBytes, bool loaded)
    {
        ChunkSize = chunkSize;
        TotalBytes = totalBytes;
        Loaded = loaded;
        Count = (int)((totalBytes + chunkSize - 1) / chunkSize);
        _done = new bool[Count];
    }

    /// <summary>The saved map of this file, or an empty one that is not Loaded when the state file
    /// is missing, unreadable, or was written for another chunk size or total. Never throws.</summary>
    public static ChunkMap Load(string statePath, long chunkSize, long totalBytes)
    {
        try
        {
            string[] lines = File.ReadAllLines(statePath);
            var map = new ChunkMap(chunkSize, totalBytes, loaded: true);
            if (lines.Length < 2 || lines[0] != Header(chunkSize, totalBytes) || lines[1].Length != map.Count)
                return Empty(chunkSize, totalBytes);
            for (int index = 0; index < map.Count; index++)
            {
                if (lines[1][index] == '1') map.MarkDone(index);
                else if (lines[1][index] != '0') return Empty(chunkSize, totalBytes);
            }
            return map;
        }
        catch
        {
            return Empty(chunkSize, totalBytes);
        }
    }

    public static ChunkMap Empty(long chunkSize, long totalBytes) => new(chunkSize, totalBytes, loaded: false);

    /// <summary>Whether the map came from a state file written for this chunk size and total.</summary>
    public bool Loaded { get; }
    public long ChunkSize { get; }
    public long TotalBytes { get; }
    public int Count { get; }

    /// <summary>The sum of the lengths of the chunks marked done.</summary>
    public long DoneBytes
    {
        get { lock (_gate) return _doneBytes; }
    }

    public bool IsDone(int index)
    {
        lock (_gate) return _done[index];
    }

    /// <summary>The chunk size, except for a shorter last chunk.</summary>
    public long LengthOf(int index) => Math.Min(ChunkSize, TotalBytes - index * ChunkSize);

    public void MarkDone(int index)
    {
        lock (_gate)
        {
            if (_done[index]) return;
            _done[index] = true;
            _doneBytes += LengthOf(index);
        }
    }

    /// <summary>Marks done every chunk that lies wholly inside a finished prefix of the file.</summary>
    public void SeedPrefix(long bytes)
    {
        for (int index = 0; index < Count && index * ChunkSize + LengthOf(index) <= bytes; index++)
            MarkDone(index);
    }

    /// <summary>Writes the map through a sibling file and a replacing move. It runs in the
    /// download's finally block, so a failed write is dropped rather than thrown over the real
    /// error; the chunks it would have recorded are fetched again.</summary>
    public void Save(string statePath)
    {
        lock (_gate)
        {
            try
            {
                GameInstall.WriteAtomic(statePath, Header(ChunkSize, TotalBytes) + "\n"
                    + string.Concat(_done.Select(done => done ? '1' : '0')) + "\n");
            }
            catch { }
        }
    }

    private static string Header(long chunkSize, long totalBytes) => chunkSize + " " + totalBytes;
}
