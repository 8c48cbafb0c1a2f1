/*
 * Manages the game server's SQLite save. It reads and checks a save, exports it with the account
 * database into a zip that carries a hashed manifest, and inspects an imported zip, 7z or bare
 * database inside a temporary work folder before restoring it over the live files. Restore and
 * rebind both follow the same steps: stop a listening server, take a timestamped safety copy into
 * the backups folder, change the live database, roll back from that copy on failure, then start
 * the server again. Identity handling ties the save's users.uuid values to a client uuid
 * remembered in a state file. InspectAsync must run before RestoreAsync and Discard after it,
 * because the SaveFile's work folder holds the extracted databases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace CageSetup.WinUI.Core;

public static class SaveData
{
    /// <summary>
    /// Written into the manifest's format field of every exported archive.
    /// </summary>
    public const int FormatVersion = 1;
    /// <summary>
    /// Default for PruneBackups. It applies twice, separately: to the server's .bak files and to
    /// groups of safety copies.
    /// </summary>
    public const int BackupsKept = 20;

    public static string GameDbPath => Path.Combine(GameFiles.ServerDir, "db", "game.db");
    public static string AuthDbPath => Path.Combine(GameFiles.ServerDir, "db", "auth.db");
    public static string LocalBackupDir => Path.Combine(GameFiles.ServerDir, "db", "backups");
    public static string ServerDir => GameFiles.ServerDir;

    public static string SavesFolder
    {
        // Falls back to GameFiles.Root when the Documents lookup throws or returns an empty path.
        get
        {
            string docs;
            try { docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            catch { docs = GameFiles.Root; }
            if (string.IsNullOrEmpty(docs)) docs = GameFiles.Root;
            return Path.Combine(docs, "The Cage saves");
        }
    }

    /// <summary>
    /// Result of Read. A non-null Problem means a check failed, and the fields after that check
    /// were left unset.
    /// </summary>
    public sealed class SaveState
    {
        public string? Player { get; set; }
        public string? ClientUuid { get; set; }
        public string? PlayerUuid { get; set; }
        public int Users { get; set; }
        public long Bytes { get; set; }
        public string? Problem { get; set; }
        public bool Ok => Problem == null;
        /// <summary>
        /// Needs both a passed check and at least one row in users.
        /// </summary>
        public bool HasAccount => Ok && Users > 0;

        /// Every uuid in the save's users table. It is what tells this PC's save
        /// apart from one adopted on another machine.
        public List<string> Uuids { get; set; } = new();
    }

    /// <summary>
    /// Never throws: every failure becomes Problem. The checks run in order (file exists,
    /// quick_check, users table), and the first failure returns at once. With readOnly the file is
    /// opened read-only if possible, else read-write.
    /// </summary>
    public static SaveState Read(string path, bool readOnly = false)
    {
        var state = new SaveState();
        if (!File.Exists(path)) { state.Problem = "The file does not exist."; return state; }
        try
        {
            using var connection = OpenConnection(path, readOnly);
            // Waits up to 5000 ms for a lock held by a running server instead of failing at once.
            Execute(connection, "PRAGMA busy_timeout = 5000");
            var integrity = Scalar(connection, "PRAGMA quick_check");
            // quick_check returns "ok" on success; any other text is quoted in Problem.
            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            {
                state.Problem = "The database failed its integrity check" + (string.IsNullOrEmpty(integrity) ? "." : (" (" + integrity + ")."));
                return state;
            }
            if (!TableExists(connection, "users"))
            {
                state.Problem = "This is a SQLite database, but not a Lunar Tear save: there is no users table.";
                return state;
            }

            state.Users = Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM users"));
            // The player name is taken from the lowest user_id with a non-blank trimmed name. It
            // is null when there is no user_profile table or no such row.
            state.Player = TableExists(connection, "user_profile") ? Scalar(connection, "SELECT name FROM user_profile WHERE TRIM(COALESCE(name, '')) <> '' ORDER BY user_id LIMIT 1") : null;
            // ClientUuid is the uuid of the highest user_id, i.e. the newest account. Example:
            // users 1 (named) and 2 (unnamed) give ClientUuid = uuid of 2 and PlayerUuid = uuid of
            // 1.
            state.ClientUuid = Scalar(connection, "SELECT uuid FROM users ORDER BY user_id DESC LIMIT 1");
            state.PlayerUuid = TableExists(connection, "user_profile") ? Scalar(connection, "SELECT u.uuid FROM users u JOIN user_profile p ON p.user_id = u.user_id WHERE TRIM(COALESCE(p.name, '')) <> '' ORDER BY u.user_id LIMIT 1") : null;
            // Without a named profile, the player falls back to the lowest user_id, so PlayerUuid
            // is null only when users is empty.
            if (state.PlayerUuid == null) state.PlayerUuid = Scalar(connection, "SELECT uuid FROM users ORDER BY user_id LIMIT 1");
            state.Uuids = Uuids(connection);
            // Bytes is set last, so it stays 0 whenever Problem is set.
            state.Bytes = new FileInfo(path).Length;
        }
        catch (Exception ex) { state.Problem = "Not a readable SQLite database: " + ex.Message; }
        return state;
    }

    /// <summary>
    /// The recorded client uuid when the save still holds it; otherwise the save's most recent uuid.
    /// </summary>
    public static string? ClientIdentityIn(SaveState state, string? stateDir = null)
    {
        // The recorded value wins only when it matches one of the save's uuids, ignoring case.
        // Example: recorded "abc" with save uuids {"ABC","def"} returns "abc"; recorded "xyz"
        // returns state.ClientUuid.
        var recorded = KnownClientUuid(stateDir);
        if (recorded != null && state.Uuids.Contains(recorded, StringComparer.OrdinalIgnoreCase)) return recorded;
        return state.ClientUuid;
    }

    /// <summary>
    /// The same path KnownClientUuid and RememberClientUuid use when no stateDir is given.
    /// </summary>
    public static string ClientUuidFile => Path.Combine(GameFiles.Root, "state", "client-uuid");

    /// <summary>
    /// Returns null for a missing file, blank content or any read error. Surrounding whitespace,
    /// including the trailing newline that RememberClientUuid writes, is trimmed off.
    /// </summary>
    public static string? KnownClientUuid(string? stateDir = null)
    {
        try
        {
            var file = Path.Combine(stateDir ?? Path.Combine(GameFiles.Root, "state"), "client-uuid");
            if (!File.Exists(file)) return null;
            var value = File.ReadAllText(file).Trim();
            return value.Length == 0 ? null : value;
        }
        catch { return null; }
    }

    /// <summary>
    /// Ignores an empty value and a write that fails.
    /// </summary>
    public static void RememberClientUuid(string uuid, string? stateDir = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(uuid)) return;
            var dir = stateDir ?? Path.Combine(GameFiles.Root, "state");
            Directory.CreateDirectory(dir);
            // Stores the trimmed uuid plus a newline, overwriting any earlier value.
            File.WriteAllText(Path.Combine(dir, "client-uuid"), uuid.Trim() + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Reads the live game database with a read-write connection, since readOnly defaults to false.
    /// </summary>
    public static SaveState Current() => Read(GameDbPath);

    /// <summary>
    /// Reads the "ip" property of .wizard.json in the server folder. A missing file, a missing
    /// property, an empty value or any parse error all count as local.
    /// </summary>
    public static bool IsLocalServer()
    {
        try
        {
            var meta = Path.Combine(ServerDir, ".wizard.json");
            if (!File.Exists(meta)) return true;
            using var doc = JsonDocument.Parse(File.ReadAllText(meta));
            if (!doc.RootElement.TryGetProperty("ip", out var ip)) return true;
            var host = ip.GetString();
            // Otherwise local only when the host is one of the listed values, compared exactly.
            return string.IsNullOrEmpty(host) || host == "10.0.2.2" || host == "127.0.0.1" || host == "localhost" || host == "::1";
        }
        catch { return true; }
    }

    /// <summary>
    /// The account database is included only when it exists on disk.
    /// </summary>
    public static Task<string> BackupAsync(string destination, Downloader.ReportDelegate report, CancellationToken ct)
        => BackupDatabasesAsync(GameDbPath, File.Exists(AuthDbPath) ? AuthDbPath : null, destination, label: null, report, ct);

    /// <summary>
    /// All work happens synchronously; the returned task is already complete. The work folder is
    /// deleted in the finally block on both success and failure.
    /// </summary>
    public static Task<string> BackupDatabasesAsync(string gamePath, string? authPath, string destination, string? label, Downloader.ReportDelegate report, CancellationToken ct)
    {
        if (!File.Exists(gamePath)) throw new Exception("The server database does not exist yet: start the game once.");

        var workDir = FreshWorkDir();
        try
        {
            report(-1, "Save: copying the player database");
            var gameCopy = Path.Combine(workDir, "game.db");
            // Uses the SQLite backup API, so the copy is consistent even if the live file is in
            // use.
            CopyDatabase(gamePath, gameCopy);
            // The check runs on the copy, which is the file that gets zipped. Only Ok is required,
            // so a save with no users still exports.
            var state = Read(gameCopy);
            if (!state.Ok) throw new Exception(state.Problem);

            string? authCopy = null;
            if (authPath != null && File.Exists(authPath))
            {
                report(-1, "Save: copying the account database");
                authCopy = Path.Combine(workDir, "auth.db");
                CopyDatabase(authPath, authCopy);
            }

            // created is UTC in round-trip "o" format, and clientUuid is the save's newest uuid.
            // Each FileEntry holds the size and SHA-256 of the copied file.
            var manifest = new Manifest
            {
                format = FormatVersion,
                app = AppVersion(),
                created = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                label = label,
                player = state.Player,
                users = state.Users,
                clientUuid = state.ClientUuid,
                game = Entry(gameCopy, "game.db"),
                auth = authCopy != null ? Entry(authCopy, "auth.db") : null
            };
            File.WriteAllText(Path.Combine(workDir, "manifest.json"), JsonSerializer.Serialize(manifest, JsonOptions));

            // destination must include a directory part, or GetDirectoryName yields null.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temp = destination + ".tmp";
            TryDelete(temp);
            // The zip holds the work folder's files at its root, without the folder name, and is
            // written to a .tmp first. A failed zip therefore never leaves a partial file at the
            // destination.
            System.IO.Compression.ZipFile.CreateFromDirectory(workDir, temp, System.IO.Compression.CompressionLevel.Optimal, false);
            // Overwrites any existing file at destination.
            File.Move(temp, destination, true);

            report(-1, "Save: written " + destination + " (" + ((new FileInfo(destination).Length) / 1024.0).ToString() + " KB)");
            return Task.FromResult(destination);
        }
        finally { TryDeleteDirectory(workDir); }
    }

    public static string SuggestedName()
    {
        // Falls back to "save" when the live database has no named player or cannot be read, since
        // Read then leaves Player null.
        var player = (Current().Player ?? "save");
        // Each character that is invalid in a file name becomes '_'. The stamp uses local time,
        // unlike the UTC stamps of safety copies.
        foreach (var c in Path.GetInvalidFileNameChars()) player = player.Replace(c, '_');
        return "TheCageSave-" + player + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Result of InspectAsync. It owns WorkDir, which holds the extracted or copied databases until
    /// Discard deletes it.
    /// </summary>
    public sealed class SaveFile
    {
        public string SourcePath { get; set; } = "";
        public string? GameDb { get; set; }
        public string? AuthDb { get; set; }
        public string? Problem { get; set; }
        public bool HasAuth => AuthDb != null;
        /// <summary>
        /// Set when the archive had an account database that failed IsValidAuthDatabase and was
        /// therefore left out.
        /// </summary>
        public bool AuthDropped { get; set; }
        /// <summary>
        /// Requires no Problem, an account in the save, and a located game database.
        /// </summary>
        public bool Ok => Problem == null && State.HasAccount && GameDb != null;
        public SaveState State { get; set; } = new();
        public string WorkDir { get; set; } = "";
    }

    /// <summary>
    /// Never throws: exceptions become Problem. The work folder is kept even on failure, so the
    /// caller must call Discard in every case.
    /// </summary>
    public static async Task<SaveFile> InspectAsync(string source, Downloader.ReportDelegate report, CancellationToken ct)
    {
        var result = new SaveFile { SourcePath = source };
        result.WorkDir = FreshWorkDir();
        try
        {
            // The extension is compared in lowercase, so ".ZIP" is handled as a zip.
            var ext = Path.GetExtension(source).ToLowerInvariant();
            string? gameDb;
            string? authDb;

            if (ext == ".zip")
            {
                report(-1, "Save: reading " + Path.GetFileName(source));
                // Existing files in the work folder are overwritten during extraction.
                System.IO.Compression.ZipFile.ExtractToDirectory(source, result.WorkDir, true);
                (gameDb, authDb) = FindDatabases(result.WorkDir);
            }
            else if (ext == ".7z")
            {
                report(-1, "Save: extracting " + Path.GetFileName(source));
                await Downloader.Extract7zAsync(source, result.WorkDir, "Save archive", report, ct);
                (gameDb, authDb) = FindDatabases(result.WorkDir);
            }
            else
            {
                // A bare .db or .bak is accepted as a game database on its own.
                var copy = Path.Combine(result.WorkDir, "game.db");
                // A file SQLite cannot open is still copied byte for byte, so the Read below
                // reports why it is not a usable save.
                try { CopyDatabase(source, copy); }
                catch { File.Copy(source, copy, true); }
                gameDb = copy;
                authDb = null;
            }

            if (gameDb == null)
            {
                result.Problem = "No database found in the file. Expected game.db, a .bak or another SQLite save.";
                return result;
            }
            result.GameDb = gameDb;
            result.AuthDb = authDb;
            // Opened read-only where possible, so inspecting does not write to the extracted file.
            result.State = Read(gameDb, readOnly: true);
            if (!result.State.Ok) { result.Problem = result.State.Problem; return result; }
            // A database with zero users is refused, even though it passed its integrity check.
            if (!result.State.HasAccount) { result.Problem = "The save has no account yet: start the game once in the save that made this file."; return result; }

            // An account database that cannot be read is dropped; the current one is kept.
            if (authDb != null && !IsValidAuthDatabase(authDb))
            {
                // The game database stays usable; only the account part of the import is dropped.
                report(-1, "Save: the account database in this file cannot be read; the current one is kept.");
                result.AuthDb = null;
                result.AuthDropped = true;
            }
            return result;
        }
        catch (Exception ex) { result.Problem = ex.Message; return result; }
    }

    /// <summary>The game database is game.db, or else the largest file with an account; the account database is auth.db.</summary>
    private static (string? gameDb, string? authDb) FindDatabases(string directory)
    {
        // Searches every subfolder. When a name occurs more than once, the first match in
        // enumeration order is used, ignoring case.
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).ToArray();
        var game = files.FirstOrDefault(file => string.Equals(Path.GetFileName(file), "game.db", StringComparison.OrdinalIgnoreCase));
        var auth = files.FirstOrDefault(file => string.Equals(Path.GetFileName(file), "auth.db", StringComparison.OrdinalIgnoreCase));
        if (game == null)
        {
            // Any SQLite file that holds an account, largest first: a .bak is not always
            // named like the database it was taken from.
            foreach (var file in files.OrderByDescending(file => new FileInfo(file).Length))
            {
                // auth.db is skipped so the account database is never taken for the game database.
                if (string.Equals(Path.GetFileName(file), "auth.db", StringComparison.OrdinalIgnoreCase)) continue;
                // Files that are not SQLite just fail Read and are passed over. The first file
                // with at least one user, taken largest first, becomes the game database.
                if (Read(file, readOnly: true).HasAccount) { game = file; break; }
            }
        }
        return (game, auth);
    }

    /// <summary>
    /// Deletes the inspection work folder, including the databases inside it; errors are ignored.
    /// </summary>
    public static void Discard(SaveFile file) => TryDeleteDirectory(file.WorkDir);

    /// <summary>
    /// Outcome of RestoreAsync. On failure the exception propagates, so the rollback fields are
    /// read only inside RestoreAsync itself.
    /// </summary>
    public sealed class RestoreResult
    {
        public string SafetyBackup { get; set; } = "";
        public string? Player { get; set; }
        public int Users { get; set; }
        public bool UuidChanged { get; set; }
        public bool AuthRestored { get; set; }

        /// The restored save's player uuid differs from this PC's identity, or the save has no account.
        public bool NeedsClaim { get; set; }
        public string? PreviousClientUuid { get; set; }

        /// True when the recorded client uuid was not among the accounts of the save that was replaced.
        public bool IdentityUnknown { get; set; }
        public bool ServerWasRunning { get; set; }
        public bool ServerRestarted { get; set; }

        /// False when a database could not be put back after a failed restore.
        public bool RollbackComplete { get; set; }
        public string? RollbackProblem { get; set; }
    }

    /// <summary>
    /// Fixed order of steps: validate, stop the server, snapshot identity, take a safety copy,
    /// replace the databases, verify, then restore identity and restart the server in finally. The
    /// restart happens whether the restore succeeded or not.
    /// </summary>
    public static async Task<RestoreResult> RestoreAsync(SaveFile save, bool withAuth, Downloader.ReportDelegate report, CancellationToken ct)
    {
        if (!save.Ok || save.GameDb == null) throw new Exception(save.Problem ?? "The save cannot be read.");
        if (save.State.Users == 0) throw new Exception("The save has no account yet: start the game once in the save that made this file.");
        if (withAuth && save.AuthDb != null && !IsValidAuthDatabase(save.AuthDb)) throw new Exception("The account database in this file cannot be read.");

        // The server counts as running if any of its ports is listening.
        var running = ServerRun.Ports.Any(ServerRun.PortListening);
        if (running)
        {
            report(-1, "Save: stopping the server");
            if (!await ServerRun.StopAsync(ServerDir, report, ct)) throw new Exception("The server is still running: close it and try again.");
        }

        // Read before anything changes, so the old save's uuids can later decide whether the
        // remembered identity still applies.
        var before = Read(GameDbPath, readOnly: true);
        var known = KnownClientUuid();
        var knownInSave = known != null && before.Uuids.Contains(known, StringComparer.OrdinalIgnoreCase);
        var previous = ClientIdentityIn(before);
        var result = new RestoreResult { ServerWasRunning = running };
        var gameTouched = false;
        var authTouched = false;
        // Records whether the live files existed, so a rollback can remove a file the restore
        // created instead of copying back a copy that does not exist.
        var hadGame = File.Exists(GameDbPath);
        var hadAuth = File.Exists(AuthDbPath);

        SafetyCopyResult safety;
        try { safety = SafetyCopy("pre-restore", report); }
        catch
        {
            // Nothing has changed yet at this point, so only the server has to be brought back.
            if (running) RestartServer(report);
            throw;
        }
        result.SafetyBackup = safety.Game;

        var succeeded = false;
        try
        {
            report(-1, "Save: replacing the database");
            // Set before the replace, so a failure partway through ReplaceDatabase still triggers
            // the rollback.
            gameTouched = true;
            ReplaceDatabase(save.GameDb, GameDbPath);
            var restored = Read(GameDbPath);
            // The restored file is opened read-write and checked; a failure here rolls back.
            if (!restored.Ok) throw new Exception("The restored database did not verify: " + restored.Problem);

            if (withAuth && save.AuthDb != null)
            {
                report(-1, "Save: replacing the account database");
                authTouched = true;
                ReplaceDatabase(save.AuthDb, AuthDbPath);
                result.AuthRestored = true;
            }

            result.Player = restored.Player;
            result.Users = restored.Users;
            result.PreviousClientUuid = previous;
            // True only when both uuids are known and differ, ignoring case. Example: previous
            // "aa" and restored player "AA" gives false; previous "aa" and restored "bb" gives
            // true.
            result.UuidChanged = !string.IsNullOrEmpty(previous) && !string.IsNullOrEmpty(restored.PlayerUuid) && !string.Equals(previous, restored.PlayerUuid, StringComparison.OrdinalIgnoreCase);
            result.NeedsClaim = result.UuidChanged || restored.Users == 0;
            // True when the remembered uuid is missing or was not among the replaced save's uuids.
            result.IdentityUnknown = !knownInSave;
            succeeded = true;
        }
        catch
        {
            // The non-short-circuit OR still means the rollback runs if either database was
            // touched.
            if (gameTouched | authTouched)
            {
                var outcome = RollBackDatabase(safety, gameTouched, authTouched, hadGame, hadAuth, GameDbPath, AuthDbPath, report);
                result.RollbackComplete = outcome.Complete;
                result.RollbackProblem = outcome.Problem;
            }
            throw;
        }
        finally
        {
            // The remembered uuid is rewritten only when it was part of the old save. After
            // success it is kept only when the identity did not change; after failure only when
            // the rollback fully succeeded.
            var previousInSave = !string.IsNullOrEmpty(previous) && before.Uuids.Contains(previous, StringComparer.OrdinalIgnoreCase);
            var keepPrevious = succeeded ? !result.UuidChanged : result.RollbackComplete;
            if (previousInSave & keepPrevious) RememberClientUuid(previous!);
            // Waits up to 10 s for a port to open. ServerRestarted is false when none opens in
            // time.
            if (running) result.ServerRestarted = await RestartServerAsync(report, ct);
        }
        return result;
    }

    /// <summary>
    /// Puts the databases back from the safety copy, with the server already down, and names each
    /// one that could not be restored.
    /// </summary>
    internal static RollbackOutcome RollBackDatabase(
        SafetyCopyResult safety,
        bool gameTouched, bool authTouched,
        bool hadGame, bool hadAuth,
        string gamePath, string authPath,
        Downloader.ReportDelegate report)
    {
        // Both flags start true and are cleared only on a failure, so an untouched database counts
        // as back.
        var outcome = new RollbackOutcome();
        report(-1, "Save: rolling the database back");

        if (gameTouched)
        {
            try
            {
                // When the file did not exist before, the rollback removes it together with its
                // -wal and -shm files. An empty Game path means no copy was ever written.
                if (!hadGame) RemoveDatabase(gamePath);
                else if (safety.Game.Length > 0 && File.Exists(safety.Game)) ReplaceDatabase(safety.Game, gamePath);
                else { outcome.GameBack = false; outcome.Problems.Add("the copy of the save is gone (" + (safety.Game.Length > 0 ? safety.Game : "it was never written") + ")"); }
            }
            catch (Exception restoreEx) { outcome.GameBack = false; outcome.Problems.Add("the save could not be put back - " + Failure.Describe(restoreEx)); }
        }

        // Same three cases as the game database. A null Auth means no account copy was taken.
        if (authTouched)
        {
            try
            {
                if (!hadAuth) RemoveDatabase(authPath);
                else if (safety.Auth != null && File.Exists(safety.Auth)) ReplaceDatabase(safety.Auth, authPath);
                else { outcome.AuthBack = false; outcome.Problems.Add("the copy of the account database is gone (" + (safety.Auth ?? "it was never written") + ")"); }
            }
            catch (Exception restoreEx) { outcome.AuthBack = false; outcome.Problems.Add("the account database could not be put back - " + Failure.Describe(restoreEx)); }
        }

        // On partial failure, the report joins each problem with "; " and points to the backups
        // folder.
        if (outcome.Complete) report(-1, "Save: the previous save is back");
        else report(-1, "Save: the previous save was not fully restored - " + outcome.Problem + ". The files in " + LocalBackupDir + " are the last good state.");
        return outcome;
    }

    /// <summary>
    /// The -wal and -shm files are removed silently. Only a main file that is still present is
    /// reported, by throwing, so RollBackDatabase records it.
    /// </summary>
    private static void RemoveDatabase(string path)
    {
        TryDelete(path);
        TryDelete(path + "-wal");
        TryDelete(path + "-shm");
        if (File.Exists(path)) throw new IOException("The file could not be removed: " + path);
    }

    private static async Task<bool> RestartServerAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        // When the server is already listening or starting, another instance is not launched; the
        // method only waits for its ports.
        if (ServerAlreadyStarting(report)) return await WaitPortsAsync(report, ct, 10000);
        report(-1, "Save: starting the server again");
        try
        {
            // Any exception from the launch is reported, and false is returned instead of
            // throwing.
            ServerRun.StartServer(ServerDir);
            return await WaitPortsAsync(report, ct, 10000);
        }
        catch (Exception ex)
        {
            report(-1, "Save: the server did not restart - " + Failure.Describe(ex) + ". Start it from step 5.");
            return false;
        }
    }

    /// <summary>
    /// True when a port is listening or a server process is found in the server folder. A failed
    /// process lookup returns false, so a start is then attempted.
    /// </summary>
    private static bool ServerAlreadyStarting(Downloader.ReportDelegate report)
    {
        if (ServerRun.AnyPortListening())
        {
            report(-1, "Save: the server is already running");
            return true;
        }
        List<Process> processes;
        try { processes = ServerRun.ServerProcesses(ServerDir); }
        catch { return false; }
        try
        {
            if (processes.Count == 0) return false;
            report(-1, "Save: the server is already starting");
            return true;
        }
        finally
        {
            // The Process objects are disposed whether or not any were found.
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Same checks as RestartServerAsync, but it does not wait for ports; used on failure paths and
    /// after a rebind.
    /// </summary>
    private static void RestartServer(Downloader.ReportDelegate report)
    {
        if (ServerAlreadyStarting(report)) return;
        report(-1, "Save: starting the server again");
        try { ServerRun.StartServer(ServerDir); }
        catch (Exception ex) { report(-1, "Save: the server did not restart - " + Failure.Describe(ex) + ". Start it from step 5."); }
    }

    public sealed class RebindResult
    {
        public string ClientUuid { get; set; } = "";
        public string? PreviousUuid { get; set; }
        public string? Player { get; set; }
        public int UserId { get; set; }
        public bool Changed { get; set; }
        /// <summary>
        /// user_id of the other account whose uuid was replaced so the client uuid is not held by
        /// two rows.
        /// </summary>
        public int? DisplacedUserId { get; set; }
        public int SessionsCleared { get; set; }
    }

    /// <summary>
    /// Points the save's player account at the given client uuid. Another account that already holds
    /// that uuid is given a fresh one, and the sessions are cleared.
    /// </summary>
    public static RebindResult RebindToClient(string gamePath, string clientUuid)
    {
        var result = new RebindResult { ClientUuid = clientUuid };
        // Checked before opening, because ReadWrite mode does not create a missing file.
        if (!File.Exists(gamePath)) throw new Exception("The server database does not exist yet: start the game once.");
        if (string.IsNullOrWhiteSpace(clientUuid)) throw new Exception("There is no client identity to adopt: start the game once first.");

        using var connection = new SqliteConnection(ConnectionString(gamePath, SqliteOpenMode.ReadWrite));
        connection.Open();
        Execute(connection, "PRAGMA busy_timeout = 5000");
        // Turns on foreign key enforcement for this connection, which foreign_key_check below
        // depends on.
        Execute(connection, "PRAGMA foreign_keys=ON");
        if (!TableExists(connection, "users")) throw new Exception("This is not a Lunar Tear save: there is no users table.");

        var player = TableExists(connection, "user_profile") ? Scalar(connection, "SELECT name FROM user_profile WHERE TRIM(COALESCE(name, '')) <> '' ORDER BY user_id LIMIT 1") : null;
        // Picks the lowest user_id holding that name, or the lowest user_id overall. Null means
        // users is empty.
        var playerId = PlayerId(connection, player);
        if (playerId == null) throw new Exception("The save has no player to point at this PC. Start the game once.");

        result.Player = player;
        result.UserId = Convert.ToInt32(playerId, CultureInfo.InvariantCulture);
        // The id is a parsed integer formatted invariantly, so only digits are placed into the SQL
        // text.
        result.PreviousUuid = Scalar(connection, "SELECT uuid FROM users WHERE user_id = " + result.UserId.ToString(CultureInfo.InvariantCulture));
        // An identical uuid, ignoring case, returns before any transaction, with Changed false and
        // no sessions cleared.
        if (string.Equals(result.PreviousUuid, clientUuid, StringComparison.OrdinalIgnoreCase))
        {
            result.Changed = false;
            return result;
        }

        // IMMEDIATE takes the write lock at the start, so no other writer can change users between
        // the lookup and the updates.
        Execute(connection, "BEGIN IMMEDIATE");
        try
        {
            string? holder;
            using (var find = connection.CreateCommand())
            {
                find.CommandText = "SELECT user_id FROM users WHERE uuid = $uuid AND user_id <> $player";
                find.Parameters.AddWithValue("$uuid", clientUuid);
                find.Parameters.AddWithValue("$player", result.UserId);
                var value = find.ExecuteScalar();
                // Null means no other account holds the client uuid.
                holder = value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            if (holder != null)
            {
                using var displace = connection.CreateCommand();
                displace.CommandText = "UPDATE users SET uuid = $fresh WHERE user_id = $holder";
                // The displaced account gets a new random uuid, so after the next update only the
                // player's row carries the client uuid.
                displace.Parameters.AddWithValue("$fresh", Guid.NewGuid().ToString());
                displace.Parameters.AddWithValue("$holder", Convert.ToInt32(holder, CultureInfo.InvariantCulture));
                displace.ExecuteNonQuery();
                result.DisplacedUserId = Convert.ToInt32(holder, CultureInfo.InvariantCulture);
            }

            using (var update = connection.CreateCommand())
            {
                update.CommandText = "UPDATE users SET uuid = $uuid WHERE user_id = $player";
                update.Parameters.AddWithValue("$uuid", clientUuid);
                update.Parameters.AddWithValue("$player", result.UserId);
                // Anything other than exactly one updated row aborts and rolls back.
                if (update.ExecuteNonQuery() != 1) throw new Exception("The account was not updated.");
            }

            // Every session row is deleted, not only the player's. The count is returned in
            // SessionsCleared.
            if (TableExists(connection, "sessions")) result.SessionsCleared = ExecuteAffected(connection, "DELETE FROM sessions");

            var check = Scalar(connection, "PRAGMA quick_check");
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase)) throw new Exception("The database failed its check after the change (" + check + ").");
            // foreign_key_check returns a row for each violation. Scalar yields the first column
            // of the first row, or null when there are none.
            var broken = Scalar(connection, "PRAGMA foreign_key_check");
            if (broken != null) throw new Exception("A reference would be left broken (" + broken + ").");

            Execute(connection, "COMMIT");
            result.Changed = true;
        }
        catch
        {
            // A failed ROLLBACK is ignored, so the original exception is the one that surfaces.
            try { Execute(connection, "ROLLBACK"); } catch { }
            throw;
        }
        return result;
    }

    /// <summary>
    /// Returned as a string; RebindToClient converts it to an int.
    /// </summary>
    private static string? PlayerId(SqliteConnection connection, string? playerName)
    {
        if (!string.IsNullOrEmpty(playerName))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT user_id FROM user_profile WHERE name = $name ORDER BY user_id LIMIT 1";
            command.Parameters.AddWithValue("$name", playerName);
            var value = command.ExecuteScalar();
            if (value != null && value != DBNull.Value) return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        return Scalar(connection, "SELECT user_id FROM users ORDER BY user_id LIMIT 1");
    }

    /// <summary>
    /// The uuid the current save's player should be linked to, or null when there is nothing to link.
    /// </summary>
    public static string? LinkTarget(SaveState current, string? remembered, SaveState? safety)
    {
        // Picks the first uuid that differs from the player's: this PC's in the save, then the
        // remembered one, then this PC's in the newest pre-restore copy. That last one is used only
        // if that copy also holds this player's uuid. This PC's uuid in a save is the remembered
        // one while the save holds it, as a rebind gives the newest account a fresh uuid; else the
        // save's newest.
        if (!current.Ok || string.IsNullOrEmpty(current.PlayerUuid)) return null;
        // This PC's uuid in a save: the remembered one while that save holds it, else the save's
        // newest uuid.
        string? ThisPc(SaveState state) => remembered != null && state.Uuids.Contains(remembered, StringComparer.OrdinalIgnoreCase) ? remembered : state.ClientUuid;
        var client = ThisPc(current);
        if (!string.IsNullOrEmpty(client) && !string.Equals(client, current.PlayerUuid, StringComparison.OrdinalIgnoreCase))
            return client;
        if (!string.IsNullOrEmpty(remembered) && !string.Equals(remembered, current.PlayerUuid, StringComparison.OrdinalIgnoreCase))
            return remembered;
        // Example: the current save holds only the player's uuid A and nothing is remembered. A
        // pre-restore copy holding {A, C}, with C newest, yields C; a copy without A yields null.
        var copy = safety != null && safety.Ok ? ThisPc(safety) : null;
        if (!string.IsNullOrEmpty(copy) && !string.Equals(copy, current.PlayerUuid, StringComparison.OrdinalIgnoreCase)
            && safety!.Uuids.Contains(current.PlayerUuid, StringComparer.OrdinalIgnoreCase))
            return copy;
        return null;
    }

    /// <summary>
    /// Uses the newest pre-restore safety copy as the last source of this PC's uuid.
    /// </summary>
    public static string? LinkTargetForThisPc() => LinkTarget(Current(), KnownClientUuid(), NewestSafetyState());

    /// <summary>
    /// Same stop, safety-copy and restart pattern as RestoreAsync, with the "pre-rebind" prefix.
    /// The uuid is remembered only after RebindToClient succeeds.
    /// </summary>
    public static async Task<RebindResult> RebindLiveAsync(string clientUuid, Downloader.ReportDelegate report, CancellationToken ct = default)
    {
        var running = ServerRun.Ports.Any(ServerRun.PortListening);
        if (running)
        {
            report(-1, "Save: stopping the server");
            if (!await ServerRun.StopAsync(ServerDir, report, ct)) throw new Exception("The server is still running: close it and try again.");
        }

        SafetyCopyResult safety;
        try { safety = SafetyCopy("pre-rebind", report); }
        catch
        {
            if (running) RestartServer(report);
            throw;
        }

        try
        {
            report(-1, "Save: linking the account to this PC");
            var result = RebindToClient(GameDbPath, clientUuid);
            RememberClientUuid(clientUuid);
            return result;
        }
        catch
        {
            // Only the game database is put back, and only when a copy was written. A failed
            // rollback is reported instead of thrown, so the rebind's exception still propagates.
            if (safety.Game.Length > 0)
            {
                try
                {
                    report(-1, "Save: rolling the database back");
                    ReplaceDatabase(safety.Game, GameDbPath);
                }
                catch (Exception rollbackEx)
                {
                    report(-1, "Save: the rollback failed - " + Failure.Describe(rollbackEx) + ". The previous state is in " + safety.Game);
                }
            }
            throw;
        }
        finally
        {
            if (running) RestartServer(report);
        }
    }

    private static SaveState? NewestSafetyState()
    {
        try
        {
            if (!Directory.Exists(LocalBackupDir)) return null;
            // The newest file is chosen by name. This works because the fixed-width stamp follows
            // the shared "pre-restore-" prefix, so name order is time order. Account copies are
            // excluded.
            var newest = Directory.EnumerateFiles(LocalBackupDir, "pre-restore-*.db")
                .Where(path => !path.EndsWith(".auth.db", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (newest == null) return null;
            var state = Read(newest, readOnly: true);
            // A copy that fails Read is treated as absent rather than reported.
            return state.Ok ? state : null;
        }
        catch { return null; }
    }

    internal static async Task<bool> WaitPortsAsync(Downloader.ReportDelegate report, CancellationToken ct, int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        // Checks every 250 ms, about 40 times for the default 10000 ms. Cancellation throws
        // instead of returning false.
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            if (ServerRun.Ports.Any(ServerRun.PortListening)) return true;
            await Task.Delay(250, ct);
        }
        report(-1, "Save: the server is starting, the ports are not open yet");
        return false;
    }

    public static List<LocalBackup> LocalBackups()
    {
        var backups = new List<LocalBackup>();
        if (!Directory.Exists(LocalBackupDir)) return backups;
        foreach (var path in Directory.EnumerateFiles(LocalBackupDir))
        {
            var name = Path.GetFileName(path);
            // Lists .bak and .db files but leaves out .auth.db copies, so each restore point
            // appears once.
            if (!name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".auth.db", StringComparison.OrdinalIgnoreCase)) continue;

            DateTime when;
            // The file's last write time is the default, and DateTime.MinValue is used if it
            // cannot be read.
            try { when = File.GetLastWriteTime(path); }
            catch { when = DateTime.MinValue; }
            // When a 15-character yyyyMMdd'T'HHmmss stamp starts at the first "20" in the name, it
            // is read as UTC and converted to local time. This replaces the write time.
            var stampStart = name.IndexOf("20", StringComparison.Ordinal);
            if (stampStart >= 0 && name.Length >= stampStart + 15
                && DateTime.TryParseExact(name.Substring(stampStart, 15), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                when = parsed.ToLocalTime();
            backups.Add(new LocalBackup { Path = path, When = when, Bytes = new FileInfo(path).Length });
        }
        // Newest first.
        return backups.OrderByDescending(entry => entry.When).ToList();
    }

    public static SafetyCopyResult SafetyCopy(string prefix, Downloader.ReportDelegate report)
    {
        var hasGame = File.Exists(GameDbPath);
        var hasAuth = File.Exists(AuthDbPath);
        // With no live files, the result has an empty Game and a null Auth, which RollBackDatabase
        // treats as a copy never written.
        if (!hasGame && !hasAuth) return new SafetyCopyResult();

        Directory.CreateDirectory(LocalBackupDir);
        // A UTC stamp with milliseconds. The game copy and its account copy share it, so
        // PruneBackups groups them as one.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        var gameCopy = Path.Combine(LocalBackupDir, prefix + "-" + stamp + ".db");
        var attempt = 1;
        // On a name clash, the stamp is rebuilt from the current time plus "-1", then "-2", and so
        // on, until neither the .db nor the .auth.db name exists.
        while (File.Exists(gameCopy) || File.Exists(Path.Combine(LocalBackupDir, prefix + "-" + stamp + ".auth.db")))
        {
            stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + "-" + attempt.ToString(CultureInfo.InvariantCulture);
            gameCopy = Path.Combine(LocalBackupDir, prefix + "-" + stamp + ".db");
            attempt++;
        }

        report(-1, "Save: keeping a copy as " + Path.GetFileName(gameCopy));
        string? game = null;
        if (hasGame)
        {
            CopyDatabase(GameDbPath, gameCopy);
            // The copy is verified by existence only, and a missing file aborts before any live
            // file is changed.
            if (!File.Exists(gameCopy)) throw new Exception("The copy of the save could not be written to " + gameCopy + ".");
            game = gameCopy;
        }

        string? auth = null;
        if (hasAuth)
        {
            auth = Path.Combine(LocalBackupDir, prefix + "-" + stamp + ".auth.db");
            CopyDatabase(AuthDbPath, auth);
            if (!File.Exists(auth)) throw new Exception("The copy of the account database could not be written to " + auth + ".");
        }

        // The new copies are protected, so pruning never removes the restore point just taken.
        PruneBackups(BackupsKept, LocalBackupDir, gameCopy, auth ?? string.Empty);
        return new SafetyCopyResult { Game = game ?? string.Empty, Auth = auth };
    }

    /// <summary>
    /// Keeps the newest server .bak files and the newest safety copies (a game copy and its account
    /// copy count as one); protected paths are never removed. Returns how many files were deleted.
    /// </summary>
    public static int PruneBackups(int keep = BackupsKept, string? directory = null, params string[] protect)
    {
        // A missing folder means nothing to prune, and 0 is returned.
        var folder = directory ?? LocalBackupDir;
        if (!Directory.Exists(folder)) return 0;
        // Protected paths are compared as full paths, ignoring case.
        var keepSafe = new HashSet<string>(protect, StringComparer.OrdinalIgnoreCase);
        var removed = 0;
        // A negative keep is treated as 0, which prunes every unprotected file.
        keep = Math.Max(keep, 0);
        try
        {
            // Server .bak files are ranked by last write time, and every one after the newest keep
            // is deleted.
            var oldBackups = Directory.EnumerateFiles(folder, "game.db.*.bak")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList()
                .Skip(keep);
            foreach (var file in oldBackups)
            {
                if (keepSafe.Contains(file.FullName)) continue;
                TryDelete(file.FullName);
                // A file counts as removed only when it is actually gone, since TryDelete ignores
                // errors.
                if (!File.Exists(file.FullName)) removed++;
            }

            // The group key drops ".auth.db" or ".db", so a game copy and its account copy share
            // one key. Groups holding a protected file are left out before ranking, so they are
            // never deleted and do not use up a keep slot. For "pre-restore-<stamp>", IndexOf('-',
            // 4) finds the dash after "restore", and the stamp after it is compared ordinally.
            var oldCopies = Directory.EnumerateFiles(folder)
                .Select(path => Path.GetFileName(path))
                .Where(name => Regex.IsMatch(name, "^pre-(restore|reinstall|edit|undo|rebind)-\\d{8}T\\d{6,}Z(-\\d+)?(\\.auth)?\\.db$", RegexOptions.IgnoreCase))
                .GroupBy(name => Regex.Match(name, "^pre-(?:restore|reinstall|edit|undo|rebind)-\\d{8}T\\d{6,}Z(?:-\\d+)?", RegexOptions.IgnoreCase).Value, StringComparer.OrdinalIgnoreCase)
                .Where(group => !group.Any(name => keepSafe.Contains(Path.Combine(folder, name))))
                // Newest first by the time stamp after the prefix, so no kind of copy outranks a newer one.
                .OrderByDescending(group => group.Key.Substring(group.Key.IndexOf('-', 4) + 1), StringComparer.Ordinal)
                .ToList()
                .Skip(keep);
            // Each file of a pruned group is deleted, so an account copy is never kept without its
            // game copy.
            foreach (var group in oldCopies)
            {
                foreach (var name in group)
                {
                    var path = Path.Combine(folder, name);
                    TryDelete(path);
                    if (!File.Exists(path)) removed++;
                }
            }
        }
        catch { }
        return removed;
    }

    private static FileEntry Entry(string path, string name)
        => new FileEntry { file = name, bytes = new FileInfo(path).Length, sha256 = Hash(path) };

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hexadecimal SHA-256 of the whole file, as stored in the manifest.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// Pooling is off, so disposing a connection closes the database file and it can then be replaced.
    private static SqliteConnection OpenConnection(string path, bool readOnly)
    {
        // A read-only open that fails for any reason silently falls back to read-write.
        if (readOnly) { try { var ro = new SqliteConnection(ConnectionString(path, SqliteOpenMode.ReadOnly)); ro.Open(); return ro; } catch { } }
        var rw = new SqliteConnection(ConnectionString(path, SqliteOpenMode.ReadWrite));
        rw.Open();
        return rw;
    }

    /// <summary>
    /// With pooling off, disposing a connection releases the file, so ReplaceDatabase can replace
    /// it afterwards.
    /// </summary>
    private static string ConnectionString(string path, SqliteOpenMode mode)
        => new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Cache = SqliteCacheMode.Private, Pooling = false }.ToString();

    private static void CopyDatabase(string source, string destination)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("Database not found: " + source);
        // The source is opened without Create, so it must exist. The destination is created if
        // missing.
        using var from = new SqliteConnection(ConnectionString(source, SqliteOpenMode.ReadWrite));
        using var to = new SqliteConnection(ConnectionString(destination, SqliteOpenMode.ReadWriteCreate));
        from.Open();
        Execute(from, "PRAGMA busy_timeout = 5000");
        to.Open();
        // The SQLite online backup copies a consistent image that includes pages still held in the
        // source's write-ahead log.
        from.BackupDatabase(to);
    }

    public static void ReplaceLive(string source)
    {
        // Requires a readable save with at least one account. This method neither stops the server
        // nor takes a safety copy.
        var state = Read(source, readOnly: true);
        if (!state.Ok || !state.HasAccount) throw new Exception("This backup cannot be used as a save: " + state.Problem);
        ReplaceDatabase(source, GameDbPath);
    }

    /// Copies to a temporary file and renames it into place, then drops the old -wal and -shm files.
    private static void ReplaceDatabase(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Copying to a sibling temp file first leaves the source untouched and allows an in-place
        // replacement on the same volume.
        var tmp = destination + ".restore";
        File.Copy(source, tmp, true);
        try
        {
            // File.Replace swaps in the temp file and ignores metadata merge errors. A new
            // destination is simply moved into place.
            if (File.Exists(destination)) File.Replace(tmp, destination, null, true);
            else File.Move(tmp, destination);
        }
        finally { TryDelete(tmp); }
        // The old database's -wal and -shm files are deleted, so a leftover journal is not read
        // alongside the new file.
        TryDelete(destination + "-wal");
        TryDelete(destination + "-shm");
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static int ExecuteAffected(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteNonQuery();
    }

    private static string? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = command.ExecuteScalar();
        // First column of the first row as an invariant string. Both no row and SQL NULL give
        // null.
        return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        // The table name is passed as a parameter, and only real tables count, not views.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
        command.Parameters.AddWithValue("$name", table);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static List<string> Uuids(SqliteConnection connection)
    {
        var uuids = new List<string>();
        using var command = connection.CreateCommand();
        // Skips NULL and whitespace-only uuids.
        command.CommandText = "SELECT uuid FROM users WHERE uuid IS NOT NULL AND TRIM(uuid) <> ''";
        using var reader = command.ExecuteReader();
        while (reader.Read()) uuids.Add(reader.GetString(0));
        return uuids;
    }

    private static bool IsValidAuthDatabase(string path)
    {
        // An account database must pass quick_check and contain either an auth_users or a users
        // table.
        if (!IsValidSqlite(path)) return false;
        try
        {
            using var connection = new SqliteConnection(ConnectionString(path, SqliteOpenMode.ReadOnly));
            connection.Open();
            return TableExists(connection, "auth_users") || TableExists(connection, "users");
        }
        catch { return false; }
    }

    private static bool IsValidSqlite(string path)
    {
        try
        {
            using var connection = new SqliteConnection(ConnectionString(path, SqliteOpenMode.ReadOnly));
            connection.Open();
            // False on any open or query error as well as on a failed check.
            return string.Equals(Scalar(connection, "PRAGMA quick_check"), "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Deletes recursively and ignores any error, such as a file that is still locked.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }

    /// Temp folders for backup and inspection both live under GameFiles.Root/backup-tmp.
    private static string FreshWorkDir()
    {
        var baseDir = Path.Combine(GameFiles.Root, "backup-tmp");
        Directory.CreateDirectory(baseDir);
        // Each call gets its own 32-digit GUID folder, so concurrent backups and inspections do
        // not share files.
        var dir = Path.Combine(baseDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void TryDelete(string? path)
    {
        // A null or missing path does nothing, and delete errors are ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string AppVersion()
    {
        try
        {
            // Prefers the informational version, then the assembly version, then "unknown".
            var version = typeof(SaveData).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return version ?? typeof(SaveData).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>
    /// The manifest is written indented. With no naming policy, the lowercase property names become
    /// its JSON keys as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal sealed class RollbackOutcome
    {
        /// <summary>
        /// Stays true unless the game database was touched and could not be brought back.
        /// </summary>
        public bool GameBack { get; set; } = true;
        public bool AuthBack { get; set; } = true;
        public List<string> Problems { get; } = new();
        public bool Complete => GameBack && AuthBack;
        /// <summary>
        /// The problems joined with "; ", or an empty string when there are none.
        /// </summary>
        public string Problem => string.Join("; ", Problems);
    }

    /// <summary>What the restore has to offer if the database it just wrote turns out to be wrong.</summary>
    public sealed class SafetyCopyResult
    {
        /// <summary>
        /// An empty string means no game copy was written.
        /// </summary>
        public string Game { get; set; } = "";
        /// <summary>
        /// Null when no account database existed to copy.
        /// </summary>
        public string? Auth { get; set; }
    }

    public sealed class LocalBackup
    {
        public string Path { get; set; } = "";
        /// <summary>
        /// Local time, taken from the file name's stamp when present, else the file's write time.
        /// </summary>
        public DateTime When { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>
    /// Serialized to manifest.json in every exported zip; it is not read back here.
    /// </summary>
    private sealed class Manifest
    {
        public int format { get; set; }
        public string? app { get; set; }
        public string? created { get; set; }
        public string? label { get; set; }
        public string? player { get; set; }
        public int users { get; set; }
        public string? clientUuid { get; set; }
        public FileEntry? game { get; set; }
        public FileEntry? auth { get; set; }
    }

    private sealed class FileEntry
    {
        public string? file { get; set; }
        public long bytes { get; set; }
        /// <summary>
        /// Lowercase hexadecimal SHA-256 of the copied database.
        /// </summary>
        public string? sha256 { get; set; }
    }
}
