using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CageSetup.WinUI.Core;

/// <summary>What the client build will be allowed to use, and the fact that it will not fit when memory is short.</summary>
/// <remarks>
/// <para>
/// The build's Java heap (<c>-Xmx</c>) is sized to what is free at build
/// time, but the heap is not the whole footprint: the JVM reserves page
/// tables, metaspace and thread stacks on top of it, two decompilers run in
/// turn, and Windows must be able to commit all of it from a page file. With
/// the page file full or absent the run does not slow down: Windows kills the
/// Java processes with no logged compiler error.
/// </para>
/// <para>
/// The point is not to emulate that but to refuse the attempt before it
/// happens.
/// </para>
/// </remarks>
public sealed class BuildBudget
{
    /// <summary>
    /// Memory the JVM takes beyond its heap; a commit below heap plus this is refused outright.
    /// </summary>
    private const long ReservedMb = 700;

    /// <summary>Physical RAM, in MB.</summary>
    public long RamMb { get; private set; }

    /// <summary>Memory that can be committed right now without growing any page file, in MB.</summary>
    public long CommitFreeMb { get; private set; }

    /// <summary>The heap the build will run with, in MB: what the commit floor offers, multiple of 256.</summary>
    public int HeapMb { get; private set; }

    /// <summary>Page files and the space each leaves free, in GB, as Windows reports them (empty if unknown).</summary>
    public IReadOnlyList<(string Path, double FreeGb)> PageFiles { get; private set; } = Array.Empty<(string, double)>();

    /// <summary>Memory that can be committed right now, in MB, or 0 when Windows does not say.</summary>
    public static long FreeCommitMb()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) return 0;
        // AvailPageFile is the system's remaining commit, despite its name; shifted by 20 to MB.
        return (long)status.AvailPageFile >> 20;
    }

    /// <summary>
    /// Measures now, and derives the heap from the commit that is free.
    /// </summary>
    public static BuildBudget Measure()
    {
        var budget = new BuildBudget();

        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (GlobalMemoryStatusEx(ref status))
        {
            budget.RamMb = (long)status.TotalPhys >> 20;
            // The commit left, not the free RAM, is what decides whether the
            // build can run: a full page file fails it with RAM to spare.
            budget.CommitFreeMb = (long)status.AvailPageFile >> 20;
        }

        // Whatever the commit floor leaves over, never less than 1024 and never more than 2048.
        var offered = Math.Clamp(budget.CommitFreeMb - 1024, 1024L, 2048L);
        // 256 multiple: Java rejects a heap it cannot split, never rounds it.
        budget.HeapMb = (int)(offered / 256) * 256;
        budget.PageFiles = ReadPageFiles();
        return budget;
    }

    /// <summary>Page files from the registry (the disk a write would have to grow), with the space each leaves free.</summary>
    private static List<(string Path, double FreeGb)> ReadPageFiles()
    {
        var result = new List<(string Path, double FreeGb)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            if (key?.GetValue("PagingFiles") is not string[] values) return result;
            foreach (var value in values)
            {
                // "E:\pagefile.sys 4096 8192"; a leading "?" means the system
                // manages it, which is taken as the system drive.
                var file = value.Split(' ')[0];
                if (string.IsNullOrWhiteSpace(file)) continue;
                if (file.StartsWith("?", StringComparison.Ordinal))
                    file = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "pagefile.sys");

                var drive = Path.GetPathRoot(file);
                if (string.IsNullOrEmpty(drive)) continue;
                try
                {
                    var info = new DriveInfo(drive);
                    // Reported as the drive without its trailing separator, with free space in GB
                    // (2^30 bytes).
                    if (info.IsReady) result.Add((drive.TrimEnd(Path.DirectorySeparatorChar), info.AvailableFreeSpace / 1_073_741_824.0));
                }
                catch { /* an unreadable drive is just not reported */ }
            }
        }
        catch { /* without the registry the page files are simply not shown */ }
        return result;
    }

    private string[] PageFileObstacles() =>
        PageFiles.Where(file => file.FreeGb < 2).Select(file => file.Path).ToArray();

    private string PageFileText() =>
        PageFiles.Count == 0
            ? string.Empty
            : ", page file on " + string.Join(", ", PageFiles.Select(file => file.Path + " with " + file.FreeGb.ToString("N1") + " GB free"));

    /// <summary>One line for the log, in GB.</summary>
    public string Describe() =>
        $"Build budget: {Gb(RamMb)} GB RAM, {Gb(CommitFreeMb)} GB commit free, Java heap {Gb(HeapMb)} GB{PageFileText()}.";

    /// <summary>The short line the UI prints under the result.</summary>
    public string Summary() => $"{Gb(RamMb)} GB RAM, {Gb(CommitFreeMb)} GB commit free{PageFileText()}.";

    /// <summary>The reason to give up before building, or null when the build can be attempted.</summary>
    /// <remarks>
    /// Text only, no actions: whether enlarging a page file or asking for
    /// elevation is warranted is the caller's decision.
    /// </remarks>
    public string? Problem()
    {
        var reasons = new List<string>();

        // With no reading, CommitFreeMb is 0 and the heap 1024, so this always fails: 0 against
        // 1724 MB.
        if (CommitFreeMb < HeapMb + ReservedMb)
        {
            reasons.Add($"Only {Gb(CommitFreeMb)} GB of memory can be committed right now; the client build needs about {Gb(HeapMb + ReservedMb)} GB.");
        }
        else if (CommitFreeMb < HeapMb + 2048)
        {
            // Enough for the heap, not for the JVM around it.
            var small = PageFileObstacles();
            if (small.Length > 0)
                reasons.Add($"The page file on {string.Join(", ", small)} has little room, so Windows cannot grow it while the build runs. Free a few GB there, or move the page file to {Path.GetPathRoot(GameFiles.Root)}.");
        }

        if (reasons.Count == 0) return null;

        return string.Join(Environment.NewLine + Environment.NewLine, reasons)
             + Environment.NewLine + Environment.NewLine
             + "Close MuMu and any browser first: the build decompiles the 263 MB client and the Java runtime alone can take 2 GB.";
    }

    private static string Gb(long megabytes) => (megabytes / 1024.0).ToString("N1");

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>
    /// Field order and widths must match Windows' MEMORYSTATUSEX, and Length must be set to its
    /// size before the call.
    /// </summary>
    private struct MemoryStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
