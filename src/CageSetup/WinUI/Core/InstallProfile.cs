using System.IO;
using System.Text.Json;

namespace CageSetup.WinUI.Core;

/// <summary>
/// The single install profile: where the program and the game files live, the emulator folder, the
/// server's ports, the client's display options and the preferences, kept as one JSON file beside
/// the program.
/// </summary>
public sealed class InstallProfile
{
    /// <summary>The schema this build writes; a file with a higher number is refused, not guessed at.</summary>
    public const int CurrentSchema = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public int Schema { get; set; } = CurrentSchema;
    public string ProgramRoot { get; set; } = "";
    public string DataRoot { get; set; } = "";
    /// <summary>Recorded at migration; nothing reads it yet.</summary>
    public string? EmulatorDir { get; set; }
    public ServerPart Server { get; set; } = new();
    public ClientPart Client { get; set; } = new();
    public PreferencesPart Preferences { get; set; } = new();

    /// <summary>A port of 0 has not been chosen, and the server's default is used for it.</summary>
    public sealed class ServerPart
    {
        public int GrpcPort { get; set; }
        public int CdnPort { get; set; }
        public int AuthPort { get; set; }
    }

    public sealed class ClientPart
    {
        public int Fps { get; set; } = 60;
        public int RenderSize { get; set; }
    }

    public sealed class PreferencesPart
    {
        public bool CloseToTray { get; set; }
    }

    public static string DefaultPath(string programRoot) => Path.Combine(programRoot, "install-profile.json");

    /// <summary>The path made absolute against basePath, without a trailing separator.</summary>
    public static string ResolvePath(string basePath, string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path, Path.GetFullPath(basePath)));

    public static InstallProfile CreateMigrated(string programRoot, string dataRoot, string? emulatorDir, int fps, int renderSize)
    {
        string root = ResolvePath(programRoot, programRoot);
        return new InstallProfile
        {
            ProgramRoot = root,
            DataRoot = ResolvePath(root, dataRoot),
            EmulatorDir = emulatorDir,
            Client = new ClientPart { Fps = Options.NormalizeFps(fps), RenderSize = Options.NormalizeRender(renderSize) },
        };
    }

    /// <summary>
    /// Throws ProfileTooNewException for a file a newer build wrote, and ProfileException for any
    /// other file that cannot be used.
    /// </summary>
    public static InstallProfile Load(string path)
    {
        InstallProfile? profile;
        try
        {
            profile = JsonSerializer.Deserialize<InstallProfile>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new ProfileException($"{path} cannot be read ({ex.Message})");
        }
        if (profile is null) throw new ProfileException($"{path} is empty.");
        if (profile.Schema > CurrentSchema)
            throw new ProfileTooNewException($"{path} was written by a newer setup (schema {profile.Schema}; this one reads up to {CurrentSchema}).");
        if (string.IsNullOrWhiteSpace(profile.DataRoot)) throw new ProfileException($"{path} names no game files folder.");
        if (string.IsNullOrWhiteSpace(profile.ProgramRoot)) profile.ProgramRoot = Path.GetDirectoryName(Path.GetFullPath(path))!;
        profile.DataRoot = ResolvePath(profile.ProgramRoot, profile.DataRoot);
        profile.Server ??= new();
        profile.Client ??= new();
        profile.Preferences ??= new();
        profile.Client.Fps = Options.NormalizeFps(profile.Client.Fps);
        profile.Client.RenderSize = Options.NormalizeRender(profile.Client.RenderSize);
        return profile;
    }

    /// <summary>Written through a sibling file and one replacing move, so a reader never sees half a profile.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        GameInstall.WriteAtomic(path, JsonSerializer.Serialize(this, Json));
    }
}

/// <summary>An install profile that cannot be used; the message says why.</summary>
public class ProfileException : Exception
{
    public ProfileException(string message) : base(message) { }
}

/// <summary>A profile written by a newer build than this one.</summary>
public class ProfileTooNewException : ProfileException
{
    public ProfileTooNewException(string message) : base(message) { }
}
