using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CageSetup.WinUI.Core;

/// <summary>
/// state/options.ini under the game files' root.
/// </summary>
public static class Options
{
    /// <summary>
    /// This is recomputed on each access, so it follows GameFiles.Root if that changes.
    /// </summary>
    private static string FilePath =>
        Path.Combine(GameFiles.Root, "state", "options.ini");
    private static readonly object WriteGate = new();

    /// <summary>
    /// The frame rate. When a profile is loaded its recorded value is used;
    /// otherwise the ini's.
    /// </summary>
    public static int Fps
    {
        get
        {
            // A loaded profile's value overrides the ini, and the ini is then never read for this
            // key.
            var recorded = ProfileRuntime.Current?.Client.Fps;
            return NormalizeFps(recorded ?? ReadInt("fps", 60));
        }

        set
        {
            // Both the ini and the loaded profile receive the normalized value, never the raw one.
            var normalized = NormalizeFps(value);
            Write("fps", normalized.ToString(CultureInfo.InvariantCulture));
            ProfileRuntime.SetClientOptions(fps: normalized);
        }
    }

    /// <summary>
    /// The render size, read the same way as <see cref="Fps"/>. Below 60 fps
    /// it is always 0.
    /// </summary>
    public static int RenderSize
    {
        get
        {
            var recorded = ProfileRuntime.Current?.Client.RenderSize;
            var render = NormalizeRender(recorded ?? ReadInt("render_size", 0));
            // Render size is tied to 60 fps. At 30 fps it reads 0 whatever is stored.
            return Fps < 60 ? 0 : render;
        }

        set
        {
            var normalized = NormalizeRender(value);
            Write("render_size", normalized.ToString(CultureInfo.InvariantCulture));
            ProfileRuntime.SetClientOptions(renderSize: normalized);
        }
    }

    /// <summary>
    /// Only 30 and 60 exist. For example, 59 becomes 30 and 144 becomes 60.
    /// </summary>
    internal static int NormalizeFps(int value) => value >= 60 ? 60 : 30;
    /// <summary>
    /// Valid range is 0 to 3. Anything outside it, such as -1 or 4, falls back to 0.
    /// </summary>
    internal static int NormalizeRender(int value) => value is < 0 or > 3 ? 0 : value;

    private static int ReadInt(string key, int fallback)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return fallback;
            }

            // The first line whose trimmed key matches wins. A line that starts with "=" or has no
            // "=" is skipped.
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var split = line.IndexOf('=');
                if (split <= 0 || !line[..split].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // If the matching key has a non-integer value, the fallback is used.
                return int.TryParse(
                    line[(split + 1)..].Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var value) ? value : fallback;
            }
        }
        catch
        {
        }

        // A missing file, a read error or an absent key all yield the fallback.
        return fallback;
    }

    private static void Write(string key, string value)
    {
        // Read-modify-write of one shared file: without the lock, two writers
        // interleaving lose one of the two updates.
        lock (WriteGate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

                var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : [];

                // Matching needs "key=" with no space before the "=", which is stricter than
                // ReadInt. A line written "fps = 30" is not replaced, and a second line is
                // appended.
                var match = lines.FindIndex(line =>
                    line.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
                var replacement = key + "=" + value;
                if (match >= 0)
                {
                    lines[match] = replacement;
                }
                else
                {
                    lines.Add(replacement);
                }

                // Writing to a side file and then moving it over means a reader sees either the
                // old file or the new one, never a half-written file.
                var temporary = FilePath + ".tmp";
                File.WriteAllLines(temporary, lines);
                File.Move(temporary, FilePath, overwrite: true);
            }
            catch (Exception exception)
            {
                // The setting is not saved; the log says so instead of dropping the error.
                AgentLog.Write(GameFiles.Root, $"Options: {key} was not saved to {FilePath} ({Failure.Describe(exception)})");
            }
        }
    }
}
