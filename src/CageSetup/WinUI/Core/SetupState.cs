using System;
using System.IO;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Records which install steps finished in earlier runs, so the list shows prior progress instead of
/// everything as pending.
/// </summary>
public static class SetupState
{
    // One marker per finished step, under the state folder.
    public static string DonePath(int step)
    {
        // For example, step 3 maps to Root\state\step3.done.
        return Path.Combine(GameFiles.Root, "state", "step" + step + ".done");
    }

    /// <summary>
    /// True when the step's marker exists and is not empty. For step 3 the marker must also name the
    /// current data folder.
    /// </summary>
    public static bool IsDone(int step)
    {
        string path = DonePath(step);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0)
            {
                return false;
            }
            if (step == 3)
            {
                // Step 3 is the avatar: the line under the timestamp is the data folder it was made for, so a
                // different data folder counts as not done.
                string[] lines = File.ReadAllLines(path);
                // The marker has the timestamp on line 0 and the data folder on line 1. A missing
                // or blank second line means not done.
                string saved = lines.Length > 1 ? lines[1].Trim() : string.Empty;
                if (saved.Length == 0)
                {
                    return false;
                }
                // Trailing separators are trimmed on both sides and case is ignored, so "D:\Data\"
                // matches "d:\data".
                return string.Equals(saved.TrimEnd(Path.DirectorySeparatorChar), GameFiles.DataRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }
        catch
        {
            // A marker that cannot be read counts as not done, so the step runs again rather than
            // being skipped.
            return false;
        }
    }

    /// <summary>The step just finished. False when the file could not be written - the caller must say so,
    /// since a step that did its work but cannot be remembered would silently redo itself next run.</summary>
    public static bool MarkDone(int step)
    {
        string path = DonePath(step);
        string tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only step 3 records its data folder; every other marker gets an empty second line.
            string saved = step == 3 ? GameFiles.DataRoot : string.Empty;
            // The text goes to a scratch file first and is moved into place with overwrite. A
            // half-written marker therefore never sits at the real path.
            File.WriteAllText(tmp, DateTime.UtcNow.ToString("o") + Environment.NewLine + saved + Environment.NewLine);
            File.Move(tmp, path, true);
            return true;
        }
        catch
        {
            // Do not leave the scratch file behind for a step that did not happen.
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Removes what an interrupted MarkDone leaves behind, its .tmp scratch files; the markers stay.
    /// </summary>
    public static void ClearScratchFiles()
    {
        try
        {
            foreach (string tmp in Directory.EnumerateFiles(Path.GetDirectoryName(DonePath(0))!, "step*.done.tmp"))
            {
                File.Delete(tmp);
            }
        }
        catch { }
    }

    public static void Clear(int step)
    {
        // Failures are swallowed, so a marker that cannot be deleted keeps the step showing as
        // done.
        try
        {
            string path = DonePath(step);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }
}
