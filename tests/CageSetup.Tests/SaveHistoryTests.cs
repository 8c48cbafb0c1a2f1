/*
 * SmallSave writes a minimal SQLite save at SaveData.GameDbPath and runs SQL against it. The tests
 * use it to set up a save and then change it between calls. SaveHistory tests follow a version
 * from creation through listing, inspection and restore. They also cover the rules that decide
 * when a version may be written: a save with an account is required, and an automatic version
 * needs the newest one to be older than the given age. Every helper call opens its own unpooled
 * connection, so the file is not held open between steps.
 */
using CageSetup.WinUI.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CageSetup.Tests;

/// <summary>A small save database at SaveData.GameDbPath, with the tables and columns the program's SQL names.</summary>
internal static class SmallSave
{
    /// <summary>
    /// Columns are mostly untyped, which SQLite accepts. user_materials keys on (user_id,
    /// material_id), so a second insert of the same pair fails.
    /// </summary>
    private const string Schema = """
        CREATE TABLE users(user_id INTEGER PRIMARY KEY, uuid);
        CREATE TABLE user_profile(user_id INTEGER PRIMARY KEY, name, name_update_datetime);
        CREATE TABLE user_materials(user_id, material_id, count, PRIMARY KEY(user_id, material_id));
        CREATE TABLE user_characters(user_id, character_id, level, exp, latest_version);
        CREATE TABLE user_weapons(user_id, user_weapon_uuid, weapon_id, level, exp, limit_break_count, is_protected, acquisition_datetime, latest_version);
        CREATE TABLE user_weapon_notes(user_id, weapon_id, max_level, max_limit_break_count, first_acquisition_datetime, latest_version, PRIMARY KEY(user_id, weapon_id));
        CREATE TABLE user_weapon_skills(user_id, user_weapon_uuid, slot_number, level);
        CREATE TABLE user_weapon_abilities(user_id, user_weapon_uuid, slot_number, level);
        CREATE TABLE user_costumes(user_id, user_costume_uuid, costume_id, limit_break_count, level, exp, headup_display_view_id, acquisition_datetime, awaken_count, latest_version, costume_lottery_effect_unlocked_slot_count);
        CREATE TABLE user_costume_active_skills(user_id, user_costume_uuid, level, acquisition_datetime, latest_version);
        """;

    /// <summary>
    /// A null player gives tables only, a save without an account. Otherwise user 1 is inserted
    /// with a fixed uuid and a profile named by $player. The parameter is bound as "" even when
    /// null, though only the insert uses it.
    /// </summary>
    public static void Create(string? player) => Run(Schema + (player == null ? ""
        : "INSERT INTO users VALUES (1, 'c0ffee00-0000-4000-8000-000000000001'); INSERT INTO user_profile VALUES (1, $player, 0);"), ("$player", player ?? ""));

    /// <summary>
    /// All statements in sql run in order. The result is the first column of the first row
    /// returned, for example COUNT(*) comes back as a long (2L), or null for statements that return
    /// no rows.
    /// </summary>
    public static object? Run(string sql, params (string Name, object Value)[] values)
    {
        // SQLite cannot create a database in a folder that does not exist, and a fresh temporary
        // root has none.
        Directory.CreateDirectory(Path.GetDirectoryName(SaveData.GameDbPath)!);
        // With Pooling=False, disposing the connection closes the file. A pooled connection would
        // stay open and hold the file while the program replaces or copies it.
        using var connection = new SqliteConnection("Data Source=" + SaveData.GameDbPath + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameters bind by name, for example ("$player", "Ann").
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command.ExecuteScalar();
    }
}

public class SaveHistoryTests : ReportingTests
{
    [Fact]
    public async Task Version_IsListedWithItsPlayer_AndARestoreBringsItBackAfterKeepingTheChangedSave()
    {
        using var root = new TempRoot();
        TempRoot.UseFreePorts();
        SmallSave.Create("Ann");

        // as the save file manager's "Save a version now" and its restore list
        await SaveHistory.CreateAsync("manual", Report, default);
        var version = Assert.Single(SaveHistory.List());
        // One version, labelled "manual", holding one user whose player is Ann.
        Assert.Equal(("Ann", 1, "manual"), (version.Player, version.Users, version.Label));

        // The save is changed after the version is taken, so the restore has a different save to
        // replace.
        SmallSave.Run("UPDATE user_profile SET name = 'Bob'");
        var save = await SaveHistory.InspectAsync(version.Path, Report, default);
        Assert.True(save.Ok, save.Problem);
        // The account database is restored only when the inspected version has one.
        await SaveHistory.RestoreAsync(save, save.HasAuth, Report, default);
        SaveData.Discard(save);

        Assert.Equal("Ann", SaveData.Current().Player);
        // The restore first kept the changed save as a version, so there are two, listed Bob then
        // Ann.
        Assert.Equal(new[] { "Bob", "Ann" }, SaveHistory.List().Select(v => v.Player));
        Assert.Equal(2, SaveHistory.Count());
    }

    [Fact]
    public async Task Versions_AreWrittenOnlyForASaveWithAnAccount_AndAtStartOnlyWhenTheNewestIsOldEnough()
    {
        using var root = new TempRoot();
        // no save at all, then a save without an account: start-up writes nothing, a request is refused
        await SaveHistory.MaybeCreateAsync(TimeSpan.FromHours(6), "automatic", Report);
        SmallSave.Create(null);
        await SaveHistory.MaybeCreateAsync(TimeSpan.FromHours(6), "automatic", Report);
        // A requested version of a save without an account is refused with an exception.
        await Assert.ThrowsAnyAsync<Exception>(() => SaveHistory.CreateAsync("doctor", Report, default));
        Assert.Equal(0, SaveHistory.Count());

        SmallSave.Run("INSERT INTO users VALUES (1, 'c0ffee00-0000-4000-8000-000000000001')");
        await SaveHistory.MaybeCreateAsync(TimeSpan.FromHours(6), "automatic", Report);
        // The newest version is under six hours old, so this call writes nothing and the count
        // stays at 1.
        await SaveHistory.MaybeCreateAsync(TimeSpan.FromHours(6), "automatic", Report);
        Assert.Equal(1, SaveHistory.Count());
        // With a zero age, any existing version is old enough, so a second one is written.
        await SaveHistory.MaybeCreateAsync(TimeSpan.Zero, "automatic", Report);
        Assert.Equal(2, SaveHistory.Count());
    }
}
