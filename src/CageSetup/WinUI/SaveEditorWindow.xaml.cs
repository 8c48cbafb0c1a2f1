/*
 * Loads the save snapshot and the owned item lists on pool threads, fills the edit boxes and owned
 * sections from them, and turns edited values or picked catalog rows into a SaveEditor.Plan. The
 * constructor starts StartAsync, which refreshes and then builds names; Apply and Add selected
 * both go through ApplyPlanAsync, which validates, confirms, applies, keeps the undo handle and
 * refreshes. The _busy flag gates every action and closing. The _reportRun counter lets late
 * progress messages be dropped. The cached _grantRows list must be cleared whenever names or owned
 * lists change, because UpdateAddItemsState only rebuilds it when it is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CageSetup.WinUI.Core;

namespace CageSetup.WinUI;

// The Save Editor window: view what a save holds, and change it.
//
// The save is read the moment the window opens, so what is shown is what is on disk.
// Nothing is written until Apply is pressed and confirmed. Apply hands back an undo
// handle, and Undo puts the previous save back. Names are read from the game files the
// first time the window opens; until they are ready the item list stays empty.

/// <summary>
/// The Save Editor window hosted from the main window.
/// </summary>
public sealed partial class SaveEditorWindow : Window
{
    /// <summary>
    /// Caps the rows listed per owned section. With 350 materials the header reads "Materials · 350
    /// (showing 200)" and only the first 200 rows are bound.
    /// </summary>
    private const int MaxRows = 200;

    /// <summary>
    /// Last result of SaveEditor.Read. Apply only builds a plan when it is Ok, and it is the
    /// baseline BuildPlan compares the boxes against.
    /// </summary>
    private SaveEditor.Snapshot? _snapshot;
    /// <summary>
    /// Owned lists read with whatever _names held at the time. BuildGrantRows uses them to mark
    /// catalog rows as owned.
    /// </summary>
    private SaveEditor.Owned? _owned;
    private NameCatalog? _names;
    /// <summary>
    /// Full sorted catalog rows. Clearing it forces BuildGrantRows to run on the next
    /// UpdateAddItemsState.
    /// </summary>
    private List<GrantRow> _grantRows = new();
    /// <summary>
    /// True while an apply or undo runs, including while its confirm dialog is open. It blocks
    /// every action button and cancels window closing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set for the length of BuildNamesAsync so a second build cannot start and the item controls
    /// stay disabled.
    /// </summary>
    private bool _namesBuilding;
    /// <summary>
    /// Set before the first automatic name build. It is reset only when the build leaves names that
    /// still need building.
    /// </summary>
    private bool _namesTried;
    /// <summary>
    /// Generation counter for progress reports. Report captures it, and a queued message is dropped
    /// if the counter moved before it runs.
    /// </summary>
    private int _reportRun;
    /// <summary>
    /// Undo handle from the last apply or undo. Empty means Undo is disabled.
    /// </summary>
    private string _lastBackup = string.Empty;
    /// <summary>
    /// Set by the Closed handler. Async continuations check it so they do not touch controls after
    /// the window is gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Cancelled on close. Only the name build receives its token; apply and undo run with
    /// CancellationToken.None.
    /// </summary>
    private readonly CancellationTokenSource _namesCts = new();

    /// <summary>
    /// Maps the visible WinUI caption buttons to this app's own colours.
    /// </summary>
    private void ApplyTitleBarTheme()
    {
        // Any exception here is swallowed, so the window still opens with the default caption
        // colours.
        try
        {
            var titleBar = this.AppWindow.TitleBar;
            var foreground = Theme.Brush("CageTextBrush").Color;
            var muted = Theme.Brush("CageMutedBrush").Color;

            // Backgrounds are fully transparent so the extended content shows behind the caption
            // buttons. Hover and press tint with the text colour at alpha 46 and 80 of 255, about
            // 18% and 31%.
            titleBar.ButtonBackgroundColor = global::Windows.UI.Color.FromArgb(0, 0, 0, 0);
            titleBar.ButtonForegroundColor = foreground;
            titleBar.ButtonHoverForegroundColor = foreground;
            titleBar.ButtonPressedForegroundColor = foreground;
            titleBar.ButtonHoverBackgroundColor = global::Windows.UI.Color.FromArgb(46, foreground.R, foreground.G, foreground.B);
            titleBar.ButtonPressedBackgroundColor = global::Windows.UI.Color.FromArgb(80, foreground.R, foreground.G, foreground.B);
            titleBar.InactiveBackgroundColor = global::Windows.UI.Color.FromArgb(0, 0, 0, 0);
            titleBar.InactiveForegroundColor = muted;
            titleBar.BackgroundColor = global::Windows.UI.Color.FromArgb(0, 0, 0, 0);
            titleBar.ForegroundColor = foreground;
        }
        catch
        {
        }
    }

    public SaveEditorWindow()
    {
        this.InitializeComponent();
        // Content is drawn into the title bar area, and TitleBarDrag becomes the region that drags
        // the window.
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(TitleBarDrag);
        ApplyTitleBarTheme();
        Root.RequestedTheme = ElementTheme.Dark;

        // Loaded synchronously before the first refresh, so the first owned read can already label
        // items with any names available now.
        _names = NameCatalog.Load();
        SizeAndPosition();

        // While an apply or undo is running the close is cancelled, so the window cannot disappear
        // in the middle of writing the save.
        this.AppWindow.Closing += (_, args) =>
        {
            if (_busy)
                args.Cancel = true;
        };
        // Marks the window closed and cancels a running name build.
        this.Closed += (_, _) =>
        {
            _closed = true;
            _namesCts.Cancel();
        };

        // Started without awaiting, because a constructor cannot await. Loading continues after
        // the window is shown.
        StartAsync();
    }

    private async Task StartAsync()
    {
        // Refresh runs first so the snapshot and owned lists appear before the possibly slow name
        // build.
        await RefreshAsync();
        await EnsureNamesAsync();
    }

    /// <summary>
    /// Reads the names the first time the window is used, when they still need building.
    /// The Refresh button reads them again on demand.
    /// </summary>
    private async Task EnsureNamesAsync()
    {
        // The flag is set before the await, so a call that arrives during the build returns at
        // once.
        if (_namesTried)
            return;
        _namesTried = true;
        if (!NameCatalog.NeedsBuild(_names))
            return;
        await BuildNamesAsync();
        // When the build failed or was cancelled and names still need building, the flag is reset
        // so a later call can try again.
        if (NameCatalog.NeedsBuild(_names))
            _namesTried = false;
    }

    /// <summary>
    /// Reads the names from the game files, keeping the current selection where it can.
    /// </summary>
    private async Task BuildNamesAsync()
    {
        // Returns silently while a build or an apply/undo is already running.
        if (_namesBuilding || _busy)
            return;
        _namesBuilding = true;
        // Moves the report generation, so messages queued by an earlier operation are not shown
        // during this build.
        _reportRun++;
        // The selection is remembered by (Kind, Id), not by row object, because the grant rows are
        // rebuilt as new objects after the build.
        var selected = ItemList.SelectedItems.Cast<GrantRow>()
            .Select(row => (row.Kind, row.Id))
            .ToHashSet();
        // While _namesBuilding is true, these calls show the reading note and empty the item list.
        UpdateNamesNote();
        UpdateAddItemsState();
        try
        {
            _names = await NameCatalog.BuildAsync(Report, _namesCts.Token);
            if (_closed)
                return;
            // The owned lists were read without these names: read them again so they show names, not #id.
            _owned = await Task.Run(() => SaveEditor.ReadOwned(null, _names));
            if (_closed)
                return;
            // Only filled when the last snapshot was readable, so an error view is not replaced
            // with owned lists.
            if (_snapshot?.Ok == true)
                FillOwned(_owned);
            // Drops the cached rows so the UpdateAddItemsState in finally rebuilds them from the
            // new names and owned marks.
            _grantRows.Clear();
            MainWindow.LogToWindow?.Invoke("Save editor: read " + _names.Count + " item names from the game files");
            StatusText.Text = "Names ready: " + _names.Count + " entries. Nothing was changed in the save.";
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Names cancelled: nothing was changed in the save.";
        }
        catch (Exception exception)
        {
            if (_closed)
                return;
            StatusText.Text = "Names not read: " + Failure.Describe(exception);
            MainWindow.LogToWindow?.Invoke("Save editor: names not read - " + Failure.Describe(exception));
        }
        finally
        {
            // Cleared before UpdateAddItemsState, which otherwise would keep showing the reading
            // note and an empty list.
            _namesBuilding = false;
            if (!_closed)
            {
                UpdateNamesNote();
                UpdateAddItemsState();
                // Reselects rows whose (Kind, Id) was selected before, but only among rows the
                // current filter shows.
                if (selected.Count > 0)
                {
                    foreach (var row in ItemList.Items.Cast<GrantRow>())
                    {
                        if (selected.Contains((row.Kind, row.Id)))
                            ItemList.SelectedItems.Add(row);
                    }
                }
            }
            // Moves the generation again so progress messages still queued from the build cannot
            // overwrite the final status.
            _reportRun++;
        }
    }

    private void SizeAndPosition()
    {
        try
        {
            // The base size of 1040×820 and the margin of 16 are scaled by DPI. At 144 dpi the
            // scale is 1.5, giving 1560×1230 and a margin of 24, which WindowLayout.Fit then fits
            // to the work area.
            double scale = DisplayScale();
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            int margin = (int)Math.Round(16 * scale);
            var (width, height, x, y) = WindowLayout.Fit(
                (int)Math.Round(1040 * scale), (int)Math.Round(820 * scale),
                area.X, area.Y, area.Width, area.Height, margin);
            AppWindow.Resize(new global::Windows.Graphics.SizeInt32(width, height));
            AppWindow.Move(new global::Windows.Graphics.PointInt32(x, y));
            // The icon is only set when the file exists next to the app.
            var icon = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Lunar_Tear.ico");
            if (System.IO.File.Exists(icon))
                AppWindow.SetIcon(icon);
        }
        catch
        {
            // Placing the window is not worth stopping on.
        }
    }

    private double DisplayScale()
    {
        try
        {
            // 96 dpi is 100%, so 120 dpi gives a scale of 1.25. A zero result or any exception
            // falls back to 1.0.
            uint dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
            if (dpi > 0)
                return dpi / 96.0;
        }
        catch
        {
        }
        return 1.0;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    // ----- loading -----

    private async Task RefreshAsync()
    {
        // The two reads run one after the other on pool threads. Owned labels use the current
        // _names, so they may show #id until names are ready.
        var snapshot = await Task.Run(() => SaveEditor.Read());
        var owned = await Task.Run(() => SaveEditor.ReadOwned(null, _names));
        _snapshot = snapshot;
        _owned = owned;
        // Cached rows are dropped so owned marks follow the new owned lists.
        _grantRows.Clear();
        UpdateNamesNote();
        UpdateAddItemsState();

        // On an unreadable save the edit boxes keep whatever they held before. Apply is disabled
        // through UpdateControls, since it requires an Ok snapshot.
        if (!snapshot.Ok)
        {
            SummaryText.Text = snapshot.Problem ?? "The save cannot be read.";
            OwnedText.Text = "Nothing to show.";
            ClearOwned();
            UpdateControls();
            return;
        }

        NameBox.Text = snapshot.Player ?? string.Empty;
        LevelBox.Value = snapshot.Level;
        ExpBox.Value = snapshot.Exp;
        // Rounded to three decimals to match the thousandths BuildPlan compares against
        // StaminaMilli.
        StaminaBox.Value = Math.Round(snapshot.Stamina, 3);
        PaidBox.Value = snapshot.PaidGem;
        FreeBox.Value = snapshot.FreeGem;

        // Gives, for example, "Player: X · 2 accounts · level 40", with "account" singular only
        // for exactly one.
        SummaryText.Text = "Player: " + (snapshot.Player ?? "unknown")
            + " · " + snapshot.Users + (snapshot.Users == 1 ? " account" : " accounts")
            + " · level " + snapshot.Level;
        OwnedText.Text = snapshot.Characters + " characters · " + snapshot.Weapons + " weapons · "
            + snapshot.Costumes + " costumes · " + snapshot.Materials + " materials · "
            + snapshot.Consumables + " consumables";

        FillOwned(owned);
        UpdateControls();
        // Scrolls the body back to the top without animation after the contents change.
        BodyScroll.ChangeView(null, 0, null, disableAnimation: true);
    }

    private void UpdateControls()
    {
        // Every enabled state is derived from _busy, _namesBuilding, _snapshot, _names and the
        // selection. It is recomputed after any of these change, rather than set piecemeal.
        bool readable = _snapshot?.Ok == true;
        ApplyButton.IsEnabled = !_busy && readable;
        UndoButton.IsEnabled = !_busy && _lastBackup.Length > 0;
        NamesButton.IsEnabled = !_busy && !_namesBuilding;
        // Picking items needs a catalog that reports CanGrant, and no apply, undo or name build in
        // progress.
        bool namesReady = !_busy && !_namesBuilding && _names is { CanGrant: true };
        ItemSearch.IsEnabled = namesReady;
        ItemCategory.IsEnabled = namesReady;
        SelectAllButton.IsEnabled = namesReady;
        ClearSelectionButton.IsEnabled = namesReady;
        StackAmount.IsEnabled = namesReady;
        AddSelectedButton.IsEnabled = namesReady && ItemList.SelectedItems.Count > 0;
        CloseButton.IsEnabled = !_busy;
        bool enabled = !_busy;
        // An amount box is only usable while its check box is ticked. TopUp_Changed applies the
        // same rule when a box is toggled.
        MaterialAmount.IsEnabled = enabled && MaterialCheck.IsChecked == true;
        ConsumableAmount.IsEnabled = enabled && ConsumableCheck.IsChecked == true;
        LevelTarget.IsEnabled = enabled && LevelCheck.IsChecked == true;
    }

    /// <summary>
    /// Says whether the names are being read, missing, or ready, and when they were read.
    /// </summary>
    private void UpdateNamesNote()
    {
        // The button is always visible with the same label, whatever state the note reports.
        NamesButton.Visibility = Visibility.Visible;
        NamesButton.Content = "Refresh names";
        if (_namesBuilding)
        {
            NamesNote.Text = "Reading item names from the game files. This takes a few seconds.";
            UpdateControls();
            return;
        }

        if (_names == null)
        {
            NamesNote.Text = "The item names are not available yet. Press Refresh names to try again.";
            UpdateControls();
            return;
        }

        if (!_names.CanGrant)
        {
            NamesNote.Text = "The item list needs to be rebuilt. Press Refresh names to try again.";
            UpdateControls();
            return;
        }

        // When Built parses as a date, it is shown as a local yyyy-MM-dd. Unparsable text is shown
        // as it is, and an empty value drops the " on ..." part. A count of 12345 shows as "12,345
        // entries".
        string built = _names.Built ?? string.Empty;
        if (DateTimeOffset.TryParse(built, out var when))
            built = when.ToLocalTime().ToString("yyyy-MM-dd");
        NamesNote.Text = "Names read from your game files" + (built.Length > 0 ? " on " + built : string.Empty)
            + " · " + _names.Count.ToString("N0", CultureInfo.InvariantCulture) + " entries.";
        UpdateControls();
    }

    /// <summary>
    /// Collapses every owned section, so previous contents do not linger next to an error.
    /// </summary>
    private void ClearOwned()
    {
        // These are the same seven panels Sections() yields.
        var sections = new[] { MaterialsSection, ConsumablesSection, ImportantSection, CharactersSection, WeaponsSection, CostumesSection, PartsSection };
        foreach (var section in sections)
            section.Visibility = Visibility.Collapsed;
    }

    private async void NamesButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click arriving while the button's disabled state has not caught up.
        if (_busy || _namesBuilding)
            return;
        await BuildNamesAsync();
    }

    /// <summary>
    /// Refreshes the Add Items controls from the grant catalog. Entries already owned in
    /// the save are marked.
    /// </summary>
    private void UpdateAddItemsState()
    {
        if (_namesBuilding)
        {
            AddItemsNote.Text = "Reading item names from the game files. This takes a few seconds.";
            ClearGrantRows();
            return;
        }

        if (_names == null || !_names.CanGrant)
        {
            AddItemsNote.Text = "The item list is not ready. Press Refresh names to try again.";
            ClearGrantRows();
            return;
        }

        // Rows are built lazily, only when the cache is empty. Code that changes _names or _owned
        // has to clear _grantRows for the catalog to follow.
        if (_grantRows.Count == 0)
            BuildGrantRows();
        ApplyItemFilter();
        // With 1500 rows and a filter showing 40 this reads "Pick one or more items. 1,500 entries
        // in the catalog (40 shown)."
        AddItemsNote.Text = "Pick one or more items. "
            + _grantRows.Count.ToString("N0", CultureInfo.InvariantCulture) + " entries in the catalog"
            + (ItemList.Items.Count != _grantRows.Count ? " (" + ItemList.Items.Count.ToString("N0", CultureInfo.InvariantCulture) + " shown)" : string.Empty)
            + ".";
        UpdateControls();
    }

    private void ClearGrantRows()
    {
        _grantRows.Clear();
        // Unbinding the list also leaves nothing selected, which the reset selection text
        // reflects.
        ItemList.ItemsSource = null;
        SelectionText.Text = "No items selected.";
        SetAddItemsEnabled(!_busy);
    }

    private void BuildGrantRows()
    {
        if (_names == null)
            return;

        // A null owned list gives an empty set, so no row is marked owned.
        var materialIds = Ids(_owned?.Materials);
        var consumableIds = Ids(_owned?.Consumables);
        var importantIds = Ids(_owned?.ImportantItems);
        var weaponIds = Ids(_owned?.Weapons);
        var costumeIds = Ids(_owned?.Costumes);
        var partIds = Ids(_owned?.Parts);

        var rows = new List<GrantRow>();
        // The category numbers 1 to 6 match each kind's position in CategoryKinds and decide the
        // sort order below.
        foreach (int id in _names.MaterialIds)
            rows.Add(Row("material", 1, id, _names.Material(id), "Material", materialIds.Contains(id)));
        foreach (int id in _names.ConsumableIds)
            rows.Add(Row("consumable", 2, id, _names.Consumable(id), "Consumable", consumableIds.Contains(id)));
        foreach (int id in _names.ImportantIds)
            rows.Add(Row("important", 3, id, _names.Important(id), "Important item", importantIds.Contains(id)));
        foreach (int id in _names.WeaponIds)
            rows.Add(Row("weapon", 4, id, _names.Weapon(id), "Weapon", weaponIds.Contains(id)));
        foreach (int id in _names.CostumeIds)
            rows.Add(Row("costume", 5, id, _names.Costume(id), "Costume", costumeIds.Contains(id)));
        foreach (int id in _names.PartsBaseIds)
            rows.Add(Row("parts", 6, id, _names.Parts(id), "Part", partIds.Contains(id)));

        // One ordering everywhere: kind precedence, then name.
        _grantRows = rows
            .OrderBy(row => row.CategoryIndex)
            .ThenBy(row => row.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static HashSet<int> Ids(List<SaveEditor.OwnedItem>? items)
    {
        // A null list gives an empty set, and duplicate ids collapse to one.
        return items != null ? items.Select(item => item.Id).ToHashSet() : new HashSet<int>();
    }

    /// <summary>
    /// A missing name becomes "#id". An owned weapon 1203 gets the detail "Weapon · #1203 · owned".
    /// </summary>
    private static GrantRow Row(string kind, int category, int id, string? name, string type, bool owned)
        => new GrantRow(kind, category, id, name ?? "#" + id,
            type + " · #" + id + (owned ? " · owned" : string.Empty));

    /// <summary>
    /// Category dropdown items, in the combo's display order.
    /// </summary>
    private static readonly string[] CategoryKinds = { string.Empty, "material", "consumable", "important", "weapon", "costume", "parts" };

    private void ApplyItemFilter()
    {
        // Returns while any of the three controls is still null, so handlers that call this cannot
        // fail before the page is built.
        if (ItemList == null || ItemSearch == null || ItemCategory == null)
            return;
        var query = ItemSearch.Text.Trim();
        int category = ItemCategory.SelectedIndex;
        IEnumerable<GrantRow> rows = _grantRows;
        // Index 0, the empty kind, and any index outside the table leave every category shown.
        if (category > 0 && category < CategoryKinds.Length)
        {
            string kind = CategoryKinds[category];
            rows = rows.Where(row => row.Kind == kind);
        }
        // The trimmed search text is matched through GrantRow.Matches, after the category filter.
        if (query.Length > 0)
            rows = rows.Where(row => row.Matches(query));
        // A fresh list is bound each time. Selection does not carry over, which is why
        // BuildNamesAsync reselects by key.
        ItemList.ItemsSource = rows.ToList();
        UpdateSelectionText();
    }

    private void UpdateSelectionText()
    {
        if (ItemList == null || SelectionText == null)
            return;
        int selected = ItemList.SelectedItems.Count;
        SelectionText.Text = selected == 0
            ? "No items selected."
            : selected.ToString("N0", CultureInfo.InvariantCulture) + " selected.";
        // Refreshes button states so Add selected follows the selection count.
        SetAddItemsEnabled(!_busy);
    }

    private void SetAddItemsEnabled(bool enabled)
    {
        UpdateControls();
    }

    /// <summary>
    /// Yields the seven owned panels in display order. FillOwned uses it to hide them all on
    /// failure.
    /// </summary>
    private IEnumerable<StackPanel> Sections()
    {
        yield return MaterialsSection;
        yield return ConsumablesSection;
        yield return ImportantSection;
        yield return CharactersSection;
        yield return WeaponsSection;
        yield return CostumesSection;
        yield return PartsSection;
    }

    private void FillOwned(SaveEditor.Owned owned)
    {
        // On failure the problem replaces the owned summary and every section is hidden.
        if (!owned.Ok)
        {
            OwnedText.Text = owned.Problem ?? "The owned items cannot be read.";
            foreach (var section in Sections())
                section.Visibility = Visibility.Collapsed;
            return;
        }

        FillStacks(MaterialsSection, MaterialsHeader, MaterialsList, "Materials", owned.Materials);
        FillStacks(ConsumablesSection, ConsumablesHeader, ConsumablesList, "Consumables", owned.Consumables);
        FillStacks(ImportantSection, ImportantHeader, ImportantList, "Important items", owned.ImportantItems);
        FillEquipment(CharactersSection, CharactersHeader, CharactersList, "Characters", owned.Characters);
        FillEquipment(WeaponsSection, WeaponsHeader, WeaponsList, "Weapons", owned.Weapons);
        FillEquipment(CostumesSection, CostumesHeader, CostumesList, "Costumes", owned.Costumes);
        FillEquipment(PartsSection, PartsHeader, PartsList, "Parts", owned.Parts);
    }

    private static void FillStacks(StackPanel section, TextBlock header, ItemsControl list, string title, List<SaveEditor.OwnedItem> items)
    {
        // Stack rows show their count, such as "× 50". A section with no items is collapsed but
        // its header is still set.
        header.Text = Header(title, items.Count);
        list.ItemsSource = items.Take(MaxRows)
            .Select(item => new OwnedRow(item.Label, "× " + item.Count))
            .ToList();
        section.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void FillEquipment(StackPanel section, TextBlock header, ItemsControl list, string title, List<SaveEditor.OwnedItem> items)
    {
        header.Text = Header(title, items.Count);
        list.ItemsSource = items.Take(MaxRows)
            .Select(item => new OwnedRow(item.Label, "level " + item.Level
                + (item.Count > 1 ? " · " + item.Count + " copies" : string.Empty)))
            .ToList();
        section.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Counts use invariant grouping, so 1234 shows as "1,234". The "(showing 200)" part appears
    /// only past MaxRows.
    /// </summary>
    private static string Header(string title, int count)
        => title + " · " + count.ToString("N0", CultureInfo.InvariantCulture)
        + (count > MaxRows ? " (showing " + MaxRows + ")" : string.Empty);

    // ----- actions -----

    private void Report(double percent, string message)
    {
        // The generation is captured on the calling thread and the update is queued to the UI
        // thread. If the counter moved in between, the message is dropped so it cannot overwrite a
        // newer status.
        int run = _reportRun;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (run != _reportRun)
                return;
            StatusText.Text = message;
            MainWindow.LogToWindow?.Invoke(message);
        });
    }

    private void SetBusy(bool busy, string? message)
    {
        // The generation moves only on a real change of state, so reports queued by the operation
        // that just ended are dropped.
        if (busy != _busy)
            _reportRun++;
        _busy = busy;
        if (message != null)
            StatusText.Text = message;
        UpdateControls();
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        // No plan is built from an unreadable save.
        if (_snapshot == null || !_snapshot.Ok)
            return;
        await ApplyPlanAsync(BuildPlan(_snapshot));
    }

    private async void AddSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _names?.CanGrant != true)
            return;
        var rows = ItemList.SelectedItems.Cast<GrantRow>().ToList();
        if (rows.Count == 0)
            return;

        var add = new SaveEditor.AddItemsPlan { Catalog = _names };
        // Stack rows all get the StackAmount value, which becomes 0 when the box is empty and is
        // truncated toward zero. Equipment rows always get a count of 1.
        int amount = Amount(StackAmount);
        foreach (var row in rows)
            add.Items.Add(new SaveEditor.AddItem { Kind = row.Kind, Id = row.Id, Count = row.IsStack ? amount : 1 });

        // This plan carries only the item additions, so no edit-box change is applied with it.
        await ApplyPlanAsync(new SaveEditor.Plan { AddItems = add });
    }

    private async Task ApplyPlanAsync(SaveEditor.Plan plan)
    {
        if (_busy)
            return;
        // Validate returns null when the plan is acceptable. Otherwise its message is shown and
        // nothing is locked or written.
        var problem = plan.Validate();
        if (problem != null)
        {
            StatusText.Text = problem;
            return;
        }

        // Busy is set before the dialogs, so neither another action nor closing can start while
        // the user is deciding.
        SetBusy(true, "Confirm the change...");
        try
        {
            var add = plan.AddItems;
            // A cancelled dialog returns here, and finally still clears the busy state.
            if (add != null && !await ConfirmAddAsync(add))
                return;
            if (plan.AllLevels is int level && !await ConfirmLevelsAsync(level))
                return;
            StatusText.Text = "Applying...";
            string? undoHandle = null;
            // The callback hands over the backup handle. It is kept only when non-empty, so an
            // earlier undo handle survives an apply that gives none.
            var result = await SaveEditor.ApplyAsync(plan, Report, CancellationToken.None, backup =>
            {
                undoHandle = backup;
            });
            if (!string.IsNullOrEmpty(undoHandle))
                _lastBackup = undoHandle;
            string summary = "Applied. " + string.Join(" · ", result.Applied) + ". The previous save is kept.";
            MainWindow.LogToWindow?.Invoke("Save editor: applied - " + string.Join("; ", result.Applied));
            // The refresh makes the boxes match the new save, so the next BuildPlan compares
            // against what was just written.
            await RefreshAsync();
            StatusText.Text = summary;
        }
        catch (Exception exception)
        {
            // Failures from applying or from the refresh that follows both end up here.
            StatusText.Text = "Not applied: " + Failure.Describe(exception);
            MainWindow.LogToWindow?.Invoke("Save editor: failed - " + Failure.Describe(exception));
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private SaveEditor.Plan BuildPlan(SaveEditor.Snapshot snapshot)
    {
        var plan = new SaveEditor.Plan();

        // Only what the boxes hold is changed.
        string name = NameBox.Text.Trim();
        // The trimmed name is compared ordinally. An unchanged field leaves its plan member unset,
        // so it is not written.
        if (!string.Equals(name, snapshot.Player ?? string.Empty, StringComparison.Ordinal))
            plan.PlayerName = name;

        // An empty NumberBox holds NaN and is skipped. Casts truncate, so 12.7 becomes 12.
        if (!double.IsNaN(LevelBox.Value) && (int)LevelBox.Value != snapshot.Level)
            plan.Level = (int)LevelBox.Value;
        if (!double.IsNaN(ExpBox.Value) && (long)ExpBox.Value != snapshot.Exp)
            plan.Exp = (long)ExpBox.Value;

        if (!double.IsNaN(StaminaBox.Value))
        {
            // Stamina is compared in thousandths: 12.3456 rounds to 12346.
            long milli = (long)Math.Round(StaminaBox.Value * 1000.0);
            if (milli != snapshot.StaminaMilli)
                plan.StaminaMilli = milli;
        }

        if (!double.IsNaN(PaidBox.Value) && (long)PaidBox.Value != snapshot.PaidGem)
            plan.PaidGems = (long)PaidBox.Value;
        if (!double.IsNaN(FreeBox.Value) && (long)FreeBox.Value != snapshot.FreeGem)
            plan.FreeGems = (long)FreeBox.Value;

        // Top-ups are included whenever their box is ticked. An empty amount becomes 0.
        if (MaterialCheck.IsChecked == true)
            plan.MaterialTopUp = double.IsNaN(MaterialAmount.Value) ? 0 : (int)MaterialAmount.Value;
        if (ConsumableCheck.IsChecked == true)
            plan.ConsumableTopUp = double.IsNaN(ConsumableAmount.Value) ? 0 : (int)ConsumableAmount.Value;
        if (LevelCheck.IsChecked == true)
            plan.AllLevels = double.IsNaN(LevelTarget.Value) ? 0 : (int)LevelTarget.Value;

        return plan;
    }

    private static int Amount(NumberBox box)
    {
        // An empty box gives 0, and fractional values are truncated toward zero.
        return double.IsNaN(box.Value) ? 0 : (int)box.Value;
    }

    // Counts the picked items per kind and, when stacks are among them, names the amount
    // each stack is raised to at least.
    private async Task<bool> ConfirmAddAsync(SaveEditor.AddItemsPlan add)
    {
        // Groups keep first-appearance order, so picking three weapons and then two materials
        // reads "3 weapons, 2 materials".
        string what = string.Join(", ", add.Items
            .GroupBy(item => item.Kind)
            .Select(group => group.Count().ToString("N0", CultureInfo.InvariantCulture) + " " + KindName(group.Key)));
        // The stack amount shown is the largest count among stack kinds. From Add selected every
        // stack gets the same amount.
        string stacks = add.Items.Any(item => item.Kind is "material" or "consumable" or "important")
            ? " Stacks are at least " + add.Items.Where(item => item.Kind is "material" or "consumable" or "important").Max(item => item.Count).ToString("N0", CultureInfo.InvariantCulture) + "."
            : string.Empty;
        var box = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Add the selected items",
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        box.Content = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Text = "The save gets " + add.Items.Count.ToString("N0", CultureInfo.InvariantCulture) + " selected item(s): " + what + "."
                + stacks
                + " Items you already own are left alone, except the stacks, which are raised. Undo puts the save back.",
        };
        Theme.StyleDialog(box);
        // Only the primary button counts as consent; closing the dialog any other way is a
        // refusal.
        return await box.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Plural labels for the confirm text. An unknown kind is shown as it is.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "material" => "materials",
        "consumable" => "consumables",
        "important" => "important items",
        "weapon" => "weapons",
        "costume" => "costumes",
        "parts" => "parts",
        _ => kind,
    };

    /// <summary>
    /// The level is shown as given, which is 0 when the target box was left empty.
    /// </summary>
    private async Task<bool> ConfirmLevelsAsync(int level)
    {
        var box = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Raise every level",
            PrimaryButtonText = "Apply",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        box.Content = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 400,
            Text = "Every character, weapon and costume you own is set to level " + level + ". The game's own caps still apply. If something looks wrong, Undo puts the save back.",
        };
        Theme.StyleDialog(box);
        return await box.ShowAsync() == ContentDialogResult.Primary;
    }

    private async void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _lastBackup.Length == 0)
            return;
        SetBusy(true, "Restoring the previous save...");
        try
        {
            // The returned handle replaces the old one, so the next Undo swaps back to the edited
            // save. On failure the old handle stays.
            _lastBackup = await SaveEditor.UndoAsync(_lastBackup, Report, CancellationToken.None);
            await RefreshAsync();
            StatusText.Text = "The previous save is back. Undo again to return to the edited save.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Undo failed: " + Failure.Describe(exception);
            MainWindow.LogToWindow?.Invoke("Save editor: undo failed - " + Failure.Describe(exception));
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes through the Closing handler, which refuses while busy.
        Close();
    }

    private void TopUp_Changed(object sender, RoutedEventArgs e)
    {
        // Keeps the same enable rule as UpdateControls when a check box is toggled.
        bool enabled = !_busy;
        MaterialAmount.IsEnabled = enabled && MaterialCheck.IsChecked == true;
        ConsumableAmount.IsEnabled = enabled && ConsumableCheck.IsChecked == true;
        LevelTarget.IsEnabled = enabled && LevelCheck.IsChecked == true;
    }

    private void ItemSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke filters the whole cached row list again.
        ApplyItemFilter();
    }

    private void ItemCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyItemFilter();
    }

    private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the selected count and the Add selected button in step with the list.
        UpdateSelectionText();
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects only the rows the current filter shows. The change raises SelectionChanged,
        // which updates the count.
        ItemList.SelectAll();
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection raises SelectionChanged, which disables Add selected.
        ItemList.SelectedItems.Clear();
    }
}
