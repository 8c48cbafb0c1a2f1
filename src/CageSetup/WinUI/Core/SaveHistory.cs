using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace CageSetup.WinUI.Core;

/// <summary>
/// The program's own versions of the save: save archives written by SaveData.BackupDatabasesAsync
/// with a label in their manifest, kept in one folder under the program's root. A version is
/// written on request, by the doctor, at start-up at most every few hours, and before a restore.
/// Only a save that holds an account gets one: without an account there is nothing to restore.
/// </summary>
public static class SaveHistory
{
    public sealed record SaveVersion(string Path, DateTime When, string? Player, int Users, long Bytes, string? Label);

    /// <summary>Beside the program's state, apart from server\db, so a new server folder keeps them.</summary>
    private static string Folder => Path.Combine(GameFiles.Root, "versions");

    /// <summary>Newest first; an archive whose manifest cannot be read is left out.</summary>
    public static IEnumerable<SaveVersion> List()
    {
        var versions = new List<SaveVersion>();
        if (!Directory.Exists(Folder)) return versions;
        foreach (var path in Directory.EnumerateFiles(Folder, "version-*.zip"))
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                using var stream = zip.GetEntry("manifest.json")!.Open();
                using var manifest = JsonDocument.Parse(stream);
                var root = manifest.RootElement;
                // created is written in UTC; the list shows local times, as SaveData.LocalBackups does.
                var when = DateTime.Parse(root.GetProperty("created").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
                versions.Add(new SaveVersion(path, when, root.GetProperty("player").GetString(), root.GetProperty("users").GetInt32(),
                    new FileInfo(path).Length, root.GetProperty("label").GetString()));
            }
            catch { }
        }
        return versions.OrderByDescending(version => version.When).ToList();
    }

    public static int Count() => List().Count();

    /// <summary>Returns the path of the new version; a save without an account throws.</summary>
    public static async Task<string> CreateAsync(string label, Downloader.ReportDelegate report, CancellationToken ct)
        => await WriteAsync(label, report, ct) ?? throw new Exception("There is no readable save with an account to keep: start the game once.");

    /// <summary>Writes a version only when the newest is older than minAge and the save holds an account.</summary>
    public static async Task MaybeCreateAsync(TimeSpan minAge, string label, Downloader.ReportDelegate report, CancellationToken ct = default)
    {
        var newest = List().FirstOrDefault();
        if (newest != null && DateTime.Now - newest.When < minAge) return;
        await WriteAsync(label, report, ct);
    }

    /// <summary>Versions are .zip save archives and server backups bare databases; SaveData reads both.</summary>
    public static Task<SaveData.SaveFile> InspectAsync(string path, Downloader.ReportDelegate report, CancellationToken ct)
        => SaveData.InspectAsync(path, report, ct);

    public static async Task<SaveData.RestoreResult> RestoreAsync(SaveData.SaveFile save, bool withAuth, Downloader.ReportDelegate report, CancellationToken ct)
    {
        // The save about to be replaced becomes a version first, so the list can bring it back.
        await WriteAsync("before restore", report, ct);
        return await SaveData.RestoreAsync(save, withAuth, report, ct);
    }

    /// <summary>Writes a version of the current save and returns its path, or null when the save holds no account.</summary>
    private static async Task<string?> WriteAsync(string label, Downloader.ReportDelegate report, CancellationToken ct)
    {
        if (!SaveData.Current().HasAccount) return null;
        // The stamp is the one SaveData.SafetyCopy uses, so the names sort in time order.
        var path = Path.Combine(Folder, "version-" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + ".zip");
        await SaveData.BackupDatabasesAsync(SaveData.GameDbPath, File.Exists(SaveData.AuthDbPath) ? SaveData.AuthDbPath : null, path, label, report, ct);
        // As many versions are kept as SaveData keeps backups; the oldest go.
        foreach (var old in Directory.EnumerateFiles(Folder, "version-*.zip").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(SaveData.BackupsKept))
        {
            try { File.Delete(old); } catch { }
        }
        return path;
    }
}
