/*
 * Builds the item-name catalog from master data and uses it in the save editor. BuildAsync runs
 * the dump script with the Python folder, which here is a symbolic link to a stub. Load reads the
 * stored catalog back, and NeedsBuild decides whether a rebuild is due. The loaded catalog then
 * labels and expands items that SaveEditor.ApplyAsync adds and ReadOwned lists. The second test
 * covers catalog files that cannot be used and a build with no master file.
 */
using CageSetup.WinUI;
using CageSetup.WinUI.Core;
using Xunit;

namespace CageSetup.Tests;

public class NameCatalogTests : ReportingTests
{
    [Fact]
    public async Task BuiltNames_AreFoundAgain_AndTheEditorAddsAWeaponACostumeAndAStackWithThem()
    {
        using var root = new TempRoot();
        // the downloaded runtime and script, played by the stand-ins; the master file in the stand-in's format
        Directory.CreateDirectory(GameFiles.ToolsDir);
        Directory.CreateSymbolicLink(GameFiles.PythonDir, TempRoot.Stub("python"));
        root.Put(Path.Combine("scripts", "dump_item_names.py"), File.ReadAllText(TempRoot.Stub("scripts", "dump_item_names.py")));
        Directory.CreateDirectory(GameFiles.AssetsDir);
        // Seven entries in all: two materials, one consumable, one character, one weapon, one
        // costume, one parts entry. This matches the Count of 7 asserted below.
        File.WriteAllText(GameFiles.MasterFile, """
            {"material": [[100001, "Iron ore"], [100002, "Copper ore"]], "consumable": [[200, "Tonic"]], "important": [],
             "character": [[1, "Hero"]], "weapon": [[3001, "Long sword", [1, 2], [1]]],
             "costume": [[4001, "Blue coat", 1]], "parts": [[5001, "Old memory", 11, 7]]}
            """);
        // With no catalog file written yet, NeedsBuild reports that a build is due.
        Assert.True(NameCatalog.NeedsBuild(NameCatalog.Load()));

        var built = await NameCatalog.BuildAsync(Report, default);
        var names = NameCatalog.Load();
        Assert.False(NameCatalog.NeedsBuild(names));
        // The timestamp BuildAsync returns is the one stored in the catalog, and it parses as a
        // date.
        Assert.Equal((7, built.Built), (names!.Count, names.Built));
        Assert.True(DateTimeOffset.TryParse(names.Built, out _));

        // the rows the editor window offers, picked and added as its "Add selected" does
        TempRoot.UseFreePorts();
        SmallSave.Create("Ann");
        var rows = new[] { new GrantRow("material", 1, 100001, "Iron ore", ""), new GrantRow("weapon", 4, 3001, "Long sword", ""),
                           new GrantRow("costume", 5, 4001, "Blue coat", "") };
        var add = new SaveEditor.AddItemsPlan { Catalog = names };
        // Only stack rows get 50. The material row is one, since its count comes back as 50; the
        // weapon and costume rows get 1.
        foreach (var row in rows) add.Items.Add(new SaveEditor.AddItem { Kind = row.Kind, Id = row.Id, Count = row.IsStack ? 50 : 1 });
        await SaveEditor.ApplyAsync(new SaveEditor.Plan { AddItems = add }, Report, default);

        var owned = SaveEditor.ReadOwned(null, names);
        Assert.Equal(("Iron ore", 50), (owned.Materials.Single().Label, owned.Materials.Single().Count));
        Assert.Equal("Long sword", owned.Weapons.Single().Label);
        Assert.Equal("Blue coat", owned.Costumes.Single().Label);
        // the costume's character comes along, the weapon with one skill row per slot
        Assert.Equal("Hero", owned.Characters.Single().Label);
        Assert.Equal(2L, SmallSave.Run("SELECT COUNT(*) FROM user_weapon_skills"));
    }

    [Fact]
    public async Task ACatalogThatCannotBeRead_OrLacksTheGrantData_IsBuiltAgain_AndABuildWithoutMasterDataFails()
    {
        using var root = new TempRoot();
        // Text that does not parse makes Load return null.
        root.Put(Path.Combine("state", "item-names.json"), "{ not json");
        Assert.Null(NameCatalog.Load());

        // A catalog holding names only still answers lookups, but NeedsBuild asks for a rebuild
        // because the grant data is missing.
        root.Put(Path.Combine("state", "item-names.json"), """{"material": {"100001": "Iron ore"}}""");
        var namesOnly = NameCatalog.Load();
        Assert.Equal("Iron ore", namesOnly!.Material(100001));
        Assert.True(NameCatalog.NeedsBuild(namesOnly));

        // This root has no master file, so the build throws and the earlier catalog file stays as
        // it was.
        await Assert.ThrowsAnyAsync<Exception>(() => NameCatalog.BuildAsync(Report, default));
        Assert.Equal("Iron ore", NameCatalog.Load()!.Material(100001));
    }
}
