using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Builds the patched game client from the stock APK, adopts one the user already patched, and
/// keeps the record (state/client.json) that says which release and ports the client in apk\out
/// was made for. The display options are not built in: they are sent at each start.
/// </summary>
public static class ClientBuild
{
    /// <summary>The patch script, fetched like the master data patcher; its arguments are in <see cref="PatchArguments"/>.</summary>
    private const string PatchScript = "patch_client.py";

    /// <summary>A fixed name, so a rebuild or an adoption replaces the client instead of piling up beside it.</summary>
    private const string ClientName = "client.apk";

    /// <summary>The signing key's alias and password: the key only has to stay the same across rebuilds, so an update installs over the old client.</summary>
    private const string KeyAlias = "client";
    private const string KeyPassword = "cagesetup";

    private static string ClientTarget => Path.Combine(GameFiles.ApkDir, "out", ClientName);
    private static string RecordPath => Path.Combine(GameFiles.Root, "state", "client.json");

    /// <summary>What a build or an adoption was made for, and the file it belongs to (name and length, so no hashing on every check).</summary>
    private sealed record Record(string Release, int GrpcPort, int HttpPort, int AuthPort, string Apk, long Length);

    /// <summary>Whether the file is an APK archive: a zip that carries an Android manifest.</summary>
    public static bool LooksLikeApk(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            return archive.GetEntry("AndroidManifest.xml") is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether the APK is one this program built or adopted: every build is patched for 60 fps,
    /// and an adopted client is taken as patched, so the record for this file is the answer.
    /// </summary>
    public static bool HasFpsSupport(string? apk)
    {
        if (apk is null || !File.Exists(apk)) return false;
        var record = ReadRecord();
        return record is not null && record.Apk == Path.GetFileName(apk) && record.Length == new FileInfo(apk).Length;
    }

    /// <summary>Whether the last build or adoption was made by this release, with today's ports, for the client now in apk\out.</summary>
    public static bool BuiltForThisRelease()
    {
        var apk = GameFiles.GetClientApkPath();
        return apk is not null && ReadRecord() == Current(apk);
    }

    /// <summary>Places a client the user already patched where the build would put it, and records it as the current build.</summary>
    public static bool AdoptExternal(string path, Downloader.ReportDelegate report)
    {
        try
        {
            var target = ClientTarget;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A client already dropped in apk\out is adopted where it lies.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(path, target, overwrite: true);
            // The copy keeps the source's time, and the newest APK in apk\out is the client.
            File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            WriteRecord(Current(target));
            report(-1, "APK: " + path + " is used as the patched client (" + target + ")");
            return true;
        }
        catch (Exception ex)
        {
            report(-1, "APK: the file could not be adopted - " + Failure.Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// Decodes the stock APK, patches it for this server's address and ports,
    /// rebuilds, aligns and signs it, and places it in apk\out. A path that is not plain ASCII
    /// builds in a staged copy (see <see cref="BuildWorkdir"/>).
    /// </summary>
    public static async Task<bool> BuildClientApk(Downloader.ReportDelegate report, CancellationToken ct)
    {
        // The stock APK's download address is not known, so the user supplies it.
        if (!File.Exists(GameFiles.ApkStockFile))
        {
            report(-1, "Client: the stock APK is missing (" + GameFiles.ApkStockFile + "). Use Select APK on the game client row of step 3 to choose the stock 3.7.1 APK, then press Download the files again.");
            return false;
        }
        var budget = BuildBudget.Measure();
        report(-1, budget.Describe());
        if (budget.Problem() is { } problem)
        {
            report(-1, problem);
            return false;
        }

        if (!await Toolchain.EnsureJdk(report, ct) || !await Toolchain.EnsureApktool(report, ct) || !await Toolchain.EnsureBuildTools(report, ct))
        {
            report(-1, "Client: the build tools are not available");
            return false;
        }
        var python = await Toolchain.EnsurePython(report, ct);
        if (python is null)
        {
            report(-1, "Client: the Python runtime is not available");
            return false;
        }
        var java = Toolchain.FindJava()!;
        var keytool = Toolchain.FindKeytool(java)!;
        var (zipalign, apksigner) = Toolchain.BuildToolsState;

        var dir = BuildWorkdir.For(GameFiles.ApkDir, out var staged);
        report(-1, BuildWorkdir.Describe(GameFiles.ApkDir, dir, staged));
        var work = BuildWorkdir.WorkTree(dir);
        try
        {
            var script = await Toolchain.GetLunarScript(PatchScript, report, ct);
            Directory.CreateDirectory(work);
            // Every path handed to a tool must be plain ASCII, so a staged build works on copies.
            string Stage(string file)
            {
                if (!staged) return file;
                var copy = Path.Combine(work, Path.GetFileName(file));
                File.Copy(file, copy, overwrite: true);
                return copy;
            }
            if (staged)
            {
                var scripts = Path.Combine(dir, "scripts");
                BuildWorkdir.ReplaceTree(GameFiles.ScriptsDir, scripts);
                script = Path.Combine(scripts, Path.GetRelativePath(GameFiles.ScriptsDir, script));
            }
            var stock = Stage(GameFiles.ApkStockFile);
            var apktool = Stage(GameFiles.ApktoolJar);
            var signer = Stage(apksigner!);

            // The key is kept beside the client, so every rebuild is signed alike.
            var keystore = Path.Combine(GameFiles.ApkDir, "client.keystore");
            var key = File.Exists(keystore) ? Stage(keystore) : staged ? Path.Combine(work, "client.keystore") : keystore;
            if (!File.Exists(key))
            {
                await Downloader.InvokeToolAsync(keytool, new[] { "-genkeypair", "-keystore", key, "-alias", KeyAlias, "-keyalg", "RSA", "-keysize", "2048",
                    "-validity", "10000", "-storepass", KeyPassword, "-keypass", KeyPassword, "-dname", "CN=CageSetup" }, "Client: making the signing key", report, 300, ct);
                if (staged) File.Copy(key, keystore, overwrite: true);
            }

            var heap = "-Xmx" + budget.HeapMb + "m";
            var decoded = Path.Combine(work, "decoded");
            var unsigned = Path.Combine(work, "unsigned.apk");
            var aligned = Path.Combine(work, "aligned.apk");
            var signed = Path.Combine(work, "signed.apk");
            await Downloader.InvokeToolAsync(java, new[] { heap, "-jar", apktool, "d", "-f", "-o", decoded, stock }, "Client: decoding the stock APK", report, 3600, ct);
            await Downloader.InvokeToolAsync(python, PatchArguments(script, decoded), "Client: patching for this server", report, 3600, ct);
            await Downloader.InvokeToolAsync(java, new[] { heap, "-jar", apktool, "b", "-o", unsigned, decoded }, "Client: rebuilding the APK", report, 3600, ct);
            await Downloader.InvokeToolAsync(zipalign!, new[] { "-f", "-p", "4", unsigned, aligned }, "Client: aligning the APK", report, 600, ct);
            await Downloader.InvokeToolAsync(java, new[] { "-jar", signer, "sign", "--ks", key, "--ks-key-alias", KeyAlias,
                "--ks-pass", "pass:" + KeyPassword, "--key-pass", "pass:" + KeyPassword, "--out", signed, aligned }, "Client: signing the APK", report, 600, ct);

            var target = ClientTarget;
            BuildWorkdir.PlaceFile(signed, target);
            WriteRecord(Current(target));
            report(-1, "Patched APK ready: " + target);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            report(-1, "Client: the build failed - " + Failure.Describe(ex));
            return false;
        }
        finally
        {
            // The decoded tree is some 700 MB; a build decodes afresh, so none of it is kept.
            if (staged) BuildWorkdir.CleanupStaging(dir);
            else BuildWorkdir.TryDeleteTree(work);
        }
    }

    /// <summary>
    /// The one place the patch script's call is stated: it patches the decoded tree in place for
    /// the server's address and ports.
    /// </summary>
    private static string[] PatchArguments(string script, string decoded) => new[]
    {
        "-X", "utf8", script, "--input", decoded, "--host", ServerRun.DefaultIp,
        "--grpc-port", ServerRun.GrpcPort.ToString(), "--http-port", ServerRun.HttpPort.ToString(), "--auth-port", ServerRun.AuthPort.ToString(),
    };

    /// <summary>What a client made now for this file would be recorded as.</summary>
    private static Record Current(string apk) => new(
        Diagnostics.AppVersion().ToString(),
        ServerRun.GrpcPort, ServerRun.HttpPort, ServerRun.AuthPort,
        Path.GetFileName(apk), new FileInfo(apk).Length);

    private static Record? ReadRecord()
    {
        try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(RecordPath)); }
        catch { return null; }
    }

    private static void WriteRecord(Record record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        GameInstall.WriteAtomic(RecordPath, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
    }
}
