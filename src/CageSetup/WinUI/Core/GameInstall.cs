using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CageSetup.WinUI.Core;

public static class GameInstall
{
    private const string MasterDataOriginalSha1 = "9b7b1a077e557a5b7d3c63f0ef62a2d39fd1d899";
    internal const string ServerReleaseUrl = "https://github.com/example-dev/lunar-tear/releases/download/v1.0.2/lunar-tear-server-v1.0.2-windows-amd64.zip";
    internal const long ServerZipBytes = 33872763L;
    private const string ServerZipSha256 = "d8f6330a8f3a8788a89ba8ecfc01a5ff40ab566a9c46d9ff6fd0929503dd5f0a";
    private const string MasterUrl = "https://archive.org/download/20240404193219.bin/20240404193219.bin.e";
    internal const long MasterBytes = 7801104L;
    private const string AssetsUrl = "https://archive.org/download/nier_reincarnation_assets/resource_dump_android.7z";
    internal const long AssetsBytes = 14928186871L;
    private const string AssetsSha1 = "49ad027ee838811ecf37dacfbdac1b3e7711253e";
    // The 48.8 GB tree the server expects, plus room to spare.
    internal const double ExtractionNeededGB = 51;

    public static bool ClientReady()
    {
        string apk = GameFiles.GetClientApkPath();
        return apk != null && ClientBuild.LooksLikeApk(apk) && ClientBuild.HasFpsSupport(apk);
    }

    public static bool GameReady() => MissingPart() == null;

    public static string? MissingPart()
    {
        // The checks run in install order, so the first missing block named is the first one to
        // fix.
        if (!GameFiles.ServerFilesPresent()) return "the server binaries are missing";
        if (!GameFiles.MasterDataReady()) return "the master data is missing or not patched";
        if (!GameFiles.GameAssetsPresent()) return "the game assets are missing";
        if (!ClientReady()) return "the patched client is missing";
        if (!ClientBuild.BuiltForThisRelease()) return "the patched client was built by an earlier release: rebuild it in step 3";
        return null;
    }

    public static GameState Detect() => new()
    {
        ServerFiles = GameFiles.ServerFilesPresent(),
        MasterPatched = GameFiles.MasterDataReady(),
        ClientApk = GameFiles.GetClientApkPath(),
        GameAssets = GameFiles.GameAssetsPresent(),
        FreeGB = GameFiles.FreeSpaceGB()
    };

    public sealed class GameState
    {
        public bool ServerFiles, MasterPatched, GameAssets;
        public string? ClientApk;
        public double FreeGB;
        /// <summary>
        /// This headline does not check whether the client was built for this release, so it can
        /// say ready while MissingPart still names the client.
        /// </summary>
        public string Headline => (ServerFiles && MasterPatched && ClientApk != null && GameAssets) ? "All game files are ready" : "Game files incomplete";
    }

    public sealed record VerifyResult(string Block, bool Ok, string Detail, string Advice);

    internal readonly record struct ServerZipRecord(string Url, long Bytes, string Sha256)
    {
        public static readonly ServerZipRecord None = new(string.Empty, 0L, string.Empty);

        public bool NamesSomeUrl => Url.Length > 0;

        public static ServerZipRecord Read(string path)
        {
            if (!File.Exists(path)) return None;
            try
            {
                string[] lines = File.ReadAllLines(path);
                if (lines.Length < 3) return None;
                string url = lines[0].Trim();
                // A length that does not parse stays zero, and the check below then rejects the
                // record.
                long.TryParse(lines[1].Trim(), out long bytes);
                string sha256 = lines[2].Trim();
                // A record with an empty URL, a non-positive length or a hash that is not 64
                // characters long counts as no record at all, so Certifies then returns false.
                if (url.Length == 0 || bytes <= 0L || sha256.Length != 64) return None;
                return new ServerZipRecord(url, bytes, sha256);
            }
            catch (Exception exception)
            {
                AgentLog.Write(GameFiles.Root, $"Server binaries: the archive record could not be read ({Failure.Describe(exception)})");
                return None;
            }
        }

        public bool Certifies(string url, long length, Func<string> sha256)
        {
            if (Url.Length == 0) return false;
            if (!Url.Equals(url, StringComparison.OrdinalIgnoreCase)) return false;
            if (Bytes != length) return false;
            // The hash delegate runs last, so a mismatched URL or length never pays for hashing
            // the whole archive.
            return Sha256.Equals(sha256(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static List<VerifyResult> Verify() =>
    [
        VerifyServer(),
        VerifyMaster(),
        VerifyClient(),
        VerifyAssets()
    ];

    public static string Summary(IReadOnlyList<VerifyResult> results)
    {
        int broken = results.Count(result => !result.Ok);
        if (broken == 0) return "All four game sources look intact.";
        // The message uses singular or plural to match the count, and says that completed blocks
        // are kept.
        return broken + (broken == 1 ? " block needs attention" : " blocks need attention") + " · press Download the files to repair it, completed blocks are kept.";
    }

    private static VerifyResult VerifyServer()
    {
        // ServerFilesPresent checks both the executable and server\bin; finding only the
        // executable means the binaries are incomplete.
        if (GameFiles.ServerFilesPresent())
            return new VerifyResult("Server binaries", true, "wizard.exe and server\\bin are present", "");
        if (File.Exists(GameFiles.ServerExe))
            return new VerifyResult("Server binaries", false, "server\\bin is missing", "Press Download the files: the server binaries are fetched again.");
        return new VerifyResult("Server binaries", false, "not downloaded", "Press Download the files to fetch the server binaries.");
    }

    private static VerifyResult VerifyMaster()
    {
        string file = GameFiles.MasterFile;
        if (!File.Exists(file))
            return new VerifyResult("Master data", false, "not downloaded", "Press Download the files to fetch and patch the master data.");
        if (GameFiles.MasterDataReady())
            return new VerifyResult("Master data", true, "patched (content unlocked to 2030)", "");
        // A file whose hash is the original's has never been patched.
        if (GameFiles.MasterDataHash().Equals(MasterDataOriginalSha1, StringComparison.OrdinalIgnoreCase))
            return new VerifyResult("Master data", false, "the original file is here, the patcher has not run", "Press Download the files to patch it.");
        string backup = file + ".original";
        if (File.Exists(backup) && HashHelper.Sha1(backup).Equals(MasterDataOriginalSha1, StringComparison.OrdinalIgnoreCase))
            return new VerifyResult("Master data", false, "the previous patch did not produce a valid file", "Press Download the files to patch it again.");
        // An unknown hash is reported as fine, matching GetMasterData, which keeps such a file as
        // is.
        return new VerifyResult("Master data", true, "present, unrecognized hash (kept as is on the next download)", "");
    }

    private static VerifyResult VerifyClient()
    {
        string? apk = GameFiles.GetClientApkPath();
        if (apk == null)
            return new VerifyResult("Game client (APK)", false, "not built", "Press Download the files to download and patch it. If the stock download keeps failing, use Select APK.");
        if (!ClientBuild.LooksLikeApk(apk))
            return new VerifyResult("Game client (APK)", false, "the file is not a valid APK archive", "Delete it and press Download the files, or use Select APK with a file you downloaded yourself.");
        long length = new FileInfo(apk).Length;
        bool fps = ClientBuild.HasFpsSupport(apk);
        bool current = ClientBuild.BuiltForThisRelease();
        // The client counts as ready only when it is a valid APK with 60 fps support and was built
        // for this release.
        bool ready = ClientReady() && current;
        string detail = $"{(length / 1048576.0):N1} MB, {(current ? "built for this release" : "built by an earlier release")}{(fps ? ", 60 fps support" : ", no 60 fps support")}";
        string advice = ready ? "" : "Press Download the files to build it; the game files already on disk are kept.";
        return new VerifyResult("Game client (APK)", ready, detail, advice);
    }

    private static VerifyResult VerifyAssets()
    {
        // The true argument is passed on to AssetsStatusNow unchanged.
        switch (GameFiles.AssetsStatusNow(true))
        {
            case GameFiles.AssetsStatus.Missing:
                bool hasArchive = File.Exists(GameFiles.AssetsArchive);
                return new VerifyResult("Game assets", false,
                    hasArchive ? "the archive is downloaded but not extracted" : "not downloaded",
                    hasArchive ? "Press Download the files to extract the archive that is already here." : "Press Download the files to download and extract the game assets.");
            case GameFiles.AssetsStatus.Partial:
                long part = GameFiles.AssetsBytesOnDisk();
                // A negative size means the folder size could not be read.
                string partSize = part < 0 ? "the folder size could not be read" : $"{part / 1073741824.0:N1} GB on disk";
                return new VerifyResult("Game assets", false,
                    $"the extraction is incomplete ({partSize})",
                    "Press Download the files to extract again; the downloaded archive is kept.");
            default:
                long bytes = GameFiles.AssetsBytesOnDisk();
                return bytes < 0
                    ? new VerifyResult("Game assets", true, "complete, but the folder size could not be read", "")
                    : new VerifyResult("Game assets", true, $"complete ({bytes / 1073741824.0:N1} GB on disk)", "");
        }
    }

    /// <summary>Downloads and validates all four blocks: server, master data, client, game assets. Returns true when all are ready.</summary>
    public static async Task<bool> InstallAllAsync(Downloader.ReportDelegate report, CancellationToken ct)
    {
        // The blocks run one after another, and a failed block does not stop the rest, so every
        // block that can finish does.
        bool server = await GetServerBinaries(report, ct);
        bool master = await GetMasterData(report, ct);
        bool client = await GetClientApk(report, ct);
        bool assets = await GetGameAssets(report, ct);
        var missing = new List<string>();
        if (!server) missing.Add("server binaries");
        if (!master) missing.Add("master data");
        if (!client) missing.Add("game client (APK)");
        if (!assets) missing.Add("game assets");
        bool all = missing.Count == 0;
        if (all)
            report(-1, "All game files are ready");
        else
            report(-1, $"Could not prepare: {string.Join(", ", missing)}. Completed blocks are kept; press Download the files to retry. Open the log for details.");
        return all;
    }

    /// <summary>Downloads the server binaries from the latest public lunar-tear release (pinned to the known-good release).</summary>
    public static async Task<bool> GetServerBinaries(Downloader.ReportDelegate report, CancellationToken ct = default)
    {
        report(-1, @"Server: downloading the binaries (GitHub Releases)");
        if (GameFiles.ServerFilesPresent()) { report(-1, "Server binaries already present"); return true; }

        string url = await GameFiles.GetLatestServerUrlAsync();
        string zip = Path.Combine(GameFiles.Downloads, "lunar-tear-server.zip");

        await FetchServerZipAsync(url, zip, report, ct);

        // Extract and place the binaries into server\ (always reached, even after a download error, so
        // an archive that is already on disk can still be extracted).
        string temp = Path.Combine(Path.GetTempPath(), "lunartear-bin-" + Guid.NewGuid().ToString("N"));
        try
        {
            // This runs even when the fetch above failed, so an archive already on disk can still
            // be extracted.
            await Downloader.ExtractZipAsync(zip, temp, report);
            report(-1, "Extracting the server binaries... placing into server\\");
            // An archive holding one top-level folder has that folder's contents placed; with no
            // folder, or with the executable itself at the root, the files at the temp root are
            // placed instead.
            string? src = File.Exists(Path.Combine(temp, ServerRun.ExeName)) ? null : Directory.GetDirectories(temp).FirstOrDefault();
            // Short of the executable at the root, directories are looked for first, so an archive
            // holding both a folder and loose root files places only that folder.
            if (src == null) src = temp;   // binaries at the root of the archive
            Directory.CreateDirectory(GameFiles.WorkServerDir);
            foreach (string entry in Directory.EnumerateFileSystemEntries(src))
            {
                string dest = Path.Combine(GameFiles.WorkServerDir, Path.GetFileName(entry));
                if (Directory.Exists(entry)) CopyTree(entry, dest);
                else File.Copy(entry, dest, overwrite: true);
            }
        }
        finally { try { Directory.Delete(temp, true); } catch { } }
        if (GameFiles.ServerFilesPresent()) { report(-1, "Server binaries ready"); return true; }
        // An empty URL means nothing was fetched, so the message names the cause instead of the
        // extraction.
        report(-1, string.IsNullOrWhiteSpace(url)
            ? "Server binaries not downloaded: no release URL could be resolved."
            : "Server binaries not found after extraction");
        return false;
    }

    /// <summary>Brings the pinned server archive to disk, keeping a valid archive already there. A
    /// failure does not abort the caller: an archive left on disk can still be extracted, and the
    /// next press resumes the partial download through the range request.</summary>
    private static async Task FetchServerZipAsync(string url, string zip, Downloader.ReportDelegate report, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            report(-1, "Server binaries: no release URL could be resolved, the server binaries cannot be downloaded right now.");
            return;
        }
        bool pinned = url.Equals(ServerReleaseUrl, StringComparison.OrdinalIgnoreCase);
        string record = zip + ".url";
        // The pinned URL is checked by byte length alone; any other URL must match the ledger's
        // URL, length and SHA-256, with the hash computed only after the cheaper checks pass.
        bool reusable = CanReuseServerZip(url, pinned ? ServerReleaseUrl : null, record, zip);
        // Stale means an archive is on disk under a ledger naming some URL, yet it was not
        // accepted for this one, so it belongs to another release.
        bool stale = !reusable && File.Exists(zip) && ServerZipRecord.Read(record).NamesSomeUrl;
        if (reusable)
            report(-1, "Server binaries: using the archive already downloaded from " + url);
        else
        {
            DateTime before = File.GetLastWriteTimeUtc(zip);
            await Downloader.SendDownloadAsync(url, zip, "Server binaries", pinned ? ServerZipBytes : 0, "",
                pinned ? ServerZipSha256 : "", 6, report, ct);
            // A download that succeeded has just moved a new file over the stale archive.
            stale &= File.GetLastWriteTimeUtc(zip) == before;
            // A stale archive is removed only when no partial download remains, because a .part
            // file means the old archive was not replaced and the next press may still resume into
            // it.
            if (stale && !File.Exists(zip + ".part")) TryDeleteFile(zip);
        }
        // Ledger what the archive on disk is: a file left there by a release that no longer resolves
        // can still be extracted under the URL asked for here, while a stale archive kept beside a
        // partial download keeps the ledger of its own release.
        if (File.Exists(zip))
        {
            if (!stale)
            {
                string sha256 = HashHelper.Sha256(zip);
                WriteAtomic(record, url + Environment.NewLine + new FileInfo(zip).Length + Environment.NewLine + sha256 + Environment.NewLine);
            }
        }
        else TryDeleteFile(record);
    }

    /// <summary>Whether an archive already on disk may stand in for a fresh download. The pinned
    /// release answers to its published bytes, which predate the ledger and are too large to
    /// re-hash on every press; any other release is reused only under the URL, length, and SHA-256
    /// that were read when this archive was written, so a moved tag's file does not pass under a
    /// different release's name, and the partial-file guard is decided against the very release
    /// being asked for rather than one the setup already knows is superseded.</summary>
    internal static bool CanReuseServerZip(string url, string? pinnedUrl, string recordPath, string zipPath)
    {
        if (!File.Exists(zipPath)) return false;
        try
        {
            long length = new FileInfo(zipPath).Length;
            // An empty file left by an interrupted write is never reused.
            if (length == 0L) return false;
            // The pinned archive is trusted on its published length, 33872763 bytes, without
            // re-hashing.
            if (pinnedUrl != null && url.Equals(pinnedUrl, StringComparison.OrdinalIgnoreCase))
                return length == ServerZipBytes;
            return ServerZipRecord.Read(recordPath).Certifies(url, length, () => HashHelper.Sha256(zipPath));
        }
        catch (Exception exception)
        {
            AgentLog.Write(GameFiles.Root, $"Server binaries: the downloaded archive could not be checked ({Failure.Describe(exception)})");
            return false;
        }
    }

    private static void TryDeleteFile(string path)
    {
        // A superseded archive and its ledger are best-effort housekeeping: a file that cannot be
        // removed is soft cleanup the next fetch answers for, not a reason to stop preparing the server.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) { AgentLog.Write(GameFiles.Root, $"Server binaries: {path} not removed ({Failure.Describe(exception)})"); }
    }

    /// <summary>Writes through a sibling file and a single replacing move, never truncating the target.
    /// A crash in the middle of the write leaves the prior complete record in place.</summary>
    internal static void WriteAtomic(string path, string contents)
    {
        string sibling = path + ".tmp";
        File.WriteAllText(sibling, contents);
        // The replacing move keeps the old record whole until the new one is complete.
        File.Move(sibling, path, overwrite: true);
    }

    /// <summary>Whether the master data is a usable archive: present, of an acceptable size, and
    /// readable as a zip archive with at least one entry.</summary>
    private static bool IsMasterDataUsable(string filePath)
    {
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists || info.Length < 1_024) return false;
            using var stream = File.OpenRead(filePath);
            using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
            return archive.Entries.Count > 0;
        }
        catch { return false; }
    }

    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        foreach (string dir in Directory.EnumerateDirectories(source)) CopyTree(dir, Path.Combine(target, Path.GetFileName(dir)));
    }

    /// <summary>Downloads the master data from an archive.org mirror (7.8 MB, verifies SHA1) and patches it.</summary>
    public static async Task<bool> GetMasterData(Downloader.ReportDelegate report, CancellationToken ct)
    {
        report(-1, "Server: preparing the master data");
        string file = GameFiles.MasterFile;

        if (File.Exists(file))
        {
            if (GameFiles.MasterDataReady())
            {
                report(-1, "Master data already patched");
                return true;
            }
            string hash = HashHelper.Sha1(file);
            if (hash.Equals(MasterDataOriginalSha1, StringComparison.OrdinalIgnoreCase))
            {
                report(-1, "Master data is the original file: patching it now");
                return await PatchMasterData(file, file, report, ct);
            }
            string backup = file + ".original";
            // The original is restored from the backup only when that backup still hashes to the
            // known original.
            if (File.Exists(backup) && HashHelper.Sha1(backup).Equals(MasterDataOriginalSha1, StringComparison.OrdinalIgnoreCase))
            {
                report(-1, "The previous patch did not produce a valid master data: restoring the original and retrying.");
                try { File.Copy(backup, file, overwrite: true); }
                catch (Exception exception)
                {
                    report(-1, "Cannot restore the original master data: " + Failure.Describe(exception));
                    return false;
                }
                return await PatchMasterData(file, file, report, ct);
            }
            // A file with an unknown hash is kept only if it opens as a zip with at least one
            // entry and is at least 1024 bytes.
            if (!IsMasterDataUsable(file))
            {
                report(-1, "The master data supplied at " + file + " cannot be read; it was left untouched and is not used.");
                return false;
            }
            // The .patched marker records the hash of a file the user supplied, so later checks
            // take it as ready without running the patcher.
            await File.WriteAllTextAsync(file + ".patched", hash, ct);
            report(-1, $"Master data supplied by the user (SHA1 {hash}): keeping it as is");
            return true;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await Downloader.SendDownloadAsync(MasterUrl, file, "Master data", MasterBytes, MasterDataOriginalSha1, "", 6, report, ct);
        if (!File.Exists(file)) return false;
        return await PatchMasterData(file, file, report, ct);
    }

    /// <summary>Runs the repository's masterdata patcher.</summary>
    public static async Task<bool> PatchMasterData(string inputFile, string outputFile, Downloader.ReportDelegate report, CancellationToken ct)
    {
        string? python = await Toolchain.EnsurePython(report, ct);
        if (python == null)
        {
            report(-1, "Cannot patch the master data: the Python runtime is not available");
            return false;
        }
        // Back up the original once.
        string backup = inputFile + ".original";
        // The backup is made only once, so a second run never overwrites the true original with an
        // already patched file.
        if (!File.Exists(backup))
            File.Copy(inputFile, backup, overwrite: true);

        try
        {
            string script = await Toolchain.GetLunarScript("patch_masterdata.py", report, ct);
            await Downloader.InvokeToolAsync(python, new[] { "-X", "utf8", script, "--input", inputFile, "--output", outputFile }, "Patching the master data (content unlocked to 2030)", report, 3600, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            report(-1, ex.Message);
            // On failure the output goes back to the original and the marker is removed, so
            // detection never sees a half-patched file as ready.
            try { if (File.Exists(backup)) File.Copy(backup, outputFile, overwrite: true); } catch { /* best effort */ }
            try { if (File.Exists(outputFile + ".patched")) File.Delete(outputFile + ".patched"); } catch { /* best effort */ }
            return false;
        }
        // The marker holds the SHA-1 of the patched output, which lets a later check tell whether
        // the file has changed since.
        string hash = HashHelper.Sha1(outputFile);
        await File.WriteAllTextAsync(outputFile + ".patched", hash, ct);
        report(-1, $"Master data patched: {new FileInfo(outputFile).Length / 1048576.0} MB (SHA1 {hash})");
        return true;
    }

    public static async Task<bool> GetClientApk(Downloader.ReportDelegate report, CancellationToken ct)
    {
        report(-1, "Client: preparing the patched APK");
        // Ports are chosen before the build, since the client is built for this server.
        await ServerRun.ChoosePortsForConflictAsync(GameFiles.ServerDir, report, ct);
        // A client that is present but built by an earlier release is rebuilt.
        if (ClientReady() && ClientBuild.BuiltForThisRelease())
        {
            report(-1, $"Patched APK already present: {GameFiles.GetClientApkPath()}");
            return true;
        }
        return await ClientBuild.BuildClientApk(report, ct);
    }

    /// <summary>Downloads and extracts the game assets (14.9 GB compressed, 48.8 GB extracted).</summary>
    public static async Task<bool> GetGameAssets(Downloader.ReportDelegate report, CancellationToken ct)
    {
        report(-1, @"Server: downloading the game assets (long operation)");
        if (GameFiles.GameAssetsPresent()) { report(-1, "Game assets already present"); return true; }

        string archive = GameFiles.AssetsArchive;
        bool archiveReady = false;
        // The SHA-1 is computed only when the length matches exactly, so a wrong-sized archive
        // never pays for a 14.9 GB hash.
        if (File.Exists(archive) && new FileInfo(archive).Length == AssetsBytes)
        {
            report(-1, "Checking the already downloaded archive (SHA1)...");
            archiveReady = HashHelper.Sha1(archive).Equals(AssetsSha1, StringComparison.OrdinalIgnoreCase);
            if (!archiveReady) report(-1, "The local archive does not match its checksum: downloading it again.");
        }
        if (archiveReady)
            report(-1, "Using the already downloaded archive: " + archive);
        else
        {
            // A complete archive that does not match is deleted, so the download starts again from
            // nothing.
            if (File.Exists(archive)) { report(-1, "The local archive has a different size: downloading it again."); File.Delete(archive); }
            long existing = 0;
            if (File.Exists(archive + ".part"))
            {
                existing = new FileInfo(archive + ".part").Length;
                // When a .part.state file exists, the partial download counts as zero bytes toward
                // the disk-space estimate.
                if (File.Exists(archive + ".part.state")) existing = 0;
            }
            // The space needed goes down by the bytes already downloaded, so a resumed download
            // asks for less.
            double needed = GameFiles.AssetsDiskRequirementGB(existing);
            double free = GameFiles.FreeSpaceGB();
            if (free < needed)
            {
                report(-1, $"Not enough disk space: about {needed:N1} GB free in the game files folder are required (you have {free} GB). Free up space, or use Choose local files to point the setup at another drive.");
                return false;
            }
            await Downloader.SendDownloadAsync(AssetsUrl, archive, "Game assets (14.9 GB)", AssetsBytes, AssetsSha1, "", 6, report, ct);
        }

        Directory.CreateDirectory(GameFiles.AssetsDir);
        // This check runs after the download as well, since the archive now takes up space on the
        // same drive.
        if (GameFiles.FreeSpaceGB() < ExtractionNeededGB)
        {
            report(-1, $"Not enough disk space: extracting the assets needs about {ExtractionNeededGB} GB free (you have {GameFiles.FreeSpaceGB()} GB). Free up space, or use Choose local files to point the setup at another drive.");
            return false;
        }
        // An extraction replaces the asset tree the server expects: keep the server's own master
        // data through it, and hand it back once it is done or stopped.
        GameFiles.MarkAssetsPartial();
        // A detached copy (not a hard link): it survives the extraction writing over its source.
        string backup = Path.Combine(Path.GetTempPath(), "lunartear-master.bak");
        bool hadMaster = File.Exists(GameFiles.MasterFile);
        // The master data is copied out because the extraction writes into the folder that holds
        // it.
        if (hadMaster) File.Copy(GameFiles.MasterFile, backup, overwrite: true);
        bool success = false;
        try
        {
            await Downloader.Extract7zAsync(archive, GameFiles.AssetsDir, "Extracting game assets (48.8 GB)", report, ct);
            success = true;
        }
        finally
        {
            // Restored here rather than in the block above, so a cancelled or failed extraction
            // hands the file back too: otherwise it leaves as a bare file, which the next detection
            // takes for the unpatched original and the next attempt starts from.
            if (hadMaster && File.Exists(backup))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GameFiles.MasterFile)!);
                File.Copy(backup, GameFiles.MasterFile, overwrite: true);
                File.Delete(backup);
                report(-1, "Master data restored after extraction");
            }
        }
        // A clean finish is not enough: the tree must also look complete before it is marked as
        // such.
        if (success && GameFiles.AssetsTreeLooksComplete())
        {
            // The tree is whole, so a server re-run after this setup must no longer take it for one
            // being extracted.
            GameFiles.MarkAssetsComplete();
            report(-1, "Game assets ready");
            return true;
        }
        // Every path that fails leaves the tree marked partial, so the next check reports an
        // extraction that is incomplete.
        GameFiles.MarkAssetsPartial();
        report(-1, success ? "The extraction did not produce a complete asset tree" : "Game assets not detected after extraction");
        return false;
    }
}
