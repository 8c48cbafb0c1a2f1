/*
 * Covers two clean-ups: pruning safety copies in the backups folder, and removing leftover scratch
 * files from step markers.
 */
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class MendsTests
{
    [Fact]
    public void PruningKeepsTheNewestSafetyCopiesWhateverTheirKind()
    {
        using var root = new TempRoot();
        string backups = Path.Combine(root.Dir, "backups");
        // Oldest to newest; the newest is an undo handle of the editor, whose prefix sorts first.
        string[] copies =
        {
            "pre-restore-20260101T000000Z.db", "pre-rebind-20260102T000000Z.db",
            "pre-undo-20260103T000000Z.db", "pre-edit-20260104T000000Z.db", "pre-edit-20260104T000000Z.auth.db",
        };
        foreach (var name in copies) root.Put(Path.Combine("backups", name), "x");

        // Keeping 2 leaves the two newest timestamps, with the .auth.db companion kept beside its
        // db, whatever the prefix.
        SaveData.PruneBackups(2, backups);

        var left = Directory.GetFiles(backups).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(new[] { "pre-edit-20260104T000000Z.auth.db", "pre-edit-20260104T000000Z.db", "pre-undo-20260103T000000Z.db" }, left);
    }

    [Fact]
    public void ClearAtStartRemovesOnlyTheScratchOfAnInterruptedMarker()
    {
        using var root = new TempRoot();
        Assert.True(SetupState.MarkDone(2));
        string scratch = root.Put(Path.Combine("state", "step4.done.tmp"), "half");

        // Only the .tmp scratch goes; the finished step 2 marker must survive.
        SetupState.ClearScratchFiles();

        Assert.False(File.Exists(scratch));
        Assert.True(SetupState.IsDone(2));
    }
}
