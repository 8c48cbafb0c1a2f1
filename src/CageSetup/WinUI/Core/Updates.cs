/*
 * Looks for a release on GitLab that is newer than the running version, and allows only one
 * unforced check per refresh interval by keeping a timestamp file. CheckAsync fetches the release
 * list and passes the JSON to ParseReleases. ParseReleases picks the highest parseable tag that is
 * not marked upcoming, then asks FindInstallerLinks for that release's installer and checksum
 * links. DownloadVerifiedAsync takes the resulting Release, reads its checksum file and streams
 * the installer to a ".part" file, which it renames only when the SHA256 matches. TryParseVersion
 * and Normalize bring tags such as "v1.2" and "1.2.0" to the same four-part form, so they compare
 * as equal.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CageSetup.WinUI.Core;

public static class Updates
{
    public const string ProjectPath = "privorio/the-cage";
    public const string ProjectApi = "https://gitlab.com/api/v4/projects/privorio%2Fthe-cage";
    public const string ReleasesApi =
        "https://gitlab.com/api/v4/projects/privorio%2Fthe-cage/releases?per_page=100&order_by=released_at&sort=desc";
    public const string ReleasePage = "https://gitlab.com/privorio/the-cage/-/releases";
    /// <summary>
    /// Holds one round-trip ("O") timestamp, written by WriteLastCheck and read back by LastCheck.
    /// </summary>
    private static string ThrottlePath => Path.Combine(GameFiles.Root, "state", "update-check.txt");
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(12);

    public sealed record Release(
        string Tag, string Url, string Version,
        string? InstallerUrl = null, string? ChecksumUrl = null, string? InstallerName = null);
    /// <summary>
    /// Checked is true only when the list was fetched and parsed; Detail is a readable reason for
    /// the outcome.
    /// </summary>
    public sealed record UpdateCheck(Release? Release, bool Checked, string Detail);

    public static async Task<UpdateCheck> CheckAsync(Version current, bool force, CancellationToken ct = default)
    {
        // A missing or unreadable timestamp gives null, which IsDue treats as due.
        if (!force && !IsDue(DateTimeOffset.UtcNow, LastCheck()))
            return new UpdateCheck(null, false, "the last check is recent");
        try
        {
            // A timeout here surfaces as an exception, which the catch below turns into an
            // unchecked result.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Get, ReleasesApi); // project-owned endpoint
            request.Headers.TryAddWithoutValidation("User-Agent", "TheCageSetup/" + Describe(current));
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var response = await client.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return new UpdateCheck(null, false, "the release list is not available (HTTP " +
                    ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            // Malformed JSON makes JsonDocument.Parse throw, so control skips the timestamp write
            // and goes to the catch.
            var release = ParseReleases(await response.Content.ReadAsStringAsync(ct), current);
            // The timestamp is written only after a successful parse, so HTTP errors and failures
            // leave the next start free to retry.
            WriteLastCheck(DateTimeOffset.UtcNow);
            return new UpdateCheck(release, true, release is null
                ? "the installation is up to date" : "a newer release is available");
        }
        catch (Exception ex) { return new UpdateCheck(null, false, "the check failed: " + ex.Message); }
    }

    internal static Release? ParseReleases(string json, Version current)
    {
        using var document = JsonDocument.Parse(json);
        // A non-array body yields null, which is reported as up to date.
        if (document.RootElement.ValueKind != JsonValueKind.Array) return null;
        Version? newest = null;
        string newestTag = "";
        JsonElement? newestRelease = null;
        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            if (element.TryGetProperty("upcoming_release", out var upcoming)
                && upcoming.ValueKind == JsonValueKind.True) continue;
            var tagName = element.TryGetProperty("tag_name", out var tag) ? tag.GetString() : null;
            // Tags that do not parse as versions, such as a plain word, are skipped.
            if (!TryParseVersion(tagName, out var version)) continue;
            // Only a strictly greater version replaces the current pick. Among equal versions such
            // as "v1.2" and "1.2.0", the first one in the list is kept.
            if (newest is null || version > newest)
            {
                newest = version;
                newestTag = tagName!;
                newestRelease = element;
            }
        }
        if (newest is null || !IsNewer(current, newest)) return null;
        string? assetName = null, installerUrl = null, checksumUrl = null;
        if (newestRelease is { } r) FindInstallerLinks(r, out assetName, out installerUrl, out checksumUrl);
        return new Release(newestTag,
            ReleasePage + "/" + Uri.EscapeDataString(newestTag), Describe(newest),
            installerUrl, checksumUrl, assetName);
    }

    // The asset links are the release's own catalogue: this build's installer and its checksum.
    private static void FindInstallerLinks(JsonElement release,
        out string? name, out string? installerUrl, out string? checksumUrl)
    {
        name = installerUrl = checksumUrl = null;
        if (!release.TryGetProperty("assets", out var assets)
            || !assets.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array)
            return;
        // Names are compared ignoring case, and a later link with the same name overwrites the
        // earlier one.
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var link in links.EnumerateArray())
        {
            var linkName = link.TryGetProperty("name", out var n) ? n.GetString() : null;
            var direct = link.TryGetProperty("direct_asset_url", out var d) ? d.GetString() : null;
            // Falls back to the plain url when direct_asset_url is missing or empty.
            if (string.IsNullOrEmpty(direct) && link.TryGetProperty("url", out var raw))
                direct = raw.GetString();
            if (!string.IsNullOrEmpty(linkName) && IsTrustedUrl(direct)) byName[linkName] = direct!;
        }
        foreach (var pair in byName)
        {
            // The first entry the dictionary yields that is named like "TheCageSetup-…-setup.exe"
            // is chosen; later matches are ignored.
            if (!pair.Key.StartsWith("TheCageSetup-", StringComparison.OrdinalIgnoreCase)
                || !pair.Key.EndsWith("-setup.exe", StringComparison.OrdinalIgnoreCase)) continue;
            name = pair.Key;
            installerUrl = pair.Value;
            // The checksum must be named after the installer plus ".sha256". When it is missing,
            // ChecksumUrl stays null and DownloadVerifiedAsync refuses the release.
            checksumUrl = byName.TryGetValue(pair.Key + ".sha256", out var sum) ? sum : null;
            return;
        }
    }

    // The installer may be substituted on a compromised mirror, so only the project's own host is trusted.
    private static bool IsTrustedUrl(string? url) =>
        !string.IsNullOrEmpty(url) && url.StartsWith("https://gitlab.com/", StringComparison.OrdinalIgnoreCase);

    // Downloads into a temporary folder, checks the published SHA256 and only returns a verified file.
    public static async Task<string> DownloadVerifiedAsync(Release release,
        IProgress<double>? progress, CancellationToken ct = default)
    {
        // Release is a public record that callers can build themselves, so all three fields and
        // both hosts are checked again here.
        if (string.IsNullOrEmpty(release.InstallerUrl) || string.IsNullOrEmpty(release.ChecksumUrl)
            || string.IsNullOrEmpty(release.InstallerName)
            || !IsTrustedUrl(release.InstallerUrl) || !IsTrustedUrl(release.ChecksumUrl))
            throw new InvalidOperationException("This release has no installer to download.");
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TheCageSetup");
        // The checksum is fetched and parsed first, so a file that does not list the installer
        // fails before any bytes are written.
        var expected = ParseChecksum(await client.GetStringAsync(release.ChecksumUrl, ct), release.InstallerName);
        var folder = Path.Combine(Path.GetTempPath(), "TheCageSetup-update");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, release.InstallerName);
        // Data goes to a ".part" file so that the target name appears only after verification.
        var partial = target + ".part";
        try
        {
            using var response = await client.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // An unknown length becomes -1 and suppresses progress. Otherwise progress is a
            // fraction, for example 40 MB of 80 MB reports 0.5.
            var total = response.Content.Headers.ContentLength ?? -1L;
            using (var input = await response.Content.ReadAsStreamAsync(ct))
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    written += read;
                    if (total > 0) progress?.Report((double)written / total);
                }
            }
        }
        catch
        {
            // The partial file is removed on any failure, including cancellation. Errors during
            // this cleanup are swallowed so that the original exception is the one rethrown.
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            throw;
        }
        using (var stream = File.OpenRead(partial))
        {
            // Convert.ToHexString yields uppercase while checksum files are often lowercase, hence
            // the case-insensitive comparison.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partial);
                throw new InvalidDataException("The installer does not match its SHA256. It was discarded.");
            }
        }
        // Overwrites an installer left by an earlier download with the same name.
        File.Move(partial, target, true);
        return target;
    }

    // The checksum file is project-written, so one line carrying the expected file name decides.
    internal static string ParseChecksum(string text, string fileName)
    {
        string? otherHash = null;
        var otherLines = 0;
        foreach (var raw in text.Split('\n'))
        {
            // Expects "hash name" or "hash *name" lines. Trim also removes the "\r" of CRLF files.
            var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The first token must be exactly 64 hex digits, which is a SHA256 hash in hex; other
            // lines are ignored.
            if (parts.Length < 2 || parts[0].Length != 64 || !parts[0].All(Uri.IsHexDigit)) continue;
            // The last token, minus a leading '*', is compared with the installer name ignoring
            // case.
            if (string.Equals(parts[^1].TrimStart('*'), fileName, StringComparison.OrdinalIgnoreCase))
                return parts[0];
            otherLines++;
            otherHash = parts[0];
        }
        if (otherLines == 1) return otherHash!;
        throw new InvalidDataException("The checksum file does not list " + fileName + ".");
    }

    public static bool TryParseVersion(string? text, out Version version)
    {
        // On failure the out value is 0.0.0.0.
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        var value = text.Trim();
        // Strips one leading "v" or "V". A bare "v" is left alone and then fails to parse.
        if (value.Length > 1 && (value[0] == 'v' || value[0] == 'V')) value = value[1..];
        // Drops pre-release and build suffixes, so "v1.4.0-rc1+abc" becomes "1.4.0".
        var cut = value.IndexOfAny(new[] { '-', '+' });
        if (cut >= 0) value = value[..cut];
        if (value.Length == 0) return false;
        // Version.TryParse needs at least major.minor, so a tag like "2" is rejected.
        if (!Version.TryParse(value, out var parsed) || parsed is null) return false;
        version = Normalize(parsed);
        return true;
    }

    public static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    public static bool IsNewer(Version current, Version candidate)
        => Normalize(candidate) > Normalize(current);

    /// <summary>
    /// Always three parts, so 1.2 is shown as "1.2.0".
    /// </summary>
    public static string Describe(Version version) => Normalize(version).ToString(3);

    /// <summary>
    /// A clock set back (now earlier than lastCheck) also counts as due. For example, a last check
    /// at 08:00 is not due at 19:59 but is due at 20:00.
    /// </summary>
    public static bool IsDue(DateTimeOffset now, DateTimeOffset? lastCheck)
        => lastCheck is null || now < lastCheck.Value || now - lastCheck.Value >= RefreshAfter;

    private static DateTimeOffset? LastCheck()
    {
        // A missing, unreadable or unparseable file all give null.
        try { return File.Exists(ThrottlePath) && DateTimeOffset.TryParse(File.ReadAllText(ThrottlePath).Trim(), out var t) ? t : null; }
        catch { return null; }
    }

    private static void WriteLastCheck(DateTimeOffset value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ThrottlePath)!);
            var tmp = ThrottlePath + ".tmp";
            // The value is written to a temporary file and moved over the old one, so a reader
            // never sees half-written text. Failures are ignored, so the check simply runs again
            // later.
            File.WriteAllText(tmp, value.ToString("O"));
            File.Move(tmp, ThrottlePath, true);
        }
        catch { }
    }
}
