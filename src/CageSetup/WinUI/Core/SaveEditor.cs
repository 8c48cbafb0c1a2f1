/*
 * Reads and edits the first account of a local SQLite game save. Read and ReadOwned issue only
 * SELECT queries and report failure through the Ok and Problem fields instead of throwing.
 * ApplyAsync validates a Plan, takes a pre-edit safety copy and stops the server if any of its
 * ports listen. It then calls ApplyToDatabase and restarts the server in a finally block.
 * ApplyToDatabase writes every change in one non-deferred transaction, and Verify re-reads what
 * was planned inside that transaction before the commit, so a mismatch rolls everything back.
 * UndoAsync puts a backup returned by ApplyAsync back in place after taking its own pre-undo copy.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Direct edits of the local save: gems, level, experience, stamina, player
/// name, a top-up of every owned material and consumable, a level raise of
/// every owned character, weapon and costume, and adding selected items.
///
/// The save is SaveData.GameDbPath. A running server must be closed while
/// the rows are written. Every apply makes a pre-edit safety copy, the whole
/// change is one transaction, and the copy can be restored if anything goes
/// wrong.
/// </summary>
public static class SaveEditor
{
    /// <summary>
    /// Upper bound on the trimmed player name length, checked in Plan.Validate.
    /// </summary>
    public const int MaxNameLength = 16;
    /// <summary>
    /// Shared bound for the player level and for the AllLevels raise of characters, weapons and
    /// costumes.
    /// </summary>
    public const int MaxLevel = 999;
    /// <summary>
    /// Bounds both the stack top-ups and the amount of each added item.
    /// </summary>
    public const int MaxCount = 999_999;
    public const long MaxGems = 1_000_000_000;
    public const long MaxExp = 1_000_000_000;
    /// <summary>
    /// Stamina is stored in thousandths, so this bound is 999,999 whole stamina points.
    /// </summary>
    public const long MaxStaminaMilli = 999_999_000;

    /// <summary>What the save holds right now.</summary>
    public sealed class Snapshot
    {
        /// <summary>
        /// Read sets this to true only as its last step; when any check or query fails it stays
        /// false and Problem holds the reason.
        /// </summary>
        public bool Ok { get; set; }
        public string? Problem { get; set; }
        /// <summary>
        /// The lowest user_id in users; every later query and every edit targets only this account.
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// Number of rows in users; zero makes Read stop with a problem before choosing an account.
        /// </summary>
        public int Users { get; set; }
        public string? Player { get; set; }
        public int Level { get; set; }
        public long Exp { get; set; }
        /// <summary>
        /// Raw value in thousandths of a stamina point, exactly as stored in user_status.
        /// </summary>
        public long StaminaMilli { get; set; }
        public long PaidGem { get; set; }
        public long FreeGem { get; set; }
        /// <summary>
        /// ApplyToDatabase uses this to choose between UPDATE and INSERT for the gem row.
        /// </summary>
        public bool HasGemRow { get; set; }
        /// <summary>
        /// Row counts for the account; each stays 0 when its table is missing.
        /// </summary>
        public int Characters { get; set; }
        public int Weapons { get; set; }
        public int Costumes { get; set; }
        public int Materials { get; set; }
        public int Consumables { get; set; }

        /// <summary>
        /// Converts thousandths to points, e.g. 12500 gives 12.5.
        /// </summary>
        public double Stamina => StaminaMilli / 1000.0;
    }

    /// <summary>One row of an owned-items list.</summary>
    public sealed class OwnedItem
    {
        /// <summary>
        /// The game's item id; ReadEquipment gives one OwnedItem per id, however many copies exist.
        /// </summary>
        public int Id { get; init; }
        public string? Name { get; init; }
        /// <summary>
        /// For stacked items the stored count; for equipment the number of copies with this id.
        /// </summary>
        public int Count { get; init; }
        /// <summary>Character, weapon, costume or parts level (0 for stacked items).</summary>
        public int Level { get; init; }
        /// <summary>
        /// Falls back to the id when the catalog gave no name, e.g. id 42 shows as "#42"; Sort uses
        /// the same key.
        /// </summary>
        public string Label => Name ?? "#" + Id;
    }

    /// <summary>Everything the save holds, per kind.</summary>
    public sealed class Owned
    {
        /// <summary>
        /// True only when ReadOwned finished every query; Problem explains why not.
        /// </summary>
        public bool Ok { get; set; }
        public string? Problem { get; set; }
        /// <summary>
        /// Get-only lists that ReadOwned fills in place; a list whose table is missing stays empty.
        /// </summary>
        public List<OwnedItem> Materials { get; } = new();
        public List<OwnedItem> Consumables { get; } = new();
        public List<OwnedItem> ImportantItems { get; } = new();
        public List<OwnedItem> Characters { get; } = new();
        public List<OwnedItem> Weapons { get; } = new();
        public List<OwnedItem> Costumes { get; } = new();
        public List<OwnedItem> Parts { get; } = new();
        /// <summary>
        /// Counts list entries, so several copies of one weapon id add only one.
        /// </summary>
        public int Total =>
            Materials.Count + Consumables.Count + ImportantItems.Count
            + Characters.Count + Weapons.Count + Costumes.Count + Parts.Count;
    }

    /// <summary>What to change; null means leave alone.</summary>
    public sealed class Plan
    {
        /// <summary>
        /// Each field is optional; when only one of a paired set is given, ApplyToDatabase writes
        /// the stored value for the other.
        /// </summary>
        public long? PaidGems { get; set; }
        public long? FreeGems { get; set; }
        public int? Level { get; set; }
        public long? Exp { get; set; }
        /// <summary>
        /// In thousandths, like Snapshot.StaminaMilli.
        /// </summary>
        public long? StaminaMilli { get; set; }
        /// <summary>New player name (1..16 characters).</summary>
        public string? PlayerName { get; set; }
        /// <summary>Raise every owned material stack to at least this amount.</summary>
        public int? MaterialTopUp { get; set; }
        /// <summary>Raise every owned consumable stack to at least this amount.</summary>
        public int? ConsumableTopUp { get; set; }
        /// <summary>Raise every owned character, weapon and costume to this level.</summary>
        public int? AllLevels { get; set; }
        /// <summary>Selected items to add to the save; each row names its kind.</summary>
        public AddItemsPlan? AddItems { get; set; }

        /// <summary>
        /// An AddItems plan with no items counts as nothing to do, so a plan holding only that is
        /// rejected.
        /// </summary>
        public bool IsEmpty =>
            PaidGems == null && FreeGems == null && Level == null && Exp == null
            && StaminaMilli == null && PlayerName == null
            && MaterialTopUp == null && ConsumableTopUp == null && AllLevels == null
            && (AddItems == null || AddItems.IsEmpty);

        /// <summary>Null when fine, the reason otherwise.</summary>
        public string? Validate()
        {
            // Checks run in this order and the first failure is returned.
            if (IsEmpty) return "Nothing to apply: change at least one value.";
            // A null value matches neither relational pattern, so fields left unset pass every
            // range check.
            if (PaidGems is < 0 or > MaxGems)
                return $"Paid gems must be between 0 and {MaxGems}.";
            if (FreeGems is < 0 or > MaxGems)
                return $"Free gems must be between 0 and {MaxGems}.";
            if (Level is < 1 or > MaxLevel)
                return $"The level must be between 1 and {MaxLevel}.";
            if (Exp is < 0 or > MaxExp)
                return $"Experience must be between 0 and {MaxExp}.";
            if (StaminaMilli is < 0 or > MaxStaminaMilli)
                return "Stamina is out of range.";
            if (MaterialTopUp is < 1 or > MaxCount)
                return $"The material amount must be between 1 and {MaxCount}.";
            if (ConsumableTopUp is < 1 or > MaxCount)
                return $"The consumable amount must be between 1 and {MaxCount}.";
            if (AllLevels is < 1 or > MaxLevel)
                return $"The level must be between 1 and {MaxLevel}.";
            // Item checks run only when there is at least one item to add.
            if (AddItems is { IsEmpty: false })
            {
                // The pattern also fails on a null catalog, which AddItems relies on when it
                // dereferences the catalog without a check.
                if (AddItems.Catalog is not { CanGrant: true })
                    return "Read the item names again: the catalog has no data for adding items.";
                foreach (var item in AddItems.Items)
                {
                    // Validation covers every item even though ApplyToDatabase later groups them
                    // by kind.
                    if (!IsKnownKind(item.Kind)) return $"Unknown item kind: {item.Kind}.";
                    if (item.Id <= 0) return "An item id is invalid.";
                    // Every kind must carry a count in range, though only the stacked kinds write
                    // it.
                    if (item.Count is < 1 or > MaxCount)
                        return $"An item amount must be between 1 and {MaxCount}.";
                }
            }
            // Rules apply to the trimmed name, the same form that ApplyToDatabase writes and
            // Verify compares, so leading and trailing spaces are never stored.
            if (PlayerName != null)
            {
                var trimmed = PlayerName.Trim();
                if (trimmed.Length == 0) return "The player name cannot be empty.";
                if (trimmed.Length > MaxNameLength)
                    return $"The player name is at most {MaxNameLength} characters.";
                // Rejects tabs, newlines and every other control character anywhere in the trimmed
                // name.
                foreach (var ch in trimmed)
                    if (char.IsControl(ch)) return "The player name contains a control character.";
            }
            // Null means the plan may be applied.
            return null;
        }
    }

    /// <summary>One selected item to add: its kind is one of material,
    /// consumable, important, weapon, costume or parts.</summary>
    public sealed class AddItem
    {
        /// <summary>
        /// Must be positive, as Validate checks.
        /// </summary>
        public int Id { get; init; }
        /// <summary>
        /// Must be one of the six kinds accepted by IsKnownKind, or Validate rejects the plan.
        /// </summary>
        public string Kind { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to 1; only the stacked kinds store it, and costumes, weapons and parts are
        /// added one copy per id.
        /// </summary>
        public int Count { get; init; } = 1;
    }

    /// <summary>The selected items plus the catalog that supplies their game data.</summary>
    public sealed class AddItemsPlan
    {
        /// <summary>
        /// Supplies costume characters, weapon skill and ability slots, and parts main status and
        /// group data used while writing.
        /// </summary>
        public NameCatalog? Catalog { get; set; }
        public List<AddItem> Items { get; } = new();
        /// <summary>
        /// An empty list makes the whole AddItems plan a no-op for Plan.IsEmpty and Validate.
        /// </summary>
        public bool IsEmpty => Items.Count == 0;
    }

    /// <summary>
    /// Applied lists a human-readable line per change. Backup and ServerRestarted are filled only
    /// by ApplyAsync, so a direct ApplyToDatabase call leaves them at their defaults.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Sum of the row counts returned by every write, including zeros for updates that matched
        /// nothing.
        /// </summary>
        public int Rows { get; set; }
        public List<string> Applied { get; } = new();
        public string Backup { get; set; } = string.Empty;
        public bool ServerRestarted { get; set; }
    }

    /// <summary>The item kinds that can be added.</summary>
    private static bool IsKnownKind(string kind) =>
        kind is "material" or "consumable" or "important"
            or "weapon" or "costume" or "parts";

    /// <summary>What the save holds (no writes; the server may be running).</summary>
    public static Snapshot Read(string? dbPath = null)
    {
        // Without an explicit path the live save is read.
        var path = dbPath ?? SaveData.GameDbPath;
        var snapshot = new Snapshot();
        // A missing file is reported through Problem, not thrown.
        if (!File.Exists(path))
        {
            snapshot.Problem = "The save does not exist yet: start the game once.";
            return snapshot;
        }
        try
        {
            using var connection = new SqliteConnection(ConnectionString(path));
            connection.Open();
            // SQLite waits up to 3000 ms for a lock held by another process before a query fails.
            Execute(connection, "PRAGMA busy_timeout = 3000");
            // Without a users table the file cannot be this kind of save, so nothing else is
            // queried.
            if (!TableExists(connection, "users"))
            {
                snapshot.Problem = "This database has no users table: it is not a Lunar Tear save.";
                return snapshot;
            }
            snapshot.Users = Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM users"));
            if (snapshot.Users == 0)
            {
                snapshot.Problem = "The save has no account yet: start the game once.";
                return snapshot;
            }
            // With several accounts, only the lowest user_id is read and later edited.
            snapshot.UserId = Convert.ToInt32(Scalar(connection, "SELECT user_id FROM users ORDER BY user_id LIMIT 1"));
            // Null when there is no profile row or the stored name is not text.
            snapshot.Player = Text(connection, "SELECT name FROM user_profile WHERE user_id = $u", ("$u", snapshot.UserId));
            // Level, Exp and StaminaMilli stay 0 when the table or the row is missing.
            if (TableExists(connection, "user_status"))
            {
                using var command = Command(connection, "SELECT level, exp, stamina_milli_value FROM user_status WHERE user_id = $u", ("$u", snapshot.UserId));
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    snapshot.Level = reader.GetInt32(0);
                    snapshot.Exp = reader.GetInt64(1);
                    snapshot.StaminaMilli = reader.GetInt64(2);
                }
            }
            // HasGemRow becomes true only when the account already has a gem row.
            if (TableExists(connection, "user_gem"))
            {
                using var command = Command(connection, "SELECT paid_gem, free_gem FROM user_gem WHERE user_id = $u", ("$u", snapshot.UserId));
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    snapshot.HasGemRow = true;
                    snapshot.PaidGem = reader.GetInt64(0);
                    snapshot.FreeGem = reader.GetInt64(1);
                }
            }
            // Count returns 0 for a missing table instead of failing.
            snapshot.Characters = Count(connection, "user_characters", snapshot.UserId);
            snapshot.Weapons = Count(connection, "user_weapons", snapshot.UserId);
            snapshot.Costumes = Count(connection, "user_costumes", snapshot.UserId);
            snapshot.Materials = Count(connection, "user_materials", snapshot.UserId);
            snapshot.Consumables = Count(connection, "user_consumable_items", snapshot.UserId);
            // Set last, so an exception in any earlier query leaves Ok false.
            snapshot.Ok = true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a locked or damaged file, becomes a Problem message instead of
            // an exception.
            snapshot.Problem = "Cannot read the save: " + ex.Message;
        }
        return snapshot;
    }

    /// <summary>
    /// Everything the save holds per kind: materials, consumables, important
    /// items, characters, weapons, costumes and parts. Stacked items show
    /// their count, the rest how many copies and the highest level.
    /// </summary>
    public static Owned ReadOwned(string? dbPath = null, NameCatalog? names = null)
    {
        // Runs the same existence, table and account checks as Read before listing items.
        var path = dbPath ?? SaveData.GameDbPath;
        var owned = new Owned();
        if (!File.Exists(path))
        {
            owned.Problem = "The save does not exist yet: start the game once.";
            return owned;
        }
        try
        {
            using var connection = new SqliteConnection(ConnectionString(path));
            connection.Open();
            Execute(connection, "PRAGMA busy_timeout = 3000");
            if (!TableExists(connection, "users"))
            {
                owned.Problem = "This database has no users table: it is not a Lunar Tear save.";
                return owned;
            }
            if (Convert.ToInt32(Scalar(connection, "SELECT COUNT(*) FROM users")) == 0)
            {
                owned.Problem = "The save has no account yet: start the game once.";
                return owned;
            }
            // Same choice of the lowest user_id as Read, so both views describe one account.
            var userId = Convert.ToInt32(Scalar(connection, "SELECT user_id FROM users ORDER BY user_id LIMIT 1"));
            // With no catalog the name delegates return null and each item's Label falls back to
            // its id.
            ReadStacks(connection, "user_materials", "material_id", userId, owned.Materials,
                id => names?.Material(id));
            ReadStacks(connection, "user_consumable_items", "consumable_item_id", userId, owned.Consumables,
                id => names?.Consumable(id));
            ReadStacks(connection, "user_important_items", "important_item_id", userId, owned.ImportantItems,
                id => names?.Important(id));
            ReadEquipment(connection, "user_characters", "character_id", "level", userId, owned.Characters,
                id => names?.Character(id));
            ReadEquipment(connection, "user_weapons", "weapon_id", "level", userId, owned.Weapons,
                id => names?.Weapon(id));
            ReadEquipment(connection, "user_costumes", "costume_id", "level", userId, owned.Costumes,
                id => names?.Costume(id));
            // Parts are listed here, though Read does not count them.
            ReadEquipment(connection, "user_parts", "parts_id", "level", userId, owned.Parts,
                id => names?.Parts(id));
            owned.Ok = true;
        }
        catch (Exception ex)
        {
            owned.Problem = "Cannot read the save: " + ex.Message;
        }
        return owned;
    }

    /// <summary>Items kept in a stack table (materials, consumables, important items).</summary>
    private static void ReadStacks(
        SqliteConnection connection, string table, string idColumn, int userId,
        List<OwnedItem> target, Func<int, string?> name)
    {
        // A missing table leaves the target list empty.
        if (!TableExists(connection, table)) return;
        // Table and column names are concatenated into the SQL text; every caller shown passes
        // literals from this class, while the user id travels as a parameter.
        using var command = Command(
            connection,
            "SELECT " + idColumn + ", count FROM " + table + " WHERE user_id = $u ORDER BY " + idColumn,
            ("$u", userId));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetInt32(0);
            target.Add(new OwnedItem { Id = id, Name = name(id), Count = reader.GetInt32(1) });
        }
        // Re-sorts by display label, replacing the id order from the query.
        Sort(target);
    }

    /// <summary>One row per item id with how many copies the save holds.</summary>
    private static void ReadEquipment(
        SqliteConnection connection, string table, string idColumn, string levelColumn, int userId,
        List<OwnedItem> target, Func<int, string?> name)
    {
        if (!TableExists(connection, table)) return;
        // Groups by item id, e.g. two copies of weapon 7 at levels 3 and 10 give one entry with
        // Level 10 and Count 2.
        using var command = Command(
            connection,
            "SELECT " + idColumn + ", MAX(" + levelColumn + "), COUNT(*) FROM " + table
            + " WHERE user_id = $u GROUP BY " + idColumn + " ORDER BY " + idColumn,
            ("$u", userId));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetInt32(0);
            target.Add(new OwnedItem
            {
                Id = id,
                Name = name(id),
                Level = reader.GetInt32(1),
                Count = reader.GetInt32(2),
            });
        }
        // Sorted by label, like the stacked lists.
        Sort(target);
    }

    /// <summary>
    /// Culture-aware string order on the label, so unnamed "#12" sorts before "#3".
    /// </summary>
    private static void Sort(List<OwnedItem> items) =>
        items.Sort((left, right) => string.Compare(left.Name ?? "#" + left.Id,
            right.Name ?? "#" + right.Id, StringComparison.CurrentCulture));

    /// <summary>
    /// The server must not be running; the caller stops and restarts the
    /// server around the whole change and keeps a safety copy first.
    /// One transaction writes everything; everything written is verified
    /// before the commit.
    /// </summary>
    public static Result ApplyToDatabase(string dbPath, Plan plan)
    {
        // Checks again here so that direct callers get the same rules as ApplyAsync.
        var invalid = plan.Validate();
        if (invalid != null) throw new ArgumentException(invalid);
        // A separate read-only pass supplies the user id and the stored values that fill in the
        // unset half of partial gem or status edits.
        var current = Read(dbPath);
        // An unreadable save stops the apply before any connection is opened for writing.
        if (!current.Ok) throw new Exception(current.Problem ?? "The save cannot be read.");
        var userId = current.UserId;

        var result = new Result();
        // Read has already confirmed the file exists, which the ReadWrite connection string
        // requires.
        using var connection = new SqliteConnection(ConnectionString(dbPath));
        connection.Open();
        // Longer lock wait than Read, since this connection must obtain the write lock.
        Execute(connection, "PRAGMA busy_timeout = 5000");
        // A non-deferred transaction takes the write lock when it begins rather than at the first
        // write, so the reads inside it and the writes see one state.
        using (var transaction = connection.BeginTransaction(deferred: false))
        {
            // Microsoft.Data.Sqlite refuses commands on a connection with an open transaction
            // unless their Transaction is set, so every write goes through this helper.
            int Run(string sql, params (string Name, object Value)[] values)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                foreach (var (name, value) in values)
                    command.Parameters.AddWithValue(name, value);
                // Returns the number of rows changed; an UPDATE that matches no row returns 0
                // without an error.
                return command.ExecuteNonQuery();
            }

            // Both columns are written together, e.g. PaidGems 500 with FreeGems unset and 20
            // stored writes 500 and 20.
            if (plan.PaidGems != null || plan.FreeGems != null)
            {
                var paid = plan.PaidGems ?? current.PaidGem;
                var free = plan.FreeGems ?? current.FreeGem;
                // The HasGemRow value from the earlier Read decides whether the account's row is
                // updated or created.
                if (current.HasGemRow)
                    result.Rows += Run("UPDATE user_gem SET paid_gem = $p, free_gem = $f WHERE user_id = $u",
                        ("$p", paid), ("$f", free), ("$u", userId));
                else
                    result.Rows += Run("INSERT INTO user_gem (user_id, paid_gem, free_gem) VALUES ($u, $p, $f)",
                        ("$u", userId), ("$p", paid), ("$f", free));
                // The invariant N0 format groups thousands with commas, e.g. 1,000,000.
                result.Applied.Add(FormattableString.Invariant($"Gems: {paid:N0} paid, {free:N0} free"));
            }

            // The status row is only updated, never inserted; when it is missing, nothing changes
            // and Verify throws, which rolls the edit back.
            if (plan.Level != null || plan.Exp != null || plan.StaminaMilli != null)
            {
                // Unset values fall back to what Read found, which is 0 when the status row was
                // missing.
                var level = plan.Level ?? current.Level;
                var exp = plan.Exp ?? current.Exp;
                var stamina = plan.StaminaMilli ?? current.StaminaMilli;
                result.Rows += Run(
                    "UPDATE user_status SET level = $l, exp = $e, stamina_milli_value = $s WHERE user_id = $u",
                    ("$l", level), ("$e", exp), ("$s", stamina), ("$u", userId));
                // Stamina is shown in points with up to three decimals, e.g. 12500 prints as 12.5.
                result.Applied.Add(FormattableString.Invariant($"Player: level {level}, experience {exp:N0}, stamina {stamina / 1000.0:0.###}"));
            }

            if (plan.PlayerName != null)
            {
                // The same trim as Validate and Verify, so the stored value matches what was
                // checked.
                var name = plan.PlayerName.Trim();
                // Unix milliseconds in UTC are written as the name change time.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A missing profile row changes nothing here; Verify then reads null and rolls
                // back.
                result.Rows += Run(
                    "UPDATE user_profile SET name = $n, name_update_datetime = $t WHERE user_id = $u",
                    ("$n", name), ("$t", now), ("$u", userId));
                result.Applied.Add("Player name: " + name);
            }

            // Only stacks below the amount are raised and larger ones are kept, e.g. amount 100
            // turns 40 into 100 and leaves 250, changing one row; no rows are inserted.
            if (plan.MaterialTopUp is { } materialAmount)
            {
                result.Rows += Run(
                    "UPDATE user_materials SET count = $n WHERE user_id = $u AND count < $n",
                    ("$n", materialAmount), ("$u", userId));
                result.Applied.Add("Materials: every owned stack raised to " + materialAmount.ToString("N0", CultureInfo.InvariantCulture));
            }

            // Same rule as materials: only owned consumable stacks below the amount are raised.
            if (plan.ConsumableTopUp is { } consumableAmount)
            {
                result.Rows += Run(
                    "UPDATE user_consumable_items SET count = $n WHERE user_id = $u AND count < $n",
                    ("$n", consumableAmount), ("$u", userId));
                result.Applied.Add("Consumables: every owned stack raised to " + consumableAmount.ToString("N0", CultureInfo.InvariantCulture));
            }

            // Only rows below the target are raised, and their exp resets to 0; rows at or above
            // the target keep their level and exp. Parts are not included.
            if (plan.AllLevels is { } targetLevel)
            {
                result.Rows += Run(
                    "UPDATE user_characters SET level = $n, exp = 0 WHERE user_id = $u AND level < $n",
                    ("$n", targetLevel), ("$u", userId));
                result.Rows += Run(
                    "UPDATE user_weapons SET level = $n, exp = 0 WHERE user_id = $u AND level < $n",
                    ("$n", targetLevel), ("$u", userId));
                result.Rows += Run(
                    "UPDATE user_costumes SET level = $n, exp = 0 WHERE user_id = $u AND level < $n",
                    ("$n", targetLevel), ("$u", userId));
                result.Applied.Add("Levels: every owned character, weapon and costume raised to " + targetLevel);
            }

            // Added items are written after every value edit, inside the same transaction.
            if (plan.AddItems is { IsEmpty: false } add)
                AddItems(connection, transaction, userId, add, result);

            // Verify runs inside the open transaction and throws on any mismatch. The commit below
            // is then skipped and disposing the transaction rolls back the whole change, so the
            // save is either fully edited or left as it was.
            Verify(connection, transaction, plan, userId);
            // Reached only when Verify found no mismatch.
            transaction.Commit();
            return result;
        }
    }

    /// <summary>
    /// Writes the selected items into the save. Stacked items are inserted
    /// per id (or raised to at least the selected count); timestamps come
    /// from the local clock. Weapons come with their notes, skills and
    /// abilities, parts with their group notes; costumes come with their
    /// character when that character is missing.
    /// </summary>
    private static void AddItems(
        SqliteConnection connection, SqliteTransaction transaction,
        int userId, AddItemsPlan add, Result result)
    {
        // Validate has already required a catalog with CanGrant, so the null-forgiving access
        // cannot meet null here.
        var catalog = add.Catalog!;
        // One timestamp is shared by every row added in this call.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Items are split by kind and written in a fixed order: stacks, then costumes, weapons and
        // parts, whatever order they were selected in.
        var materials = add.Items.Where(item => item.Kind == "material").ToList();
        if (materials.Count > 0)
            GrantStacks(connection, transaction, userId, "user_materials", "material_id", materials, "Materials", result);

        var consumables = add.Items.Where(item => item.Kind == "consumable").ToList();
        if (consumables.Count > 0)
            GrantStacks(connection, transaction, userId, "user_consumable_items", "consumable_item_id", consumables, "Consumables", result);

        var important = add.Items.Where(item => item.Kind == "important").ToList();
        if (important.Count > 0)
            GrantStacks(connection, transaction, userId, "user_important_items", "important_item_id", important, "Important items", result);

        // For costumes, weapons and parts only the ids matter; their Count is not used.
        var costumes = add.Items.Where(item => item.Kind == "costume").Select(item => item.Id).ToList();
        if (costumes.Count > 0)
            GrantCostumes(connection, transaction, userId, catalog, costumes, now, result);

        var weapons = add.Items.Where(item => item.Kind == "weapon").Select(item => item.Id).ToList();
        if (weapons.Count > 0)
            GrantWeapons(connection, transaction, userId, catalog, weapons, now, result);

        var parts = add.Items.Where(item => item.Kind == "parts").Select(item => item.Id).ToList();
        if (parts.Count > 0)
            GrantParts(connection, transaction, userId, catalog, parts, now, result);
    }

    /// <summary>Stacked items: insert rows, keep the larger stack when present.</summary>
    private static void GrantStacks(
        SqliteConnection connection, SqliteTransaction transaction, int userId,
        string table, string column, IReadOnlyList<AddItem> items, string title, Result result)
    {
        // One command is built once and reused for every item, with only the id and amount values
        // changing.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Upsert: a new id is inserted with its count, and an existing row keeps the larger value,
        // e.g. 30 stored with 10 selected stays 30, while 5 stored becomes 10. SQLite requires a
        // unique constraint on the conflict columns for this to work.
        command.CommandText =
            "INSERT INTO " + table + " (user_id, " + column + ", count) VALUES ($u, $i, $n) "
            + "ON CONFLICT(user_id, " + column + ") DO UPDATE SET count = MAX(count, excluded.count)";
        // Parameters are typed as integers so each row binds the same way.
        var user = command.Parameters.Add("$u", SqliteType.Integer);
        var id = command.Parameters.Add("$i", SqliteType.Integer);
        var amount = command.Parameters.Add("$n", SqliteType.Integer);
        user.Value = userId;
        var changed = 0;
        foreach (var item in items)
        {
            id.Value = item.Id;
            amount.Value = item.Count;
            // A duplicate id in the list hits the conflict branch on its second run and keeps the
            // larger of the two amounts.
            changed += command.ExecuteNonQuery();
        }
        result.Rows += changed;
        // Reports how many items were selected, not how many rows changed.
        result.Applied.Add(title + ": " + items.Count.ToString("N0", CultureInfo.InvariantCulture) + " selected");
    }

    private static void GrantCostumes(
        SqliteConnection connection, SqliteTransaction transaction, int userId,
        NameCatalog catalog, IReadOnlyList<int> costumeIds, long now, Result result)
    {
        // Both id sets are read inside the transaction, so rows written earlier in this apply
        // count as owned.
        var ownedCostumes = OwnedIds(connection, transaction, "user_costumes", "costume_id", userId);
        var ownedCharacters = OwnedIds(connection, transaction, "user_characters", "character_id", userId);
        var granted = 0;
        var changed = 0;
        foreach (var costumeId in costumeIds)
        {
            // HashSet.Add returns false for a costume already owned or listed twice, so each id
            // gets at most one new row and skipped ids make "added" smaller than "selected".
            if (!ownedCostumes.Add(costumeId)) continue;
            // A fresh GUID string links the costume row with its active skill row.
            var uuid = Guid.NewGuid().ToString();
            // New costumes start at level 1 with zero exp, no limit breaks and no awakening.
            changed += InsertRow(connection, transaction,
                "INSERT INTO user_costumes (user_id, user_costume_uuid, costume_id, limit_break_count, level, exp, "
                + "headup_display_view_id, acquisition_datetime, awaken_count, latest_version, "
                + "costume_lottery_effect_unlocked_slot_count) VALUES ($u, $w, $i, 0, 1, 0, 1, $t, 0, 0, 0)",
                ("$u", userId), ("$w", uuid), ("$i", costumeId), ("$t", now));
            // Every new costume gets one active skill row at level 1, keyed by the same uuid.
            changed += InsertRow(connection, transaction,
                "INSERT INTO user_costume_active_skills (user_id, user_costume_uuid, level, acquisition_datetime, "
                + "latest_version) VALUES ($u, $w, 1, $t, 0)",
                ("$u", userId), ("$w", uuid), ("$t", now));
            // When the catalog maps the costume to a character the account lacks, the character is
            // added at level 1; adding it to ownedCharacters stops two costumes of one character
            // from inserting it twice.
            var character = catalog.CostumeCharacter(costumeId);
            if (character is { } characterId && ownedCharacters.Add(characterId))
                changed += InsertRow(connection, transaction,
                    "INSERT INTO user_characters (user_id, character_id, level, exp, latest_version) "
                    + "VALUES ($u, $c, 1, 0, 0)",
                    ("$u", userId), ("$c", characterId));
            granted++;
        }
        result.Rows += changed;
        result.Applied.Add(FormattableString.Invariant($"Costumes: added {granted:N0} of {costumeIds.Count:N0} selected"));
    }

    private static void GrantWeapons(
        SqliteConnection connection, SqliteTransaction transaction, int userId,
        NameCatalog catalog, IReadOnlyList<int> weaponIds, long now, Result result)
    {
        // Only weapon ids matter: a weapon already owned in any copy is skipped.
        var ownedWeapons = OwnedIds(connection, transaction, "user_weapons", "weapon_id", userId);
        var granted = 0;
        var changed = 0;
        foreach (var weaponId in weaponIds)
        {
            if (!ownedWeapons.Add(weaponId)) continue;
            // The GUID ties the weapon row to its skill and ability rows.
            var uuid = Guid.NewGuid().ToString();
            // New weapons start at level 1, unprotected, with zero exp and no limit breaks.
            changed += InsertRow(connection, transaction,
                "INSERT INTO user_weapons (user_id, user_weapon_uuid, weapon_id, level, exp, limit_break_count, "
                + "is_protected, acquisition_datetime, latest_version) "
                + "VALUES ($u, $w, $i, 1, 0, 0, 0, $t, 0)",
                ("$u", userId), ("$w", uuid), ("$i", weaponId), ("$t", now));
            // INSERT OR IGNORE keeps an existing note for this weapon id; the ignored insert
            // returns 0.
            changed += InsertRow(connection, transaction,
                "INSERT OR IGNORE INTO user_weapon_notes (user_id, weapon_id, max_level, max_limit_break_count, "
                + "first_acquisition_datetime, latest_version) VALUES ($u, $i, 1, 0, $t, $t)",
                ("$u", userId), ("$i", weaponId), ("$t", now));
            // One skill row at level 1 is written for each slot the catalog lists; with no slots,
            // no rows are written.
            foreach (var slot in catalog.WeaponSkillSlots(weaponId))
                changed += InsertRow(connection, transaction,
                    "INSERT INTO user_weapon_skills (user_id, user_weapon_uuid, slot_number, level) "
                    + "VALUES ($u, $w, $s, 1)",
                    ("$u", userId), ("$w", uuid), ("$s", slot));
            // Abilities follow the same per-slot pattern as skills.
            foreach (var slot in catalog.WeaponAbilitySlots(weaponId))
                changed += InsertRow(connection, transaction,
                    "INSERT INTO user_weapon_abilities (user_id, user_weapon_uuid, slot_number, level) "
                    + "VALUES ($u, $w, $s, 1)",
                    ("$u", userId), ("$w", uuid), ("$s", slot));
            granted++;
        }
        result.Rows += changed;
        result.Applied.Add(FormattableString.Invariant($"Weapons: added {granted:N0} of {weaponIds.Count:N0} selected"));
    }

    private static void GrantParts(
        SqliteConnection connection, SqliteTransaction transaction, int userId,
        NameCatalog catalog, IReadOnlyList<int> partsIds, long now, Result result)
    {
        // Owned parts ids, so a parts id already held in any copy is skipped.
        var ownedParts = OwnedIds(connection, transaction, "user_parts", "parts_id", userId);
        var granted = 0;
        var changed = 0;
        foreach (var partsId in partsIds)
        {
            if (!ownedParts.Add(partsId)) continue;
            var uuid = Guid.NewGuid().ToString();
            // The main status id comes from the catalog, or 0 when the catalog has none.
            changed += InsertRow(connection, transaction,
                "INSERT INTO user_parts (user_id, user_parts_uuid, parts_id, level, parts_status_main_id, "
                + "is_protected, acquisition_datetime, latest_version) "
                + "VALUES ($u, $p, $i, 1, $m, 0, $t, 0)",
                ("$u", userId), ("$p", uuid), ("$i", partsId),
                ("$m", catalog.PartsMain(partsId) ?? 0), ("$t", now));
            // A group note is written only when the catalog knows the group, and INSERT OR IGNORE
            // keeps an existing one.
            if (catalog.PartsGroup(partsId) is { } group)
                changed += InsertRow(connection, transaction,
                    "INSERT OR IGNORE INTO user_parts_group_notes (user_id, parts_group_id, "
                    + "first_acquisition_datetime, latest_version) VALUES ($u, $g, $t, $t)",
                    ("$u", userId), ("$g", group), ("$t", now));
            granted++;
        }
        result.Rows += changed;
        result.Applied.Add(FormattableString.Invariant($"Parts: added {granted:N0} of {partsIds.Count:N0} selected"));
    }

    /// <summary>Inserts one row and returns how many rows changed.</summary>
    private static int InsertRow(
        SqliteConnection connection, SqliteTransaction transaction, string sql,
        params (string Name, object Value)[] values)
    {
        // Works like Run in ApplyToDatabase, but receives the transaction as an argument so the
        // grant methods can share it.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        // Returns 0 when an INSERT OR IGNORE skipped its row.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Distinct ids owned by the account, read through the transaction so uncommitted inserts are
    /// included; Verify depends on this.
    /// </summary>
    private static HashSet<int> OwnedIds(
        SqliteConnection connection, SqliteTransaction transaction,
        string table, string column, int userId)
    {
        var ids = new HashSet<int>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT " + column + " FROM " + table + " WHERE user_id = $u";
        command.Parameters.AddWithValue("$u", userId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) ids.Add(reader.GetInt32(0));
        return ids;
    }

    /// <summary>
    /// Id-to-count map; if an id appeared twice, the later row would overwrite the earlier one.
    /// </summary>
    private static Dictionary<int, int> StackCounts(
        SqliteConnection connection, SqliteTransaction transaction,
        string table, string column, int userId)
    {
        var counts = new Dictionary<int, int>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT " + column + ", count FROM " + table + " WHERE user_id = $u";
        command.Parameters.AddWithValue("$u", userId);
        using var reader = command.ExecuteReader();
        while (reader.Read()) counts[reader.GetInt32(0)] = reader.GetInt32(1);
        return counts;
    }

    /// <summary>
    /// Throws at the first requested id that has no row.
    /// </summary>
    private static void RequireAll(HashSet<int> present, IReadOnlyList<int> ids, string label)
    {
        foreach (var id in ids)
            if (!present.Contains(id))
                throw new Exception("Some " + label + " rows are still missing.");
    }

    /// <summary>
    /// Duplicate selections are each compared with the one stored count; since the upsert keeps the
    /// maximum, the stored count meets the largest of them.
    /// </summary>
    private static void RequireCounts(Dictionary<int, int> counts, IEnumerable<AddItem> items, string label)
    {
        foreach (var item in items)
            if (!counts.TryGetValue(item.Id, out var count) || count < item.Count)
                throw new Exception("Some " + label + " rows are still below the requested amount.");
    }

    /// <summary>Re-reads everything that was written: editor values and added rows.</summary>
    private static void Verify(
        SqliteConnection connection, SqliteTransaction transaction, Plan plan, int userId)
    {
        // Only fields the plan set are compared; the partner value rewritten from the stored state
        // is not checked.
        if (plan.PaidGems != null || plan.FreeGems != null)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT paid_gem, free_gem FROM user_gem WHERE user_id = $u";
            command.Parameters.AddWithValue("$u", userId);
            using var reader = command.ExecuteReader();
            // A missing gem row here means the INSERT or UPDATE did not leave one behind.
            if (!reader.Read()) throw new Exception("The gems row disappeared while writing.");
            if (plan.PaidGems is { } paid && reader.GetInt64(0) != paid)
                throw new Exception("The paid gems did not stick.");
            if (plan.FreeGems is { } free && reader.GetInt64(1) != free)
                throw new Exception("The free gems did not stick.");
        }
        if (plan.Level != null || plan.Exp != null || plan.StaminaMilli != null)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT level, exp, stamina_milli_value FROM user_status WHERE user_id = $u";
            command.Parameters.AddWithValue("$u", userId);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) throw new Exception("The status row disappeared while writing.");
            if (plan.Level is { } level && reader.GetInt32(0) != level) throw new Exception("The level did not stick.");
            if (plan.Exp is { } exp && reader.GetInt64(1) != exp) throw new Exception("The experience did not stick.");
            if (plan.StaminaMilli is { } stamina && reader.GetInt64(2) != stamina) throw new Exception("The stamina did not stick.");
        }
        // ExecuteScalar yields null when the profile row is missing, which fails the ordinal
        // comparison.
        if (plan.PlayerName != null)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT name FROM user_profile WHERE user_id = $u";
            command.Parameters.AddWithValue("$u", userId);
            if (!string.Equals(command.ExecuteScalar() as string, plan.PlayerName.Trim(), StringComparison.Ordinal))
                throw new Exception("The player name did not stick.");
        }
        // After a successful top-up no owned stack should remain below the amount.
        if (plan.MaterialTopUp is { } materialAmount && Below(connection, transaction, "user_materials", "count", userId, materialAmount) > 0)
            throw new Exception("Some material stacks are still below the requested amount.");
        if (plan.ConsumableTopUp is { } consumableAmount && Below(connection, transaction, "user_consumable_items", "count", userId, consumableAmount) > 0)
            throw new Exception("Some consumable stacks are still below the requested amount.");
        // Checks the same three tables the level raise wrote; parts are left out here as well.
        if (plan.AllLevels is { } targetLevel)
            foreach (var table in new[] { "user_characters", "user_weapons", "user_costumes" })
                if (Below(connection, transaction, table, "level", userId, targetLevel) > 0)
                    throw new Exception("Some rows in " + table + " are still below the requested level.");

        if (plan.AddItems is { IsEmpty: false } add)
        {
            // One verification query per kind, however many items share it.
            foreach (var group in add.Items.GroupBy(item => item.Kind))
            {
                switch (group.Key)
                {
                    case "material":
                        RequireCounts(StackCounts(connection, transaction, "user_materials", "material_id", userId), group, "material");
                        break;
                    case "consumable":
                        RequireCounts(StackCounts(connection, transaction, "user_consumable_items", "consumable_item_id", userId), group, "consumable");
                        break;
                    case "important":
                        RequireCounts(StackCounts(connection, transaction, "user_important_items", "important_item_id", userId), group, "important item");
                        break;
                    case "costume":
                        // Costumes, weapons and parts are checked only for presence, so an id that
                        // was already owned and skipped still passes.
                        RequireAll(OwnedIds(connection, transaction, "user_costumes", "costume_id", userId), group.Select(item => item.Id).ToList(), "costume");
                        break;
                    case "weapon":
                        RequireAll(OwnedIds(connection, transaction, "user_weapons", "weapon_id", userId), group.Select(item => item.Id).ToList(), "weapon");
                        break;
                    case "parts":
                        RequireAll(OwnedIds(connection, transaction, "user_parts", "parts_id", userId), group.Select(item => item.Id).ToList(), "parts");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Counts the account's rows whose column is below the amount; Verify expects 0.
    /// </summary>
    private static long Below(
        SqliteConnection connection, SqliteTransaction transaction,
        string table, string column, int userId, int amount)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM " + table + " WHERE user_id = $u AND " + column + " < $n";
        command.Parameters.AddWithValue("$u", userId);
        command.Parameters.AddWithValue("$n", amount);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Makes the safety copy, stops the server if it runs, writes and
    /// restarts it; on any failure the server still comes back. The copy
    /// can be restored again if the result looks wrong.
    /// </summary>
    public static async Task<Result> ApplyAsync(
        Plan plan, Downloader.ReportDelegate report, CancellationToken ct,
        Action<string>? backupTaken = null)
    {
        // Validation runs before any copy or server stop, so a rejected plan leaves files and the
        // server untouched.
        var invalid = plan.Validate();
        if (invalid != null) throw new ArgumentException(invalid);
        // The save can be stopped, copied and rewritten only when it is on this machine.
        if (!SaveData.IsLocalServer())
            throw new Exception("The save lives on another machine: the editor only works with a local server.");

        report(-1, "Save editor: keeping a copy of the current save");
        // The copy is made while the server may still run; an empty Game path ends the apply
        // before the server is touched.
        var saved = SaveData.SafetyCopy("pre-edit", report);
        if (saved.Game.Length == 0)
            throw new Exception("There is no save to edit yet: start the game once.");
        var backup = saved.Game;
        // Hands the backup path to the caller before any write, so it is known even if the apply
        // later throws.
        backupTaken?.Invoke(backup);

        // The server counts as running when any of its ports is listening; only then is it stopped
        // and later restarted.
        var running = ServerRun.Ports.Any(ServerRun.PortListening);
        if (running)
        {
            report(-1, "Save editor: stopping the server while the database is written");
            // A failed stop aborts before the database is opened for writing.
            if (!await ServerRun.StopAsync(SaveData.ServerDir, report, ct))
                throw new Exception("The server is still running: close it and try again.");
        }
        // Stays false when the server was not running or did not come back.
        var restarted = false;
        Result result;
        try
        {
            // An exception here propagates after the finally block restarts the server, and the
            // lines after it are skipped.
            result = ApplyToDatabase(SaveData.GameDbPath, plan);
        }
        finally
        {
            // The restart runs whether the write succeeded or threw.
            if (running)
            {
                report(-1, "Save editor: starting the server again");
                try
                {
                    ServerRun.StartServer(SaveData.ServerDir);
                    // Records what WaitPortsAsync reports as ServerRestarted.
                    restarted = await SaveData.WaitPortsAsync(report, ct, 10000);
                }
                catch (Exception exception)
                {
                    // A restart failure is only reported, so a successful edit is still returned.
                    report(-1, "Save editor: the server did not restart - " + exception.Message
                        + ". Start it from step 5.");
                }
            }
        }
        // The backup and restart state are copied into the Result only when the edit succeeded.
        result.Backup = backup;
        result.ServerRestarted = restarted;
        report(-1, $"Save editor: applied, {result.Rows} row(s) changed. Backup: {Path.GetFileName(backup)}");
        return result;
    }

    /// <summary>Restores the safety copy that every applied edit leaves behind.</summary>
    public static async Task<string> UndoAsync(string backup, Downloader.ReportDelegate report, CancellationToken ct)
    {
        // Checked first, so a missing backup changes nothing.
        if (!File.Exists(backup))
            throw new Exception("The backup no longer exists: " + backup);
        report(-1, "Save editor: keeping the current state before the undo");
        // A copy of the current state is kept, so the undo itself can be reversed with the
        // returned path.
        var saved = SaveData.SafetyCopy("pre-undo", report);

        // Uses the same port test as ApplyAsync to decide whether to stop and restart the server.
        var running = ServerRun.Ports.Any(ServerRun.PortListening);
        if (running)
        {
            report(-1, "Save editor: stopping the server while the save is replaced");
            if (!await ServerRun.StopAsync(SaveData.ServerDir, report, ct))
                throw new Exception("The server is still running: close it and try again.");
        }
        // The finally block restarts the server even when the replacement fails; that failure
        // still propagates.
        try { SaveData.ReplaceLive(backup); }
        finally
        {
            if (running)
            {
                report(-1, "Save editor: starting the server again");
                try
                {
                    ServerRun.StartServer(SaveData.ServerDir);
                    // Unlike ApplyAsync, the outcome of waiting for the ports is not reported
                    // back.
                    await SaveData.WaitPortsAsync(report, ct, 10000);
                }
                catch (Exception exception)
                {
                    report(-1, "Save editor: the server did not restart - " + exception.Message);
                }
            }
        }
        report(-1, "Save editor: restored " + Path.GetFileName(backup));
        // Returns the pre-undo copy's path, not the restored backup.
        return saved.Game;
    }

    // --- sqlite on the server's save --------------------------------------

    private static string ConnectionString(string path)
    {
        // ReadWrite mode without Create makes a missing file fail instead of creating an empty
        // database; with pooling off, disposing the connection closes the file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };
        return builder.ToString();
    }

    /// <summary>
    /// Runs without a transaction, so it is used only for the busy_timeout setting before any
    /// transaction starts.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns and disposes the command; no transaction is attached, so it serves only Read
    /// and ReadOwned.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Null when there is no row or the value is not text.
    /// </summary>
    private static string? Text(SqliteConnection connection, string sql, params (string Name, object Value)[] values)
    {
        using var command = Command(connection, sql, values);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Looks the name up in sqlite_master; ExecuteScalar returns null when no row matches.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $t";
        command.Parameters.AddWithValue("$t", table);
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// A missing table yields 0, so older or partial saves still produce a snapshot.
    /// </summary>
    private static int Count(SqliteConnection connection, string table, int userId)
    {
        if (!TableExists(connection, table)) return 0;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM " + table + " WHERE user_id = $u";
        command.Parameters.AddWithValue("$u", userId);
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
