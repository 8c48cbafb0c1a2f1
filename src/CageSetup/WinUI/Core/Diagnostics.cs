using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace CageSetup.WinUI.Core;

/// <summary>Collects the facts about this installation into one text document a member can paste into chat.</summary>
public static class Diagnostics
{
    /// <summary>
    /// A readable snapshot of the installation, kept as data (no formatting) so one source feeds both
    /// the on-screen report and the saved text.
    /// </summary>
    public sealed class Snapshot
    {
        public string Generated { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string InformationalVersion { get; set; } = "";
        public string Windows { get; set; } = "";
        public string DotNet { get; set; } = "";
        public string Architecture { get; set; } = "";
        public string InstallFolder { get; set; } = "";
        public string GameFolder { get; set; } = "";
        public double FreeGB { get; set; }
        public string Settings { get; set; } = "";
        public string State { get; set; } = "";
        public string Server { get; set; } = "";
        public string Master { get; set; } = "";
        public string Client { get; set; } = "";
        public string Assets { get; set; } = "";
        public string Mumu { get; set; } = "";
        public string BuildFolder { get; set; } = "";
        public string[] LogTail { get; set; } = [];
        /// <summary>The agent's own log tail (<c>agent.log</c>).</summary>
        public string[] AgentLogTail { get; set; } = [];
        public string[] Crash { get; set; } = [];
    }

    /// <summary>Gathers the live data. Every probe that can read a file is guarded, so one unreadable file shortens its own line rather than failing the report.</summary>
    public static Snapshot Collect()
    {
        var snapshot = new Snapshot();
        // One failed probe only replaces its own field with a fallback, so the report is always
        // produced and every field keeps a value the report can print.
        try { snapshot.AppVersion = Updates.Describe(AppVersion()); } catch { snapshot.AppVersion = "unknown"; }
        try { snapshot.InformationalVersion = InformationalVersion(); } catch { snapshot.InformationalVersion = ""; }
        // If the friendlier Windows text cannot be read, the raw OS version string is used, so the
        // line is never blank.
        try { snapshot.Windows = SystemCheck.WindowsText(); } catch { snapshot.Windows = Environment.OSVersion.VersionString; }
        try { snapshot.DotNet = RuntimeInformation.FrameworkDescription; } catch { snapshot.DotNet = ""; }
        try { snapshot.Architecture = RuntimeInformation.OSArchitecture.ToString(); } catch { snapshot.Architecture = ""; }
        try { snapshot.InstallFolder = GameFiles.BaseDir; } catch { snapshot.InstallFolder = ""; }
        try { snapshot.GameFolder = GameFiles.DataRoot; } catch { snapshot.GameFolder = ""; }
        // Zero here means the free-space probe failed, not necessarily a full disk; the report
        // prints it as "0.0 GB".
        try { snapshot.FreeGB = GameFiles.FreeSpaceGB(); } catch { snapshot.FreeGB = 0; }
        try { snapshot.Settings = SettingsText(); } catch { snapshot.Settings = "unreadable"; }
        try { snapshot.State = StateText(); } catch { snapshot.State = "unreadable"; }
        try { snapshot.Server = GameFiles.ServerFilesPresent() ? "present (wizard.exe + bin)" : "missing"; } catch { snapshot.Server = "unreadable"; }
        try { snapshot.Master = MasterText(); } catch { snapshot.Master = "unreadable"; }
        try { snapshot.Client = ClientText(); } catch { snapshot.Client = "unreadable"; }
        try { snapshot.Assets = AssetsText(); } catch { snapshot.Assets = "unreadable"; }
        try { snapshot.Mumu = MumuText(); } catch { snapshot.Mumu = "unknown"; }
        try { snapshot.BuildFolder = BuildFolderText(); } catch { snapshot.BuildFolder = "unreadable"; }
        // The tail is capped at 200 lines and 65536 bytes, so a huge log cannot swell the report.
        try { snapshot.LogTail = Downloader.LastLogLines(Path.Combine(GameFiles.BaseDir, "cage.log"), 200, 65536); } catch { snapshot.LogTail = []; }
        try { snapshot.AgentLogTail = Downloader.LastLogLines(AgentLog.PathFor(GameFiles.BaseDir), 200, 65536); } catch { snapshot.AgentLogTail = []; }
        // The crash file gets a smaller cap of 40 lines and 32768 bytes; its section is only
        // printed when this comes back non-empty.
        try { snapshot.Crash = Downloader.LastLogLines(Path.Combine(GameFiles.BaseDir, "crash.txt"), 40, 32768); } catch { snapshot.Crash = []; }
        // The timestamp is taken after all probes, so it marks when collection finished.
        snapshot.Generated = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
        return snapshot;
    }

    /// <summary>The text that is shown and offered for copying and saving, with every personal folder named in this Windows session redacted out.</summary>
    public static string CollectText() => RedactAll(BuildReport(Collect()), PersonalPaths());

    /// <summary>Writes the text to a timestamped <c>diagnostics-*.txt</c> in <paramref name="folder"/> and returns the full path, or throws if the folder cannot be created or written.</summary>
    public static string SaveCopy(string text, string folder, DateTime? when = null)
    {
        // A blank folder would make Path.Combine produce a relative path, so it is rejected before
        // anything touches the disk.
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("A folder is required.", nameof(folder));
        Directory.CreateDirectory(folder);
        // The invariant culture keeps the stamp in digits such as "20240102-030405" whatever the
        // user's locale is.
        var stamp = (when ?? DateTime.Now).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, "diagnostics-" + stamp + ".txt");
        // An existing file is never overwritten: a second save in the same second becomes
        // "diagnostics-<stamp>-2.txt", then "-3", and so on.
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, "diagnostics-" + stamp + "-" + n + ".txt");
        // A null text writes an empty file rather than throwing.
        File.WriteAllText(path, text ?? "");
        return path;
    }

    /// <summary>
    /// A folder that, in the text, gives away who owns this machine -- the account's own folder or one
    /// of the per-user roots Windows places under it. Kept as data (folder + placeholder) so the
    /// redaction is a pure function that can be driven without touching the real environment.
    /// </summary>
    public readonly record struct PersonalPath(string Folder, string Placeholder);

    /// <summary>
    /// The folders worth naming in this Windows session: the account's home and its per-user roots
    /// (app data, local app data, the temp folder), longest first -- a path inside one of those must
    /// be redacted before the root alone would match and strand the rest of it. A session without a
    /// user profile (a service, a test host) gives shorter answers, possibly none.
    /// </summary>
    public static IReadOnlyList<PersonalPath> PersonalPaths()
    {
        var paths = new List<PersonalPath>();
        void Add(Environment.SpecialFolder folder, string placeholder)
        {
            try
            {
                // A special folder that is undefined for this session comes back empty and is
                // skipped, and a throwing lookup is swallowed, so one missing root never hides the
                // others.
                var folderPath = Environment.GetFolderPath(folder);
                if (!string.IsNullOrWhiteSpace(folderPath)) paths.Add(new PersonalPath(folderPath, placeholder));
            }
            catch { }
        }
        Add(Environment.SpecialFolder.UserProfile, "%USERPROFILE%");
        Add(Environment.SpecialFolder.LocalApplicationData, "%LOCALAPPDATA%");
        Add(Environment.SpecialFolder.ApplicationData, "%APPDATA%");
        try
        {
            // The temp path ends with a separator; trimming it lets the placeholder also replace
            // text that names the folder itself without a trailing separator.
            var tempFolder = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(tempFolder)) paths.Add(new PersonalPath(tempFolder, "%TEMP%"));
        }
        catch { }
        // Fewer than four characters is a drive root: far too weak a prefix to mean a person.
        return paths.Where(p => p.Folder.TrimEnd(Path.DirectorySeparatorChar).Length >= 4).OrderByDescending(p => p.Folder.Length).ToList();
    }

    /// <summary>
    /// Replaces every personal folder in <paramref name="text"/> with its placeholder,
    /// case-insensitively. Longest folder first, so a path inside a per-user root is redacted before
    /// that root alone would match and strand the rest of it.
    /// </summary>
    public static string RedactAll(string text, IEnumerable<PersonalPath> paths)
    {
        // Null or empty text is returned as it is, without consulting the paths.
        if (string.IsNullOrEmpty(text)) return text;
        var value = text;
        // The list is sorted again here, so callers may pass paths in any order and still get
        // longest-first replacement.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p.Folder)).OrderByDescending(p => p.Folder.Length))
        {
            // Trimming the trailing separator lets a folder given as "C:\Users\x\" also match
            // "C:\Users\x" on its own.
            var root = path.Folder.TrimEnd(Path.DirectorySeparatorChar);
            if (root.Length < 4) continue;                // a drive root could shade an unrelated path
            value = value.Replace(root, path.Placeholder, StringComparison.OrdinalIgnoreCase);
        }
        return value;
    }

    /// <summary>Replaces this folder in <paramref name="text"/> with <c>%USERPROFILE%</c>, for one well-known folder.</summary>
    public static string Redact(string text, string profile)
        => string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(profile)
            ? text
            : RedactAll(text, [new PersonalPath(profile, "%USERPROFILE%")]);

    /// <summary>The report text, under its own header.</summary>
    public static string BuildReport(Snapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("The Cage Setup diagnostics");
        sb.AppendLine("Generated: " + snapshot.Generated);
        sb.AppendLine();
        // VersionSuffix appends the build metadata in brackets, or nothing when the informational
        // version has none.
        sb.AppendLine("App:        " + snapshot.AppVersion + VersionSuffix(snapshot.InformationalVersion));
        sb.AppendLine("Windows:    " + snapshot.Windows + " " + snapshot.Architecture);
        sb.AppendLine("Runtime:    " + snapshot.DotNet);
        sb.AppendLine("Install:    " + snapshot.InstallFolder);
        sb.AppendLine("Game files: " + snapshot.GameFolder);
        // "N1" with the invariant culture gives one decimal and a dot, such as 1,234.5, so saved
        // reports read the same on every machine.
        sb.AppendLine("Free space: " + snapshot.FreeGB.ToString("N1", CultureInfo.InvariantCulture) + " GB");
        sb.AppendLine("Settings:   " + snapshot.Settings);
        sb.AppendLine("State:      " + snapshot.State);
        sb.AppendLine();
        sb.AppendLine("Server:     " + snapshot.Server);
        sb.AppendLine("Master:     " + snapshot.Master);
        sb.AppendLine("Client:     " + snapshot.Client);
        sb.AppendLine("Assets:     " + snapshot.Assets);
        sb.AppendLine("MuMu:       " + snapshot.Mumu);
        sb.AppendLine("Build folder: " + snapshot.BuildFolder);
        // This is read live rather than taken from the snapshot, and it is not wrapped in a guard
        // as the snapshot probes are.
        sb.AppendLine("Hypervisor: " + SystemCheck.HypervisorText());
        sb.AppendLine();
        // The cage.log header is always printed, even when the tail is empty, showing "(last 0
        // lines)"; the agent and crash sections are left out when they are empty.
        sb.AppendLine("--- cage.log (last " + snapshot.LogTail.Length + " lines) ---");
        foreach (var line in snapshot.LogTail) sb.AppendLine(line);
        if (snapshot.AgentLogTail.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- agent.log (last " + snapshot.AgentLogTail.Length + " lines) ---");
            foreach (var line in snapshot.AgentLogTail) sb.AppendLine(line);
        }
        if (snapshot.Crash.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- crash.txt ---");
            foreach (var line in snapshot.Crash) sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>The informational version's build metadata after '+', e.g. "a8f3c2d-dirty" from "2.0.0+a8f3c2d-dirty"; empty when there is none.</summary>
    private static string VersionSuffix(string informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) return "";
        var plus = informational.IndexOf('+');
        // A trailing '+' with nothing after it counts as no suffix, so "2.0.0+" gives "" rather
        // than " ()".
        return plus < 0 || plus + 1 >= informational.Length ? "" : " (" + informational[(plus + 1)..] + ")";
    }

    internal static Version AppVersion() => typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    private static string InformationalVersion()
        => typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>The settings override and what it resolves to, so a shared download folder is visible at a glance.</summary>
    private static string SettingsText()
    {
        var settingsPath = GameFiles.SettingsFile;
        if (!File.Exists(settingsPath)) return "not set (game files in the app folder)";
        try
        {
            // Line breaks are folded into spaces so a multi-line override stays on the report's
            // single Settings line.
            var raw = File.ReadAllText(settingsPath).Trim();
            return (raw.Length == 0
                ? "empty"
                : raw.Replace(Environment.NewLine, " ")) + " (resolved: " + GameFiles.DataRoot + ")";
        }
        catch
        {
            return "unreadable";
        }
    }

    /// <summary>The state markers under the game files folder, sorted by name.</summary>
    private static string StateText()
    {
        var stateFolder = Path.Combine(GameFiles.Root, "state");
        if (!Directory.Exists(stateFolder)) return "no state folder";
        var markers = Directory.GetFiles(stateFolder).Select(Path.GetFileName)
            .Where(name => !string.IsNullOrEmpty(name)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        return markers.Count == 0 ? "no markers" : string.Join(", ", markers);
    }

    /// <summary>The master file: missing, patched, or present with the digest of its data.</summary>
    private static string MasterText()
    {
        if (!File.Exists(GameFiles.MasterFile)) return "missing";
        return GameFiles.MasterDataReady()
            ? "patched"
            : "present, SHA1 " + GameFiles.MasterDataHash();
    }

    /// <summary>The client bundle: location, size, whether it is a current build and whether it carries the 60 fps build.</summary>
    private static string ClientText()
    {
        var clientApkPath = GameFiles.GetClientApkPath();
        if (clientApkPath is null) return "missing";
        var size = new FileInfo(clientApkPath).Length;
        var current = ClientBuild.BuiltForThisRelease();
        var fps = ClientBuild.HasFpsSupport(clientApkPath);
        // Size uses the current culture's digit grouping, unlike the invariant free-space figure.
        return clientApkPath + " (" + size.ToString("N0") + " bytes, " + (current ? "current build" : "not a current build") + (fps ? ", 60 fps support" : ", no 60 fps support") + ")";
    }

    /// <summary>The extracted game data: whether the folder is present, complete or only partly extracted.</summary>
    private static string AssetsText()
    {
        // Passing false to the status check is part of the contract of AssetsStatusNow; any status
        // other than Partial or Complete is shown as "missing".
        return GameFiles.AssetsStatusNow(false) switch
        {
            GameFiles.AssetsStatus.Partial => "extraction incomplete (partial marker)",
            GameFiles.AssetsStatus.Complete => "present (" + (File.Exists(GameFiles.AssetsDoneMarker) ? "complete marker" : "size") + ")",
            _ => "missing",
        };
    }

    /// <summary>The emulator support found on the device: where MuMu lives and which engine folders exist.</summary>
    private static string MumuText()
    {
        var state = Emulator.Detect(GameFiles.BaseDir);
        if (!state.Installed) return "not found";
        var engines = state.EngineFolders.Count > 0 ? "engine " + string.Join(", ", state.EngineFolders) : "engine folder missing";
        return state.MuMuDir + " (" + engines + ")";
    }

    /// <summary>Where the build runs: in place on a plain ASCII path, otherwise in a staging folder.</summary>
    private static string BuildFolderText()
    {
        var installRoot = GameFiles.Root;
        // A path that is not plain ASCII sends the build to a staging folder, so this line names
        // where the build actually runs.
        return !BuildWorkdir.IsNotAscii(installRoot)
            ? installRoot + " (plain ASCII, built in place)"
            : BuildWorkdir.StagingRoot() + " (the installation path is not plain ASCII, so the build runs here)";
    }
}
