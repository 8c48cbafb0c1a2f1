/*
 * Covers the Doctor repair pass, the copied diagnostics and their saved copies, the throttle on
 * the update check, and how release lists and checksum files are read. Each test works inside a
 * TempRoot that is disposed when the test ends. The async tests pass the Report callback from
 * ReportingTests into the code under test. Doctor.RunAsync is exercised end to end against real
 * files, while Doctor.Plan is fed hand-built DoctorState values so each rule can be checked
 * without a server.
 */
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class CareTests : ReportingTests
{
    [Fact]
    public async Task TheDoctorMakesItsSafeRepairs_AndSendsTheMissingDownloadsToStep3()
    {
        using var root = new TempRoot();
        root.PlaceServer();
        // a save with an account but no backup folder, no configuration, no version, step 3 marked done without its files
        SmallSave.Create("Ann");
        // Marking step 3 done without its files sets up a stale marker, which the doctor is
        // expected to clear (asserted below).
        Assert.True(SetupState.MarkDone(3));

        // as the dashboard's Doctor button
        var report = await Doctor.RunAsync(Report, default);

        // Comparing the sequences checks both that exactly these four fixes ran and the order in
        // which they applied.
        Assert.Equal(new[] { Doctor.RebuildProfileId, Doctor.ServerConfigId, Doctor.SaveVersionId, Doctor.MarkersId },
            report.Outcomes.Where(o => o.Applied).Select(o => o.Id));
        Assert.True(GameFiles.ServerProfileReady());
        Assert.True(ServerRun.ConfigOk(GameFiles.ServerDir));
        // One history entry is the trace of the save-version repair.
        Assert.Equal(1, SaveHistory.Count());
        Assert.False(SetupState.IsDone(3));
        // what it leaves to the member: the downloads, which "Download the missing files" opens step 3 for
        Assert.DoesNotContain(report.Findings, f => f.Severity == DoctorSeverity.Fixed);
        Assert.Contains(report.Findings, f => f.Id == "master-data" && f.RepairStep == Doctor.DownloadStep);
        Assert.Equal(Doctor.DownloadStep, report.RepairStep);
        // The count leading the summary is the number of applied outcomes, four here as above.
        Assert.StartsWith("4 problems fixed.", report.Summary());
    }

    [Fact]
    public async Task AFixThatDoesNotTakeStaysAsAttention_AndFixesThatNeedAStoppedServerAreOnlyAdvice()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        // a file where the save folder belongs: the profile cannot be rebuilt
        root.Put(Path.Combine("server", "db"), "not a folder");
        var report = await Doctor.RunAsync(Report, default);
        var profile = Assert.Single(report.Findings, f => f.Id == "server-profile");
        Assert.Equal((DoctorSeverity.Attention, "The check still fails after the fix."), (profile.Severity, profile.Detail));
        Assert.Contains(report.Outcomes, o => o.Id == Doctor.RebuildProfileId && !o.Applied);
        Assert.Contains("1 fix failed.", report.Summary());

        // Apart from the flags left false, such as ConfigOk and ProfileReady, everything is
        // healthy, so only the four findings below should come out.
        var running = Doctor.Plan(new DoctorState
        {
            ServerRunning = true, MasterOriginal = true, ServerBinaries = true, Assets = true, Client = true,
            ServerReachable = true, EmulatorInstalled = true, SaveExists = true, SaveOk = true, SaveHasAccount = true,
        });
        Assert.Equal(new[] { "master-data", "server-profile", Doctor.ServerConfigId, Doctor.SaveVersionId },
            running.Select(f => f.Id));
        // With the server running, the first three findings carry no action, only advice; the save
        // version one is not held to this.
        Assert.All(running.Take(3), f => Assert.Equal((DoctorSeverity.Attention, null), (f.Severity, f.Action)));
        // a remote server gets no version, an unreadable save only advice
        var remote = Doctor.Plan(new DoctorState { LocalServer = false, SaveExists = true, SaveOk = false, ConfigOk = true, ProfileReady = true });
        Assert.DoesNotContain(remote, f => f.Id == Doctor.SaveVersionId);
        Assert.Equal(DoctorSeverity.Attention, Assert.Single(remote, f => f.Id == "save").Severity);
    }

    [Fact]
    public void CopiedDiagnosticsNameTheFilesAndTheLogWithoutPersonalFolders_AndASavedCopyNeverOverwritesAnother()
    {
        using var root = new TempRoot();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The log holds real home and local app data paths, so the test can check that they come
        // out as environment placeholders.
        root.Put("cage.log", "old line\nopened " + Path.Combine(local, "MuMu", "x.log") + "\nwrote " + Path.Combine(home, "notes.txt") + "\n");
        root.Put("crash.txt", "boom\n");

        // as Settings' "Copy diagnostics"
        string text = Diagnostics.CollectText();

        // No server was placed in this root, so the report lists it as missing.
        Assert.Contains("Server:     missing", text);
        // The log has three lines, and the header reports how many it shows.
        Assert.Contains("--- cage.log (last 3 lines) ---", text);
        Assert.Contains("opened " + Path.Combine("%LOCALAPPDATA%", "MuMu", "x.log"), text);
        Assert.Contains("wrote " + Path.Combine("%USERPROFILE%", "notes.txt"), text);
        Assert.Contains("--- crash.txt ---" + Environment.NewLine + "boom", text);
        // The temp root's own path must not appear anywhere, not just in the lines checked above.
        Assert.DoesNotContain(root.Dir.TrimEnd(Path.DirectorySeparatorChar), text);

        // the clipboard refused: the report goes to the logs folder, a second one in the same second beside it
        var when = new DateTime(2026, 1, 2, 3, 4, 5);
        // Both copies get the same timestamp, so the second must take a "-2" suffix instead of
        // overwriting the first.
        string first = Diagnostics.SaveCopy(text, GameFiles.LogsDir, when);
        string second = Diagnostics.SaveCopy("again", GameFiles.LogsDir, when);
        Assert.Equal(("diagnostics-20260102-030405.txt", "diagnostics-20260102-030405-2.txt"), (Path.GetFileName(first), Path.GetFileName(second)));
        Assert.Equal(text, File.ReadAllText(first));
    }

    [Fact]
    public async Task AnUpdateCheckIsSkippedWhileTheLastIsRecent_AndOneWithinTheWindowIsDueAgainWhenTheClockWentBack()
    {
        using var root = new TempRoot();
        var now = DateTimeOffset.UtcNow;
        // The stamp is stored in round-trip "O" format, one hour old.
        root.Put(Path.Combine("state", "update-check.txt"), now.AddHours(-1).ToString("O"));

        // as the launch check, which is not forced
        var check = await Updates.CheckAsync(new Version(1, 0, 0), force: false);
        // A recent stamp means no release is fetched and Checked stays false.
        Assert.Equal((null, false, "the last check is recent"), (check.Release, check.Checked, check.Detail));
        // Current time comes first: a last check an hour in the future means the clock went back,
        // and a stamp exactly RefreshAfter old counts as elapsed.
        Assert.True(Updates.IsDue(now, now.AddHours(1)));
        Assert.True(Updates.IsDue(now, now - Updates.RefreshAfter));
    }

    [Fact]
    public async Task TheNewestReleaseWithItsOwnInstallerAndChecksumIsOffered_AndAnythingElseIsRefused()
    {
        const string host = "https://gitlab.com/privorio/the-cage/uploads/";
        // Upcoming, non-version and asset-less entries must be skipped; the beta carries the
        // installer, its checksum and a look-alike installer on another host.
        string json = $$"""
            [ {"tag_name": "v3.0.0", "upcoming_release": true},
              {"tag_name": "nightly"},
              {"tag_name": "v1.2.0", "assets": {"links": []} },
              {"tag_name": "v2.1.0-beta+5", "assets": {"links": [
                  {"name": "TheCageSetup-2.1.0-setup.exe", "direct_asset_url": "{{host}}a/TheCageSetup-2.1.0-setup.exe"},
                  {"name": "TheCageSetup-2.1.0-setup.exe.sha256", "url": "{{host}}b/sums"},
                  {"name": "TheCageSetup-evil-setup.exe", "url": "https://mirror.example/evil.exe"} ]} } ]
            """;
        var release = Updates.ParseReleases(json, new Version(1, 2, 0, 7))!;
        Assert.Equal(("v2.1.0-beta+5", "2.1.0", "TheCageSetup-2.1.0-setup.exe"), (release.Tag, release.Version, release.InstallerName));
        Assert.Equal((host + "a/TheCageSetup-2.1.0-setup.exe", host + "b/sums"), (release.InstallerUrl, release.ChecksumUrl));
        // The '+' in the tag is escaped as %2B in the page link.
        Assert.Equal(Updates.ReleasePage + "/v2.1.0-beta%2B5", release.Url);
        // Against 2.1, nothing newer qualifies, so the result is null.
        Assert.Null(Updates.ParseReleases(json, new Version(2, 1)));

        string hash = new string('a', 64), other = new string('b', 64);
        // Lines use the "hash  name" or "hash *name" layout, and only the line naming the
        // installer counts.
        Assert.Equal(hash, Updates.ParseChecksum(other + "  notes.txt\r\n" + hash + " *TheCageSetup-2.1.0-setup.exe\r\n", "TheCageSetup-2.1.0-setup.exe"));
        // Hashes exist but none names the installer, so it throws instead of guessing.
        Assert.Throws<InvalidDataException>(() => Updates.ParseChecksum(other + "  a.exe\n" + hash + "  b.exe\n", "TheCageSetup-2.1.0-setup.exe"));
        // an installer off the project's host is never downloaded
        var foreign = release with { InstallerUrl = "http://127.0.0.1:1/TheCageSetup-2.1.0-setup.exe" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => Updates.DownloadVerifiedAsync(foreign, null));
    }
}
