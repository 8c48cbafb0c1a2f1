using System.IO.Compression;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class SaveTests : ReportingTests
{
    [Fact]
    public async Task ABackupFileRestoresThePlayer_AndTheReplacedSaveIsListedAndRestoredAsAServerBackup()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        SmallSave.Create("Ann");

        // as the save file manager's "Back up to a file…" and "Restore from a file…"
        string file = await SaveData.BackupAsync(Path.Combine(root.Dir, "saves", "ann.zip"), Report, default);
        SmallSave.Run("UPDATE user_profile SET name = 'Bob'");
        var save = await SaveData.InspectAsync(file, Report, default);
        Assert.True(save.Ok, save.Problem);
        var restored = await SaveHistory.RestoreAsync(save, save.HasAuth, Report, default);
        SaveData.Discard(save);
        Assert.Equal("Ann", SaveData.Current().Player);

        // the replaced save is a server backup in the manager's list, a bare database it restores as well
        var backup = Assert.Single(SaveData.LocalBackups());
        Assert.Equal(restored.SafetyBackup, backup.Path);
        Assert.Equal("Bob", SaveData.Read(backup.Path, readOnly: true).Player);
        var bare = await SaveHistory.InspectAsync(backup.Path, Report, default);
        await SaveHistory.RestoreAsync(bare, bare.HasAuth, Report, default);
        SaveData.Discard(bare);
        Assert.Equal("Bob", SaveData.Current().Player);
    }

    [Fact]
    public async Task AFileThatHoldsNoUsableSaveIsRefused_AndARefusedSaveChangesNothing()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        SmallSave.Create("Ann");

        string empty = Path.Combine(root.Dir, "empty.zip");
        using (var zip = ZipFile.Open(empty, ZipArchiveMode.Create)) zip.CreateEntry("readme.txt");
        Assert.StartsWith("No database found", (await SaveData.InspectAsync(empty, Report, default)).Problem);

        string other = Path.Combine(root.Dir, "other.db");
        File.Copy(SaveData.GameDbPath, other);
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + other + ";Pooling=False"))
        {
            db.Open();
            using var drop = db.CreateCommand();
            drop.CommandText = "DELETE FROM users";
            drop.ExecuteNonQuery();
        }
        var noAccount = await SaveData.InspectAsync(other, Report, default);
        Assert.False(noAccount.Ok);
        Assert.Contains("no account", noAccount.Problem);

        // a zip whose account database is not one: the save is still usable, the account database is dropped
        string mixed = Path.Combine(root.Dir, "mixed.zip");
        using (var zip = ZipFile.Open(mixed, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(SaveData.GameDbPath, "game.db");
            using var auth = new StreamWriter(zip.CreateEntry("auth.db").Open());
            auth.Write("not a database");
        }
        var dropped = await SaveData.InspectAsync(mixed, Report, default);
        Assert.True(dropped.Ok && dropped.AuthDropped && !dropped.HasAuth);

        await Assert.ThrowsAnyAsync<Exception>(() => SaveData.RestoreAsync(noAccount, true, Report, default));
        Assert.Equal("Ann", SaveData.Current().Player);
        Assert.Empty(SaveData.LocalBackups());
    }

    [Fact]
    public async Task LinkingASaveFromAnotherPc_PointsThePlayerAtThisPc_AndIsNotOfferedAgain()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        // Ann's account came from another PC; this PC's game then made an account of its own
        SmallSave.Create("Ann");
        const string thisPc = "c0ffee00-0000-4000-8000-0000000000b2";
        SmallSave.Run("INSERT INTO users VALUES (2, $uuid)", ("$uuid", thisPc));

        // as the save file manager's "Link this save to this PC"
        Assert.Equal(thisPc, SaveData.LinkTargetForThisPc());
        var linked = await SaveData.RebindLiveAsync(thisPc, Report, default);
        Assert.True(linked.Changed);
        Assert.Equal(2, linked.DisplacedUserId);

        var now = SaveData.Current();
        Assert.Equal(thisPc, now.PlayerUuid);
        Assert.Equal(thisPc, SaveData.KnownClientUuid());
        Assert.Null(SaveData.LinkTargetForThisPc());

        // a version restored over a changed save leaves a pre-restore copy whose newest uuid is the
        // displaced account's fresh one: the linked save is not offered that uuid
        await SaveHistory.CreateAsync("manual", Report, default);
        SmallSave.Run("INSERT INTO user_materials VALUES (1, 5, 1)");
        var version = await SaveHistory.InspectAsync(Assert.Single(SaveHistory.List()).Path, Report, default);
        await SaveHistory.RestoreAsync(version, version.HasAuth, Report, default);
        SaveData.Discard(version);
        Assert.Contains(SaveData.LocalBackups(), backup => Path.GetFileName(backup.Path).StartsWith("pre-restore-"));
        Assert.Null(SaveData.LinkTargetForThisPc());
    }

    [Fact]
    public async Task EditorChangesAreWrittenAndUndone_AndAChangeThatDoesNotVerifyLeavesTheSaveButHandsOutItsCopy()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        SmallSave.Create("Ann");
        SmallSave.Run("""
            CREATE TABLE user_status(user_id INTEGER PRIMARY KEY, level, exp, stamina_milli_value);
            INSERT INTO user_status VALUES (1, 5, 100, 2500);
            CREATE TABLE user_gem(user_id INTEGER PRIMARY KEY, paid_gem, free_gem);
            """);

        // as the editor's Apply with edited boxes, then Undo, then Undo again
        string? handle = null;
        await SaveEditor.ApplyAsync(new SaveEditor.Plan { PlayerName = "Bob", Level = 10, PaidGems = 300 }, Report, default, copy => handle = copy);
        var edited = SaveEditor.Read();
        Assert.Equal(("Bob", 10, 100L, 300L, 0L), (edited.Player, edited.Level, edited.Exp, edited.PaidGem, edited.FreeGem));

        string redo = await SaveEditor.UndoAsync(handle!, Report, default);
        var undone = SaveEditor.Read();
        Assert.Equal(("Ann", 5, false), (undone.Player, undone.Level, undone.HasGemRow));
        await SaveEditor.UndoAsync(redo, Report, default);
        Assert.Equal("Bob", SaveEditor.Read().Player);

        // an invalid plan is refused before any copy; a write that does not verify rolls back whole
        int copies = Directory.GetFiles(SaveData.LocalBackupDir).Length;
        await Assert.ThrowsAsync<ArgumentException>(() => SaveEditor.ApplyAsync(new SaveEditor.Plan { PlayerName = new string('x', 17) }, Report, default));
        Assert.Equal(copies, Directory.GetFiles(SaveData.LocalBackupDir).Length);
        SmallSave.Run("DELETE FROM user_status");
        handle = null;
        await Assert.ThrowsAnyAsync<Exception>(() => SaveEditor.ApplyAsync(new SaveEditor.Plan { PlayerName = "Cid", Exp = 5 }, Report, default, copy => handle = copy));
        Assert.Equal("Bob", SaveEditor.Read().Player);
        Assert.True(File.Exists(handle));
    }
}
