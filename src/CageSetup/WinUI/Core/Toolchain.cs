/*
 * Finds or fetches the external tools needed to rebuild an APK: a JDK with keytool, apktool,
 * zipalign and apksigner, an embedded Python with three modules, and helper scripts. Each Ensure
 * method first searches local directories (and PATH for java). Only when a tool is missing does it
 * download and extract an archive, then search again and send the outcome to the caller's report
 * delegate. The java.exe and python.exe paths found are cached in static fields and reused by
 * later calls. EnsurePython also edits the embedded runtime's ._pth file and may install modules
 * from PyPI wheels.
 */
using System.IO;
using System.Net.Http;
using System.Text;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Ensures that the local tools needed for patching and rebuilding the Android APK are
/// available: apktool 3.0.3, the Java JDK 17, the Android build tools (zipalign and
/// apksigner), an embedded Python runtime and the lunar-scripts are downloaded automatically
/// the first time they are needed - nothing has to be installed by the user beforehand.
/// </summary>
public static class Toolchain {
    static string? _javaExe;
    static string? _pythonExe;

    /// <summary>
    /// Walks each directory tree in array order and returns the first file named leaf that passes
    /// filter, so the array order sets the priority. Missing directories are skipped. An
    /// enumeration exception abandons that directory silently and moves on to the next.
    /// </summary>
    static string? FindInDirectories(IEnumerable<string> directories, string leaf,
                                     Func<string, bool>? filter = null)
    {
        foreach (var directory in directories) {
            if (!Directory.Exists(directory)) continue;
            try {
                foreach (var path in Directory.EnumerateFiles(directory, leaf,
                                         SearchOption.AllDirectories)) {
                    if (filter is null || filter(path)) return path;
                }
            } catch { }
        }
        return null;
    }

    public static string? FindJava()
    {
        // The cached path is reused only while the file still exists. A null cache, left when
        // nothing was found last time, always leads to a fresh search.
        if (_javaExe is not null && File.Exists(_javaExe)) return _javaExe;
        // JdkDir is searched before ToolsDir, and any java.exe whose path contains android-sdk is
        // skipped.
        var found = FindInDirectories(new[] { GameFiles.JdkDir, GameFiles.ToolsDir }, "java.exe",
            filter: path => !path.Contains("android-sdk", StringComparison.OrdinalIgnoreCase));
        if (found is null) {
            // The PATH fallback splits on ';' and checks only the top level of each entry, not its
            // subfolders. An entry that makes Path.Combine throw is skipped.
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var directory in path.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                try {
                    var candidate = Path.Combine(directory.Trim(), "java.exe");
                    if (File.Exists(candidate)) { found = candidate; break; }
                } catch { }
            }
        }
        // A null result is stored too, and the check above treats it as no cache.
        _javaExe = found;
        return found;
    }

    public static string? FindKeytool(string? java = null)
    {
        // keytool is first looked for in the same directory as java.exe. A java.exe with no
        // keytool beside it falls through to a search of JdkDir alone.
        java ??= FindJava();
        if (java is not null) {
            var candidate = Path.Combine(Path.GetDirectoryName(java) ?? "", "keytool.exe");
            if (File.Exists(candidate)) return candidate;
        }
        // The always-true filter accepts the first keytool.exe found anywhere under JdkDir.
        return FindInDirectories(new[] { GameFiles.JdkDir }, "keytool.exe", _ => true);
    }

    /// <summary>
    /// Makes sure that a Java runtime with keytool is available on this machine;
    /// otherwise the JDK 17 is downloaded and extracted.
    /// </summary>
    public static async Task<bool> EnsureJdk(Downloader.ReportDelegate report, CancellationToken ct)
    {
        var java = FindJava();
        var keytool = FindKeytool(java);
        // Success needs both tools, so a java without keytool still leads to the download.
        if (java is not null && keytool is not null) {
            report(-1, $"Java runtime: {java}");
            return true;
        }
        if (java is not null) report(-1, $"Java runtime without keytool: {java} - the JDK is downloaded instead");
        report(-1, "Toolchain: downloading the Java JDK 17 (about 182 MB)");
        const string url = "https://github.com/adoptium/temurin17-binaries/releases/download/jdk-17.0.20.1%2B1/OpenJDK17U-jdk_x64_windows_hotspot_17.0.20.1_1.zip";
        var archive = Path.Combine(GameFiles.Downloads, "jdk17.zip");
        await Downloader.SendDownloadAsync(url, archive, "Java JDK 17", 190817615L, "", "e53a79c3c3d86865bd7e787903884331068e71321714ffd44f145785affc7cb0", 6, report, ct);
        await Downloader.ExtractZipAsync(archive, GameFiles.JdkDir, report);
        // Clearing the cache forces FindJava to rescan. That way a java found earlier without
        // keytool, for example on PATH, gives way to the freshly extracted one in JdkDir, which is
        // searched first.
        _javaExe = null;
        java = FindJava();
        keytool = FindKeytool(java);
        if (java is not null && keytool is not null) {
            report(-1, $"Java runtime ready: {java}");
            return true;
        }
        report(-1, "Java runtime missing after extraction");
        return false;
    }

    public static async Task<bool> EnsureApktool(Downloader.ReportDelegate report, CancellationToken ct)
    {
        // The jar's existence alone counts as installed; its contents are not checked.
        if (File.Exists(GameFiles.ApktoolJar)) {
            report(-1, $"apktool: {GameFiles.ApktoolJar}");
            return true;
        }
        report(-1, "Toolchain: downloading apktool (about 15 MB)");
        const string url = "https://github.com/iBotPeaches/Apktool/releases/download/v3.0.3/apktool_3.0.3.jar";
        await Downloader.SendDownloadAsync(url, GameFiles.ApktoolJar, "apktool", 15478013L, "", "dbf930b076c6b9be08d57c449cacefc3bdd6b71ebd59b3066fc0e1f5b14f9423", 6, report, ct);
        // The result reflects only whether the jar exists after the download call.
        return File.Exists(GameFiles.ApktoolJar);
    }

    static string? FindBuildTool(string leaf)
    {
        // Both the CageSetup package and the old tools\ location are searched.
        // Versioned subdirectories rank above a loose leaf file, and the newest
        // installed version wins.
        var bases = new[] {
            GameFiles.BuildToolsDir,
            Path.Combine(GameFiles.ToolsDir, "android-sdk", "build-tools")
        };
        // Each candidate pairs a parsed folder version with a tool path so the candidates can be
        // ranked.
        var candidates = new List<(Version Version, string Path)>();
        foreach (var baseDir in bases) {
            if (!Directory.Exists(baseDir)) continue;
            try {
                foreach (var subdir in Directory.GetDirectories(baseDir)) {
                    var version = ParseToolVersion(Path.GetFileName(subdir));
                    // Only the first match inside each subdirectory is kept.
                    var inner = Directory.EnumerateFiles(subdir, leaf, SearchOption.AllDirectories).FirstOrDefault();
                    if (inner is not null) candidates.Add((version, inner));
                }
                var direct = Path.Combine(baseDir, leaf);
                // A loose file gets Version(0,0), which has no build part and so sorts below any
                // parsed version, even 0.0.0.
                if (File.Exists(direct)) candidates.Add((new Version(0, 0), direct));
            } catch { }
        }
        // Example: subdirectories 34.0.0 and 35.0.0 that both hold zipalign.exe give two
        // candidates, and the descending order returns the 35.0.0 path. An empty list yields null.
        return candidates.OrderByDescending(entry => entry.Version).Select(entry => entry.Path).FirstOrDefault();
    }

    static Version ParseToolVersion(string name)
    {
        // build-tools subdirectories are named e.g. 35.0.0; a name without digits
        // gets version 0.0.
        var match = System.Text.RegularExpressions.Regex.Match(name, @"(\d+)(?:\.(\d+))?(?:\.(\d+))?");
        // Only the first run of digits counts: "android-14" parses as 14.0.0 and "35.0.0-rc1" as
        // 35.0.0. A missing minor or build group becomes 0.
        if (!match.Success) return new Version(0, 0);
        var major = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var minor = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        var build = match.Groups[3].Success ? int.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        return new Version(major, minor, build);
    }

    /// <summary>
    /// Paths of zipalign and apksigner, or null where a tool is not found.
    /// </summary>
    public static (string? ZipAlign, string? ApkSigner) BuildToolsState
        => (FindBuildTool("zipalign.exe"), FindBuildTool("apksigner.jar"));

    public static async Task<bool> EnsureBuildTools(Downloader.ReportDelegate report, CancellationToken ct)
    {
        // BuildToolsState searches the disk again on every access; nothing is cached.
        var (zipalign, apksigner) = BuildToolsState;
        if (zipalign is not null && apksigner is not null) {
            report(-1, $"Android build tools: {zipalign}");
            return true;
        }
        report(-1, "Toolchain: downloading the Android build tools (about 60 MB)");
        const string url = "https://dl.google.com/android/repository/build-tools_r35_windows.zip";
        var archive = Path.Combine(GameFiles.Downloads, "build-tools.zip");
        await Downloader.SendDownloadAsync(url, archive, "Android build tools", 59878107L, "", "5753c679a1b90bcf6fbc9945a2ce39dfb9e74f1df0831a1e1866ae5b594326f0", 6, report, ct);
        // The archive is extracted into BuildToolsDir, and the recheck below ranks what was
        // extracted alongside any older copies.
        await Downloader.ExtractZipAsync(archive, GameFiles.BuildToolsDir, report);
        var recheck = BuildToolsState;
        if (recheck.ZipAlign is not null && recheck.ApkSigner is not null) {
            report(-1, "Android build tools ready");
            return true;
        }
        report(-1, "Android build tools missing after extraction");
        return false;
    }

    /// <summary>
    /// Makes sure that lunar-scripts.py works on this machine.
    /// </summary>
    public static async Task<string?> EnsurePython(Downloader.ReportDelegate report, CancellationToken ct)
    {
        var python = Path.Combine(GameFiles.PythonDir, "python.exe");
        // A cached interpreter is returned only if the module import test still passes; otherwise
        // the setup runs again.
        if (_pythonExe is not null && await TestPythonModulesAsync(_pythonExe, ct))
            return _pythonExe;
        // The runtime archive is downloaded only when python.exe is absent. An existing install is
        // kept even if its modules are missing.
        if (!File.Exists(python)) {
            report(-1, "Toolchain: downloading the Python runtime (about 11 MB)");
            const string url = "https://www.python.org/ftp/python/3.12.10/python-3.12.10-embed-amd64.zip";
            var archive = Path.Combine(GameFiles.Downloads, "python-embed.zip");
            await Downloader.SendDownloadAsync(url, archive, "Python runtime", 11133606L, "", "4acbed6dd1c744b0376e3b1cf57ce906f9dc9e95e68824584c8099a63025a3c3", 6, report, ct);
            await Downloader.ExtractZipAsync(archive, GameFiles.PythonDir, report);
        }
        if (!File.Exists(python)) {
            report(-1, "Python runtime missing after extraction");
            return null;
        }
        try {
            // The embedded Python ignores site-packages until "import site" is active,
            // so the commented-out line in the ._pth file is enabled and
            // Lib\site-packages is added to the search path.
            var pth = Directory.EnumerateFiles(GameFiles.PythonDir, "python*._pth").FirstOrDefault();
            // Lines such as "#import site" or "  # import site" become "import site", and all
            // other lines are kept. Any failure while reading or writing the file is ignored, and
            // the import test below then decides the outcome.
            if (pth is not null) {
                var contents = File.ReadAllLines(pth);
                contents = contents
                    .Select(line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*#\s*import site") ? "import site" : line)
                    .ToArray();
                // The site-packages entry is appended on every run, and the lines pass through
                // DoNotRepeat before being written back.
                contents = contents.Append(@"Lib\site-packages").DoNotRepeat().ToArray();
                File.WriteAllLines(pth, contents);
            }
        } catch { }
        // The path is cached before testing, so a later call tests this interpreter again instead
        // of starting over.
        _pythonExe = python;
        if (await TestPythonModulesAsync(python, ct)) {
            report(-1, "Python runtime ready");
            return python;
        }
        // Modules are missing - the wheels (zip archives) are downloaded and extracted into site-packages.
        var site = Path.Combine(GameFiles.PythonDir, "Lib", "site-packages");
        Directory.CreateDirectory(site);
        // These are the packages behind the modules the test imports; Crypto comes from
        // pycryptodome.
        foreach (var package in new[] { "pycryptodome", "msgpack", "lz4" }) {
            var wheelUrl = await GetPyPiWheelUrl(package, ct);
            // The wheel is saved in Downloads under the file name taken from its URL.
            var wheel = Path.Combine(GameFiles.Downloads, Path.GetFileName(wheelUrl));
            // Unlike the pinned archives above, this call passes 0 and empty strings where those
            // pass fixed numbers and digests, because the wheel file is only known at run time.
            await Downloader.SendDownloadAsync(wheelUrl, wheel, $"Python module: {package}", 0L, "", "", 6, report, ct);
            await Downloader.ExtractZipAsync(wheel, site, report);
        }
        if (await TestPythonModulesAsync(python, ct)) {
            report(-1, "Python modules ready");
            return python;
        }
        report(-1, "Python modules are not usable");
        return null;
    }

    /// <summary>
    /// Looks up the newest Windows wheel on PyPI - instead of a hard-coded version
    /// the current one is always used (a wheel is a zip archive).
    /// </summary>
    static async Task<string> GetPyPiWheelUrl(string package, CancellationToken ct)
    {
        // A fresh client with a 60-second timeout is created for each package and disposed when
        // the method returns.
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(60);
        using var response = await client.GetAsync($"https://pypi.org/pypi/{package}/json", ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: ct);
        string? best = null;
        string? bestDate = null;
        // The urls array of the PyPI JSON response lists the files of the package's current
        // release.
        foreach (var file in document.RootElement.GetProperty("urls").EnumerateArray()) {
            var name = file.TryGetProperty("filename", out var f) ? f.GetString() : null;
            // Only 64-bit Windows wheels qualify.
            if (name is null || !name.EndsWith("win_amd64.whl")) continue;
            // The wheel must be built for CPython 3.12 (cp312) or for the stable ABI (abi3), which
            // matches the embedded 3.12 runtime.
            if (!name.Contains("cp312") && !name.Contains("abi3")) continue;
            var date = file.TryGetProperty("upload_time", out var d) ? d.GetString() : null;
            // The newest upload_time wins by ordinal comparison of the timestamp strings. While
            // bestDate is null, the first match always wins, because CompareOrdinal ranks any
            // string above null. A file without an upload_time also replaces the current best.
            if (date is null || string.CompareOrdinal(date, bestDate) > 0) {
                bestDate = date;
                best = file.GetProperty("url").GetString();
            }
        }
        // If no wheel qualifies, the exception propagates out of EnsurePython.
        return best ?? throw new Exception($"No Windows wheel available for {package}");
    }

    /// <summary>
    /// Runs a short module import test with the given python.exe; it succeeds when
    /// the combined output contains the marker, and gives up after 60 seconds.
    /// </summary>
    static async Task<bool> TestPythonModulesAsync(string python, CancellationToken ct)
    {
        if (!File.Exists(python)) return false;
        System.Diagnostics.Process? process = null;
        try {
            var psi = new System.Diagnostics.ProcessStartInfo {
                FileName = python, Arguments = "-c \"import Crypto, lz4.block, msgpack; print('modules-ok')\"",
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            process = System.Diagnostics.Process.Start(psi);
            if (process is null) return false;
            // Both streams are read concurrently before waiting, so a full output pipe cannot
            // stall the child process.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait after 60 seconds or when the caller cancels,
            // whichever comes first.
            guard.CancelAfter(TimeSpan.FromSeconds(60));
            await process.WaitForExitAsync(guard.Token);
            // The marker counts even if it appears on stderr.
            var output = await stdout + " " + await stderr;
            return output.Contains("modules-ok", StringComparison.Ordinal);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch {
            return false;
        } finally {
            // A process still running after a timeout or error is killed, and any failure to kill
            // it is ignored.
            try { if (process is { HasExited: false }) process.Kill(); } catch { }
            process?.Dispose();
        }
    }

    /// <summary>
    /// Ensures a script from lunar-scripts exists at the given relative path
    /// (e.g. "SuperSinden/build.bat") and returns its full path.
    /// </summary>
    public static async Task<string> GetLunarScript(string name, Downloader.ReportDelegate report, CancellationToken ct)
    {
        // Example: "SuperSinden/build.bat" becomes ScriptsDir\SuperSinden\build.bat.
        var dest = Path.Combine(GameFiles.ScriptsDir, name.Replace('/', '\\'));
        // A non-empty file is reused. An empty leftover is deleted below and downloaded again.
        if (File.Exists(dest) && new FileInfo(dest).Length > 0) return dest;
        try { if (File.Exists(dest)) File.Delete(dest); } catch { }
        // The parent directory always exists here, since dest always lies under ScriptsDir.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var url = $"https://gitlab.example/script-group/lunar-scripts/-/raw/942dced617ea836a0e3abcfc0e0befec42baab11/{name}";
        await Downloader.SendDownloadAsync(url, dest, $"lunar-scripts: {Path.GetFileName(name)}", 0L, "", "", 3, report, ct);
        // If the download call returns without leaving the file, the method throws instead of
        // returning a missing path.
        if (!File.Exists(dest)) throw new Exception($"Cannot download the script: {url}");
        return dest;
    }
}
