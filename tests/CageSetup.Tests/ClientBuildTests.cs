/*
 * Covers recognising an APK, adopting a picked APK as the client, and failing without the stock
 * APK. The Zip helper writes real archives, so ClientBuild reads genuine zip files. The adoption
 * test traces when the build record stays current: display options leave it alone, a port change
 * marks it stale until undone, and a newer APK in apk\out takes over as the client.
 */
using System.IO.Compression;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class ClientBuildTests : ReportingTests
{
    /// <summary>A zip with the given entries, each holding its own name.</summary>
    private static string Zip(TempRoot root, string name, params string[] entries)
    {
        string path = Path.Combine(root.Dir, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            // Each entry holds its own name, so no entry is empty.
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry);
        }
        return path;
    }

    [Fact]
    public void LooksLikeApk_TakesOnlyAZipWithAnAndroidManifest()
    {
        using var root = new TempRoot();
        Assert.True(ClientBuild.LooksLikeApk(Zip(root, "game.apk", "AndroidManifest.xml", "classes.dex")));
        Assert.False(ClientBuild.LooksLikeApk(Zip(root, "other.apk", "readme.txt")));
        // A non-archive or a missing file gives false instead of an exception.
        Assert.False(ClientBuild.LooksLikeApk(root.Put("text.apk", "not an archive")));
        Assert.False(ClientBuild.LooksLikeApk(Path.Combine(root.Dir, "missing.apk")));
    }

    [Fact]
    public void AdoptedClient_StaysCurrentWhenTheOptionsChange_UntilThePortsOrTheFileChange()
    {
        using var root = new TempRoot();
        string picked = Zip(root, "picked.apk", "AndroidManifest.xml", "classes.dex");

        // Adopting puts a copy at apk\out\client.apk, which becomes the client path.
        Assert.True(ClientBuild.AdoptExternal(picked, Report));
        // Step 3 counts the client as ready the same way.
        Assert.Equal(Path.Combine(root.Dir, "apk", "out", "client.apk"), GameFiles.GetClientApkPath());
        Assert.True(GameInstall.ClientReady() && ClientBuild.BuiltForThisRelease());

        // The display options are sent at each start, so changing them leaves the row "Patched".
        Options.Fps = 30;
        Options.RenderSize = 3;
        Assert.True(GameInstall.ClientReady() && ClientBuild.BuiltForThisRelease());

        // Shifting the gRPC port makes the record stale; shifting it back makes it current again,
        // so the record is compared by port values.
        Assert.True(ServerRun.SetPorts(ServerRun.GrpcPort + 1, ServerRun.HttpPort, ServerRun.AuthPort));
        Assert.False(ClientBuild.BuiltForThisRelease());
        Assert.True(ServerRun.SetPorts(ServerRun.GrpcPort - 1, ServerRun.HttpPort, ServerRun.AuthPort));
        Assert.True(ClientBuild.BuiltForThisRelease());

        // An APK dropped into apk\out later is the client now, and the record is not its own.
        string dropped = Zip(root, Path.Combine("apk", "out", "dropped.apk"), "AndroidManifest.xml");
        // The later write time makes the dropped file the newest in apk\out, which is how it
        // becomes the client.
        File.SetLastWriteTimeUtc(dropped, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(dropped, GameFiles.GetClientApkPath());
        // The dropped archive has only a manifest, so no FPS support is found.
        Assert.False(ClientBuild.HasFpsSupport(dropped));
        Assert.False(GameInstall.ClientReady() || ClientBuild.BuiltForThisRelease());
    }

    [Fact]
    public async Task GetClientApk_WithoutTheStockApk_FailsAndPointsToSelectApk()
    {
        using var root = new TempRoot();

        // The root is empty, so there is no stock APK to patch.
        bool ok = await GameInstall.GetClientApk(Report, CancellationToken.None);

        Assert.False(ok);
        Assert.Contains(Lines, line => line.Contains("stock APK is missing") && line.Contains("Select APK"));
        Assert.Null(GameFiles.GetClientApkPath());
    }
}
