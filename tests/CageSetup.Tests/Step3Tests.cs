using System.IO.Compression;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

/// <summary>
/// Step 3: the plan that Download the files and Verify files build, and the server block run
/// through the executor as the page runs it, offline on an archive already in Downloads.
/// </summary>
public class Step3Tests : ReportingTests
{
    private static Artifact A(ArtifactId id, ArtifactStatus status) => new(id, status, "");

    /// <summary>
    /// A zip of exactly the pinned release's length: a top folder with wizard.exe and bin/, and
    /// a stored padding file beside it that fills up to that length.
    /// </summary>
    private static void PinnedServerZip(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        long padding = 0;
        for (int pass = 0; pass < 4; pass++)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("lunar-tear-server/wizard.exe").Open())) writer.Write("server");
                using (var writer = new StreamWriter(zip.CreateEntry("lunar-tear-server/bin/data.txt").Open())) writer.Write("bin");
                using var fill = zip.CreateEntry("padding.bin", CompressionLevel.NoCompression).Open();
                fill.Write(new byte[padding]);
            }
            long off = GameInstall.ServerZipBytes - new FileInfo(path).Length;
            if (off == 0) return;
            padding += off;
            File.Delete(path);
        }
        Assert.Fail("the padded archive did not reach the pinned length");
    }

    [Fact]
    public async Task AFreshInstall_PlansEveryStep3BlockAsInstallation_AndTheStartsAsLiveActions()
    {
        using var root = new TempRoot();
        // The probe both buttons of the page run, on a folder with nothing in it.
        var plan = ReconcilePlan.For(await ReconcilePlan.ProbeAsync(ProfileRuntime.CurrentOrDefault(), default, true));
        var step3 = plan.ForStep(3).ToList();
        Assert.Equal(new[] { "download-server", "download-master", "download-assets", "build-client" }, step3.Select(a => a.Id));
        Assert.All(step3, action => Assert.True(action.IsInstallation && action.RequiresConfirmation));
        Assert.False(plan.IsStepInstalled(3));
        Assert.DoesNotContain(plan.Actions, action => action.Kind == ReconcileKind.StartServer);

        // Server and emulator installed, the original master data, a half-extracted tree.
        plan = ReconcilePlan.For(ActualState.From(
            A(ArtifactId.Emulator, ArtifactStatus.Complete), A(ArtifactId.EmulatorEngine, ArtifactStatus.Complete),
            A(ArtifactId.ServerFiles, ArtifactStatus.Complete), A(ArtifactId.MasterData, ArtifactStatus.Stale),
            A(ArtifactId.GameAssets, ArtifactStatus.Partial), A(ArtifactId.Client, ArtifactStatus.Complete),
            A(ArtifactId.ServerProcess, ArtifactStatus.Missing), A(ArtifactId.EmulatorProcess, ArtifactStatus.Missing)));
        Assert.Equal(new[] { "patch-master", "download-assets", "start-server", "start-emulator" }, plan.Actions.Select(a => a.Id));
        Assert.Equal("Resume the game assets", plan.Actions[1].Title);
        Assert.True(plan.ForStep(3).All(action => action.IsInstallation));
        Assert.False(plan.IsStepInstalled(3));
        // The starts are not installation: their steps count as installed, and they are all the
        // background may run.
        Assert.True(plan.IsStepInstalled(5) && plan.IsStepInstalled(6));
        Assert.Equal(new[] { "start-server", "start-emulator" }, plan.SelfHeal().Actions.Select(a => a.Id));
    }

    [Fact]
    public async Task ThePinnedArchiveInDownloads_IsExtractedIntoServer_OnceTheDownloadIsConfirmed()
    {
        using var root = new TempRoot();
        string zip = Path.Combine(GameFiles.Downloads, "lunar-tear-server.zip");
        PinnedServerZip(zip);
        var action = ReconcilePlan.For(await ReconcilePlan.ProbeAsync(live: false)).ForStep(3).First(a => a.Id == "download-server");
        var plan = new ReconcilePlan(new[] { action });
        var profile = ProfileRuntime.CurrentOrDefault();

        var refused = await ReconcileExecutor.ApplyAsync(plan, profile, new AutomatedReconcileOperations());
        Assert.Equal(ApplyStatus.Failed, refused.Status);
        Assert.Equal("Needs confirmation before it can run.", refused.Outcomes.Single().Detail);
        Assert.False(GameFiles.ServerFilesPresent());

        var done = await ReconcileExecutor.ApplyAsync(plan, profile, new AutomatedReconcileOperations(true, Report));
        Assert.True(done.Success, done.Summary());
        Assert.Equal("the server binaries are present", done.Outcomes.Single().Detail);
        Assert.Contains(Lines, line => line.StartsWith("Server binaries: using the archive already downloaded"));
        // The top folder's contents are placed; the file beside that folder is not.
        Assert.Equal("server", File.ReadAllText(GameFiles.ServerExe));
        Assert.True(File.Exists(Path.Combine(GameFiles.ServerDir, "bin", "data.txt")));
        Assert.False(File.Exists(Path.Combine(GameFiles.ServerDir, "padding.bin")));
        // The ledger names what the archive on disk is, for the next press.
        Assert.Equal(new[] { GameInstall.ServerReleaseUrl, GameInstall.ServerZipBytes.ToString() }, File.ReadAllLines(zip + ".url").Take(2));
        Assert.Equal("the master data is missing or not patched", GameInstall.MissingPart());
    }

    [Fact]
    public void AnArchiveOfAnotherRelease_IsReusedOnlyUnderItsOwnLedger_AndThePinnedOneOnlyAtItsLength()
    {
        using var root = new TempRoot();
        string zip = root.Put(Path.Combine("downloads", "lunar-tear-server.zip"), "archive bytes");
        string record = zip + ".url";
        string pinned = GameInstall.ServerReleaseUrl;
        const string url = "http://127.0.0.1/other-release.zip";
        bool Reusable(string asked) => GameInstall.CanReuseServerZip(asked, pinned, record, zip);

        Assert.False(Reusable(url));
        File.WriteAllLines(record, new[] { url, "13", HashHelper.Sha256(zip) });
        Assert.True(Reusable(url));
        Assert.False(Reusable(url + "?moved"));
        // The pinned release is judged by its published length, whatever the ledger says.
        Assert.False(Reusable(pinned));
        // Same length, other bytes: the ledger's hash no longer holds.
        File.WriteAllText(zip, "archive bytez");
        Assert.False(Reusable(url));
        File.WriteAllText(zip, "");
        Assert.False(Reusable(url));
    }
}
