/*
 * Tests the install profile's life cycle and the paths read from it. Each test runs in a TempRoot
 * that the using disposes, and GameFiles.BaseDir resolves inside it, because files written there
 * under root.Dir are what Migrate and SetRoot read. Legacy files are migrated into a profile.
 * ProfileRuntime.Invalidate then drops the cached profile, so the next Ensure or read loads it
 * from disk. Paths, display options and step markers are then checked through the static
 * GameFiles, Options and SetupState members, which all follow the current profile.
 */
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class GameFilesTests
{
    [Fact]
    public void StartUpMigratesTheLegacyFilesIntoAProfileThatTheNextStartLoads()
    {
        using var root = new TempRoot();
        string data = Path.Combine(root.Dir, "games");
        root.Put("settings.ini", "root=" + data + "\n");
        // step3.done names a different folder than settings.ini's root. The assertion below shows
        // that the migrated data root comes from settings.ini.
        root.Put(Path.Combine("state", "step3.done"), "2026-01-01\n" + Path.Combine(root.Dir, "old") + "\n");
        root.Put(Path.Combine("state", "options.ini"), "fps=30\nrender_size=2\n");

        // Ensure migrates with the emulator folder it finds in the registry; here none is looked up.
        var migrated = ProfileMigration.Migrate(GameFiles.BaseDir, null);
        Assert.Equal(data, migrated.DataRoot);
        Assert.Equal(30, migrated.Client.Fps);

        // Invalidate comes before Ensure so that Ensure reads the file Migrate saved, as a fresh
        // start would, and reports "Profile: loaded".
        ProfileRuntime.Invalidate();
        var next = ProfileMigration.Ensure();
        Assert.StartsWith("Profile: loaded", next.Message);
        Assert.Equal(data, GameFiles.DataRoot);
        // The server executable hangs off the data root: with data = <root>/games it is
        // <root>/games/server/wizard.exe.
        Assert.Equal(Path.Combine(data, "server", "wizard.exe"), GameFiles.ServerExe);
        Assert.Equal(30, Options.Fps);
        Assert.Equal(0, Options.RenderSize);
    }

    [Fact]
    public void AProfileFromANewerBuildOrABrokenOneIsNotLoaded()
    {
        using var root = new TempRoot();
        string path = InstallProfile.DefaultPath(GameFiles.BaseDir);
        // Schema 99 counts as a profile from a newer build. Ensure returns no profile and keeps
        // the legacy files.
        File.WriteAllText(path, "{\"schema\": 99, \"dataRoot\": \"x\"}");
        var tooNew = ProfileMigration.Ensure();
        Assert.Null(tooNew.Profile);
        Assert.Contains("newer", tooNew.Message);
        Assert.EndsWith("The legacy files are used as they are.", tooNew.Message);

        // Text that does not parse gives a "not loaded" message rather than an exception.
        File.WriteAllText(path, "{ not json");
        Assert.StartsWith("Profile: not loaded - ", ProfileMigration.Ensure().Message);
        // The program runs on without a profile: the data folder falls back to the program root.
        Assert.Equal(GameFiles.Root, GameFiles.DataRoot);
    }

    [Fact]
    public void SetRootMovesEveryGamePathAndStep3MustBeRedone()
    {
        using var root = new TempRoot();
        ProfileMigration.Migrate(GameFiles.BaseDir, null);
        ProfileRuntime.Invalidate();
        // Step 3 is marked done first so that the test can see SetRoot clear it.
        Assert.True(SetupState.MarkDone(3));
        Assert.True(SetupState.IsDone(3));

        string moved = Path.Combine(root.Dir, "elsewhere");
        // SetRoot moves the data root, every path derived from it, including the master file and
        // the save database, and clears step 3.
        GameFiles.SetRoot(moved);

        Assert.Equal(moved, GameFiles.DataRoot);
        Assert.StartsWith(moved, GameFiles.MasterFile);
        Assert.StartsWith(moved, SaveData.GameDbPath);
        Assert.False(SetupState.IsDone(3));
        // Both carriers hold the new folder: the profile and the legacy settings.ini.
        ProfileRuntime.Invalidate();
        // The profile is reloaded from disk, so a non-null DataRoot here shows that SetRoot saved
        // it.
        Assert.Equal(moved, ProfileRuntime.Current!.DataRoot);
        Assert.Contains("root=" + moved, File.ReadAllText(Path.Combine(root.Dir, "settings.ini")));
    }

    [Fact]
    public void TheDisplayOptionsReachTheSavedProfile()
    {
        using var root = new TempRoot();
        ProfileMigration.Migrate(GameFiles.BaseDir, null);
        ProfileRuntime.Invalidate();

        // Each setter writes through to the saved profile. Load below reads the file with no
        // Invalidate in between.
        Options.Fps = 60;
        Options.RenderSize = 2;

        var saved = InstallProfile.Load(InstallProfile.DefaultPath(GameFiles.BaseDir));
        Assert.Equal(60, saved.Client.Fps);
        Assert.Equal(2, saved.Client.RenderSize);
    }

    [Fact]
    public void TheAssetMarkersGiveMissingPartialAndComplete()
    {
        using var root = new TempRoot();
        Assert.Equal(GameFiles.AssetsStatus.Missing, GameFiles.AssetsStatusNow());
        GameFiles.MarkAssetsPartial();
        Assert.Equal(GameFiles.AssetsStatus.Partial, GameFiles.AssetsStatusNow());
        GameFiles.MarkAssetsComplete();
        Assert.Equal(GameFiles.AssetsStatus.Complete, GameFiles.AssetsStatusNow());
        // Only the complete marker counts as assets present.
        Assert.True(GameFiles.GameAssetsPresent());
        // Partial and complete exclude each other, so a new extraction is never taken for a done one.
        GameFiles.MarkAssetsPartial();
        Assert.False(GameFiles.GameAssetsPresent());
    }
}
