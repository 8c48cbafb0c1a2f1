using System.IO;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Where the program and the game files live, and what is in place. Every path is recomputed on
/// access, so a new data folder (SetRoot) or a reloaded profile is followed at once.
/// </summary>
public static class GameFiles
{
    public enum AssetsStatus { Missing, Partial, Complete }

    // The extracted asset tree is about 48.8 GB; a tree of at least 48 GB looks complete.
    private const long AssetsTreeBytes = 48L * 1024 * 1024 * 1024;
    private const double GB = 1024.0 * 1024 * 1024;

    /// <summary>The program's folder: cage.log, crash.txt, settings.ini and the install profile.</summary>
    public static string BaseDir => AppContext.BaseDirectory;

    /// <summary>The program's own root: state\, the downloads, the tools, the scripts and apk\.</summary>
    public static string Root => BaseDir;

    /// <summary>
    /// The game files folder: the loaded profile's data root, else settings.ini "root", else Root.
    /// </summary>
    public static string DataRoot
    {
        get
        {
            string? profileRoot = ProfileRuntime.Current?.DataRoot;
            if (!string.IsNullOrWhiteSpace(profileRoot)) return profileRoot;
            string? selected = ProfileMigration.ReadIniValue(SettingsFile, "root");
            return string.IsNullOrWhiteSpace(selected) ? Root : InstallProfile.ResolvePath(BaseDir, selected);
        }
    }

    internal static string SettingsFile => Path.Combine(BaseDir, "settings.ini");

    /// <summary>Records a new game files folder in settings.ini and in the profile.</summary>
    public static void SetRoot(string root)
    {
        var lines = File.Exists(SettingsFile) ? File.ReadAllLines(SettingsFile).ToList() : new List<string>();
        int match = lines.FindIndex(line => line.TrimStart().StartsWith("root", StringComparison.OrdinalIgnoreCase)
                                            && line.TrimStart()[4..].TrimStart().StartsWith('='));
        if (match >= 0) lines[match] = "root=" + root;
        else lines.Add("root=" + root);
        GameInstall.WriteAtomic(SettingsFile, string.Concat(lines.Select(line => line + Environment.NewLine)));
        ProfileRuntime.SetDataRoot(root);
    }

    public static string ServerDir => Path.Combine(DataRoot, "server");
    /// <summary>Where the server archive is unpacked: the folder ServerFilesPresent reads.</summary>
    public static string WorkServerDir => ServerDir;
    public static string ServerExe => Path.Combine(ServerDir, ServerRun.ExeName);
    /// <summary>The asset tree the server expects; the master data lies inside it.</summary>
    public static string AssetsDir => Path.Combine(ServerDir, "assets");
    public static string MasterFile => Path.Combine(AssetsDir, "20240404193219.bin.e");
    /// <summary>The asset archive, on the drive of the tree it is extracted into.</summary>
    public static string AssetsArchive => Path.Combine(DataRoot, "downloads", "resource_dump_android.7z");
    // The markers sit beside the tree, so an extraction that replaces the tree leaves them alone.
    public static string AssetsDoneMarker => AssetsDir + ".complete";
    private static string AssetsPartialMarker => AssetsDir + ".partial";

    public static string Downloads => Path.Combine(Root, "downloads");
    public static string ToolsDir => Path.Combine(Root, "tools");
    public static string JdkDir => Path.Combine(ToolsDir, "jdk");
    public static string PythonDir => Path.Combine(ToolsDir, "python");
    public static string BuildToolsDir => Path.Combine(ToolsDir, "build-tools");
    public static string ApktoolJar => Path.Combine(ToolsDir, "apktool.jar");
    public static string ScriptsDir => Path.Combine(Root, "scripts");
    /// <summary>The stock APK that the next build patches.</summary>
    public static string ApkDir => Path.Combine(Root, "apk");
    public static string ApkStockFile => Path.Combine(ApkDir, "stock.apk");
    public static string LogsDir => Path.Combine(Root, "logs");

    /// <summary>Both the executable and server\bin: the executable alone means incomplete binaries.</summary>
    public static bool ServerFilesPresent() => File.Exists(ServerExe) && Directory.Exists(Path.Combine(ServerDir, "bin"));

    /// <summary>The .patched marker holds the SHA-1 of the master data it was written for.</summary>
    public static bool MasterDataReady()
    {
        try
        {
            string marker = MasterFile + ".patched";
            return File.Exists(MasterFile) && File.Exists(marker)
                && File.ReadAllText(marker).Trim().Equals(MasterDataHash(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static string MasterDataHash() => File.Exists(MasterFile) ? HashHelper.Sha1(MasterFile) : "";

    public static bool GameAssetsPresent() => AssetsStatusNow() == AssetsStatus.Complete;

    /// <summary>
    /// A marker decides first; without one, a tree that looks complete by its size counts as
    /// complete. Only with record set is such a tree marked complete; reports pass false so that
    /// looking never writes.
    /// </summary>
    public static AssetsStatus AssetsStatusNow(bool record = false)
    {
        if (File.Exists(AssetsPartialMarker)) return AssetsStatus.Partial;
        if (File.Exists(AssetsDoneMarker)) return AssetsStatus.Complete;
        if (!AssetsTreeLooksComplete()) return AssetsStatus.Missing;
        if (record) MarkAssetsComplete();
        return AssetsStatus.Complete;
    }

    /// <summary>The size of the asset tree; negative when it could not be read.</summary>
    public static long AssetsBytesOnDisk()
    {
        try
        {
            return Directory.Exists(AssetsDir)
                ? new DirectoryInfo(AssetsDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
                : 0;
        }
        catch { return -1; }
    }

    /// <summary>The free space a download of the archive needs: what is still to come, plus the extraction.</summary>
    public static double AssetsDiskRequirementGB(long alreadyDownloaded)
        => Math.Round(Math.Max(0, GameInstall.AssetsBytes - alreadyDownloaded) / GB + GameInstall.ExtractionNeededGB, 1);

    public static bool AssetsTreeLooksComplete() => AssetsBytesOnDisk() >= AssetsTreeBytes;

    public static void MarkAssetsPartial() => SetMarker(AssetsPartialMarker, AssetsDoneMarker);

    public static void MarkAssetsComplete() => SetMarker(AssetsDoneMarker, AssetsPartialMarker);

    // The two markers exclude each other: writing one removes the other.
    private static void SetMarker(string marker, string other)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        if (File.Exists(other)) File.Delete(other);
    }

    /// <summary>Free space on the game files folder's drive, in GB; 0 when it cannot be read.</summary>
    public static double FreeSpaceGB()
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DataRoot))!);
            return Math.Round(drive.AvailableFreeSpace / GB, 1);
        }
        catch { return 0; }
    }

    /// <summary>The patched client: the newest APK in apk\out, or null. Step 3 builds it there, or the user drops it there.</summary>
    public static string? GetClientApkPath()
    {
        var folder = new DirectoryInfo(Path.Combine(ApkDir, "out"));
        if (!folder.Exists) return null;
        return folder.EnumerateFiles("*.apk").OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()?.FullName;
    }

    /// <summary>The server release is pinned to the known-good one.</summary>
    public static Task<string> GetLatestServerUrlAsync() => Task.FromResult(GameInstall.ServerReleaseUrl);

    /// <summary>
    /// The server profile is what the server keeps beside its binaries: the db folder its saves and
    /// their backups go to.
    /// </summary>
    public static bool ServerProfileReady() => MissingProfilePart() == null;

    public static string? MissingProfilePart()
    {
        if (!Directory.Exists(Path.Combine(ServerDir, "db"))) return "the save folder (server\\db)";
        if (!Directory.Exists(SaveData.LocalBackupDir)) return "the backup folder (server\\db\\backups)";
        return null;
    }

    /// <summary>Puts the missing folders back without touching anything there; returns what is still missing.</summary>
    public static string? RebuildServerProfile()
    {
        try { Directory.CreateDirectory(SaveData.LocalBackupDir); }
        catch { }
        return MissingProfilePart();
    }
}
