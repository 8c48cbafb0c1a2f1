using System;
using System.IO;
using CageSetup.WinUI.Core;

namespace CageSetup.WinUI.Core;

/// <summary>The agent's own activity, written next to the launcher.</summary>
/// <remarks>
/// <para>
/// The agent is a process with no window. Its output has nowhere to go,
/// and a failure inside it would otherwise be invisible: it would look
/// exactly as if the agent had never run. This file keeps that record.
/// </para>
/// <para>
/// It is best-effort and never throws. A logging failure must not be what
/// turns a working launch into a broken one.
/// </para>
/// </remarks>
public static class AgentLog
{
    /// <summary>
    /// One lock for every caller across all program roots, so two threads never interleave a line
    /// or race the roll.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>The file, next to the launcher it is written from.</summary>
    public static string PathFor(string programRoot)
    {
        return System.IO.Path.Combine(programRoot, "agent.log");
    }

    /// <summary>Appends one line; rolls the previous file when it grows past <see cref="MaxBytes"/>.</summary>
    public static void Write(string programRoot, string message)
    {
        lock (Gate)
        {
            try
            {
                var path = PathFor(programRoot);
                var info = new FileInfo(path);
                // Rolls before appending: the line that crosses MaxBytes lands in the old file,
                // and only one .1 copy is ever kept.
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(
                    path,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Not reporting is the whole point of this file: never become the failure.
            }
        }
    }

    /// <summary>The size at which the log rolls to one <c>.1</c> copy.</summary>
    public const long MaxBytes = 1024 * 1024;
}
