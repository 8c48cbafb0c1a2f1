/*
 * Runs a modal dialog for the save of the local server. It shows the current save, offers to link
 * a save from another PC, keeps versions, backs up to a file, restores from a listed version,
 * server backup or picked file, and opens the editor and folders. Slow work goes through Task.Run
 * into SaveData and SaveHistory, with progress sent to Report. Begin and End use _busy so only one
 * action runs at a time. Questions appear in an inline panel and are answered through a
 * TaskCompletionSource that is replaced for each question. Closing the dialog sets _closed, which
 * answers a pending question "no" and makes later steps leave the UI alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace CageSetup.WinUI;

/// <summary>
/// A small, self-contained flow for the save the local server uses, shown from the
/// welcome notice. Nothing here is server authority: it stops the local server for the
/// minimum time needed to copy a consistent file and starts it again.
/// </summary>
public sealed class SaveFileManager {
    /// <summary>
    /// Window handle for the native pickers. It is zero when App.Shell is null, so the picker opens
    /// with no owner window.
    /// </summary>
    static nint Owner => App.Shell is null ? nint.Zero : WindowNative.GetWindowHandle(App.Shell);

    /// <summary>
    /// One row of the restore list. FillList relies on Origin: it starts with "version" for
    /// versions the app keeps and is "server backup" for archives the server wrote. Label is null
    /// for server backups.
    /// </summary>
    sealed record Candidate(string Path, DateTime When, string Player, int Users, long Bytes, string Origin, string? Label);

    // ---------------------------------------------------------------------
    // State
    // ---------------------------------------------------------------------

    readonly MainWindow _window;
    /// <summary>
    /// Sections appear in the order they are added. BuildAsync fills them first, and RunAsync then
    /// appends the confirm panel and the status line, so both sit at the bottom. That is why
    /// AskAsync scrolls to the end.
    /// </summary>
    readonly StackPanel _content = new() { Spacing = 10 };
    readonly TextBlock _status = new() {
        FontSize = 12,
        Foreground = Theme.Brush("CageMutedBrush"),
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 420,
        Text = "The save is the server database on this PC. Nothing is sent anywhere.",
    };
    /// <summary>
    /// Buttons that Begin disables together and End enables again. The editor and folder buttons
    /// are not added here, so they stay clickable while work runs.
    /// </summary>
    readonly List<Button> _actions = [];
    ContentDialog? _dialog;
    ScrollViewer? _scroll;

    ComboBox? _list;
    Button? _restore;
    TextBlock? _listSummary;
    /// <summary>
    /// Kept in the same order as _list.Items, so the combo's SelectedIndex indexes straight into
    /// this list.
    /// </summary>
    List<Candidate> _shown = [];
    bool _busy;
    bool _closed;
    bool _localServer;
    /// <summary>
    /// AskAsync replaces this for every question. The confirm buttons and the Closed handler
    /// resolve whichever instance is current when they fire.
    /// </summary>
    TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    TextBlock? _confirmText;
    StackPanel? _confirm;
    Button? _confirmYes;
    Button? _confirmNo;

    SaveFileManager(MainWindow window) {
        _window = window;
    }

    /// <summary>
    /// Each call builds a fresh manager with its own state. The returned task completes once the
    /// dialog has closed.
    /// </summary>
    public static Task ShowAsync(MainWindow window) => new SaveFileManager(window).RunAsync();

    /// <summary>
    /// The content is built before the dialog exists. The confirm panel must be created here,
    /// before ShowAsync, because AskAsync dereferences its controls with no null check.
    /// </summary>
    async Task RunAsync() {
        await BuildAsync();

        _content.Children.Add(BuildConfirmPanel());
        _content.Children.Add(_status);

        _dialog = new ContentDialog {
            XamlRoot = _window.Content.XamlRoot,
            Title = "Save file manager",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            Content = _scroll = new ScrollViewer {
                Content = _content,
                MaxHeight = 540,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        Theme.StyleDialog(_dialog);
        // Closing by any route, including Hide from the editor button, marks the manager closed.
        // Begin then refuses new work, and finished restores skip their UI updates.
        _dialog.Closed += (_, _) => {
            _closed = true;
            // Any answer still pending is a "no": never lose a restore to a dead window.
            _answer.TrySetResult(false);
        };

        // ShowAsync returns only when the dialog is dismissed. Work started from its buttons may
        // still be running at that point.
        await _dialog.ShowAsync();
        _closed = true;
        _window.LogToActivity("Save file manager: closed.");
    }

    async Task BuildAsync() {
        // Reading the current save runs on the thread pool. The local-server check runs on the UI
        // thread.
        var current = await Task.Run(SaveData.Current);
        var localServer = SaveData.IsLocalServer();

        _content.Children.Add(Section("Current save"));
        // This line has three outcomes: no local server, no save yet, or a summary. For example, a
        // save with 1 user and 2048 bytes reads "player · 1 account · 2 KB".
        _content.Children.Add(Line(localServer
            ? (current.Ok
            ? (current.Player ?? "unknown player") + " · " + current.Users + (current.Users == 1 ? " account" : " accounts")
                    + " · " + (current.Bytes / 1024d).ToString("N0") + " KB"
            : "No save yet: start the game once.")
            : "The server is not on this PC: the save lives on the server machine."));
        // A save that belongs to another PC's account cannot sign anyone in here. Tell the player before they start a
        // server that can only fail, and give the one action that fixes it.
        var linkTarget = localServer && current.HasAccount ? await Task.Run(SaveData.LinkTargetForThisPc) : null;
        // linkTarget is non-null only for a local server whose save has an account and for which a
        // target for this PC was found.
        if (linkTarget is not null) {
            _content.Children.Add(Line("This save was made on another PC. The game on this PC cannot sign in until the account is linked to it."));
            var link = WideButton("Link this save to this PC");
            // Linking needs two clicks. The first click only relabels the button and explains what
            // will happen, without calling Begin. armed stays true afterwards, so a retry after a
            // failure takes one click.
            var armed = false;
            link.Click += async (_, _) => {
                if (!armed) {
                    armed = true;
                    link.Content = "Link now";
                    _status.Text = "A copy is written first. The save stays; only the account identity changes. Press Link now to continue.";
                    return;
                }
                if (!Begin()) {
                    link.IsEnabled = true;
                    return;
                }
                try {
                    _status.Text = "Linking the save to this PC…";
                    var result = await Task.Run(() => SaveData.RebindLiveAsync(linkTarget, Report, CancellationToken.None));
                    _status.Text = result.Changed
                        ? "Linked " + (result.Player ?? "the save") + " to this PC. Start the game again."
                        : "This save is already linked to this PC.";
                    _window.LogToActivity("Save: linked " + (result.Player ?? "?") + " to this PC");
                    // After a successful link the button is hidden. End re-enables everything in
                    // _actions, but a collapsed button cannot be clicked.
                    link.Visibility = Visibility.Collapsed;
                } catch (Exception ex) {
                    _status.Text = "Could not link the save: " + Failure.Describe(ex);
                    _window.LogToActivity("Save: link failed - " + Failure.Describe(ex));
                    link.IsEnabled = true;
                } finally {
                    End();
                }
            };
            _content.Children.Add(link);
            _actions.Add(link);
        }

        _content.Children.Add(Section("Keep a copy"));
        var create = WideButton("Save a version now");
        create.Click += async (_, _) => {
            if (!Begin()) {
                return;
            }
            try {
                _status.Text = "Saving a version…";
                // The new version is labeled "manual". FillList runs while _busy is still set, so
                // the restore button stays disabled until End.
                await Task.Run(() => SaveHistory.CreateAsync("manual", Report, CancellationToken.None));
                FillList();
                _status.Text = "Version saved.";
            } catch (Exception ex) {
                _status.Text = "version not saved - " + Failure.Describe(ex);
                _window.LogToActivity("Save: " + _status.Text);
            } finally {
                End();
            }
        };
        _content.Children.Add(create);
        _actions.Add(create);
        Button backup = WideButton("Back up to a file…");
        backup.Click += async (_, _) => {
            await BackupToFileAsync(backup);
        };
        _content.Children.Add(backup);
        _actions.Add(backup);

        _content.Children.Add(Section("Restore"));
        // Starts empty. FillList writes the summary, or the empty-list hint.
        _listSummary = Line(string.Empty);
        _content.Children.Add(_listSummary);
        _list = new ComboBox {
            Width = 360,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _content.Children.Add(_list);
        _restore = WideButton("Restore the selected save");
        _restore.Click += async (_, _) => {
            await RestoreSelectedAsync();
        };
        _content.Children.Add(_restore);
        _actions.Add(_restore);
        Button restoreFile = WideButton("Restore from a file…");
        restoreFile.Click += async (_, _) => {
            await RestoreFromFileAsync(restoreFile);
        };
        _content.Children.Add(restoreFile);
        _actions.Add(restoreFile);
        if (!localServer) {
            // There is no save to copy, restore into or start over on this PC.
            foreach (var writable in new[] { create, backup, restoreFile, _restore }) {
                writable.IsEnabled = false;
            }
        }
        else if (!current.HasAccount) {
            // Licensed servers save no account database: a version would hold nothing to restore, so do not offer one.
            create.Visibility = Visibility.Collapsed;
        }
        // This is set before the first FillList because FillList reads it to decide whether
        // restore may be enabled.
        _localServer = localServer;

        FillList();

        _content.Children.Add(Section("Editor"));
        var editSave = WideButton("Open the save editor");
        // The dialog is hidden before the editor opens. That fires Closed, so this manager is
        // finished once the editor is up.
        editSave.Click += (_, _) => {
            _dialog?.Hide();
            _window.OpenSaveEditor();
        };
        _content.Children.Add(editSave);

        _content.Children.Add(Section("Folders"));
        Button openSaves = WideButton("Open the saves folder");
        // OpenFolder creates the folder first, so these buttons work even before any save or
        // backup exists.
        openSaves.Click += (_, _) => OpenFolder(SaveData.SavesFolder);
        _content.Children.Add(openSaves);
        Button openBackups = WideButton("Open the backups folder");
        openBackups.Click += (_, _) => OpenFolder(SaveData.LocalBackupDir);
        _content.Children.Add(openBackups);
    }



    /// <summary>Saves that can be restored, newest first. Labeled versions are the app's own; the rest are archives the
    /// server wrote into server\db\backups, matched by identity rather than trusting the filename.</summary>
    void FillList() {
        // Returns without changes if any of the three restore controls has not been built yet.
        if (_list is null || _listSummary is null || _restore is null) {
            return;
        }
        var found = new List<Candidate>();
        foreach (var version in SaveHistory.List()) {
            var suffix = string.IsNullOrEmpty(version.Label) ? "" : " · " + version.Label;
            found.Add(new Candidate(version.Path, version.When, version.Player ?? "unknown player", version.Users, version.Bytes, "version" + suffix, version.Label));
        }
        // Each server backup is opened read-only on the calling thread every time the list
        // refills. Files that fail the read are left out, not listed.
        foreach (var backup in SaveData.LocalBackups()) {
            // Only real saves are offered. Name matching let a renamed .zip, or someone else's backup, onto the list, and
            // Discard deleted the file after the failed inspection.
            var state = SaveData.Read(backup.Path, readOnly: true);
            if (state.Ok) {
                found.Add(new Candidate(backup.Path, backup.When, state.Player ?? "unknown player", state.Users, backup.Bytes, "server backup", null));
            }
        }
        // Newest first. OrderByDescending is a stable sort, so on equal times versions stay ahead
        // of server backups.
        _shown = [.. found.OrderByDescending(row => row.When)];
        _list.Items.Clear();
        foreach (var row in _shown) {
            // Each row shows the time to the minute in 24-hour form, the player, the size in whole
            // KB and the origin, separated by " · ".
            _list.Items.Add(row.When.ToString("yyyy-MM-dd HH:mm") + "  ·  " + row.Player + "  ·  "
                + (row.Bytes / 1024d).ToString("N0") + " KB  ·  " + row.Origin);
        }
        var any = _shown.Count > 0;
        // Selects the newest row, or nothing (-1) when the list is empty. The list and the restore
        // button are hidden when there is nothing to show.
        _list.SelectedIndex = any ? 0 : -1;
        _list.IsEnabled = any;
        _list.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Restore is enabled only when there are rows, the server is local and no action is
        // running. A refill in the middle of an operation therefore leaves the button off.
        var restoreOk = any && _localServer && !_busy;
        _restore.IsEnabled = restoreOk;
        _restore.Visibility = any ? Visibility.Visible : Visibility.Collapsed;

        // Rows are counted by the Origin prefix. With three rows, two of them versions, the
        // summary reads "Saves that can be restored: 3 · 2 versions kept by the app · 1 server
        // backup".
        var versions = _shown.Count(row => row.Origin.StartsWith("version", StringComparison.Ordinal));
        var backups = _shown.Count - versions;
        _listSummary.Text = any
            ? "Saves that can be restored: " + _shown.Count + " · " + versions + (versions == 1 ? " version" : " versions")
                + " kept by the app · " + backups + (backups == 1 ? " server backup" : " server backups")
            : "No save to restore yet: a version is written before a restore and at most every six hours.";
    }

    async Task RestoreSelectedAsync() {
        if (_list is null || _restore is null) {
            return;
        }
        // The selection is checked before Begin, so a click with no valid row returns without
        // disabling anything.
        var index = _list.SelectedIndex;
        if (index < 0 || index >= _shown.Count) {
            return;
        }
        if (!Begin()) {
            return;
        }
        // The row is taken before any await, so a later refill of _shown cannot change which save
        // gets restored.
        var chosen = _shown[index];
        try {
            _status.Text = "Reading " + Path.GetFileName(chosen.Path) + "…";
            // Inspection yields a SaveFile that must be released with Discard on every exit below:
            // when it is unusable, when the user declines, and after the restore in its finally
            // block.
            var save = await Task.Run(() => SaveHistory.InspectAsync(chosen.Path, Report, CancellationToken.None));
            if (!save.Ok) {
                _status.Text = "Cannot use this save: " + save.Problem;
                SaveData.Discard(save);
                return;
            }
            var go = await ConfirmAsync(
                "Restore this save?",
                DescribeSave(save));
            if (!go) {
                SaveData.Discard(save);
                return;
            }
            _status.Text = "Restoring…";
            SaveData.RestoreResult result;
            // Discarded whether the restore ends or throws, and before the close check, so the
            // inspected copy is released even when the window is already gone.
            try {
                result = await Task.Run(() => SaveHistory.RestoreAsync(save, save.HasAuth, Report, CancellationToken.None));
            } finally {
                SaveData.Discard(save);
            }
            // Once the dialog is gone, status, list and link offer are skipped. End still runs
            // from the outer finally.
            if (_closed) {
                return;
            }
            _status.Text = DescribeRestore(result);
            FillList();
            // The link question is asked inside this Begin/End span, so other actions stay
            // disabled until it is answered or the dialog closes.
            await OfferLinkAfterRestoreAsync(result);
        } catch (Exception ex) {
            _status.Text = "Restore failed: " + Failure.Describe(ex);
            _window.LogToActivity("Save: restore failed - " + Failure.Describe(ex));
        } finally {
            End();
        }
    }

    /// <summary>
    /// Follows the same steps as RestoreSelectedAsync. The file comes from a picker and is
    /// inspected by SaveData instead of SaveHistory, and rejected files are logged with their full
    /// path.
    /// </summary>
    async Task RestoreFromFileAsync(Button restoreFile) {
        if (!Begin()) {
            return;
        }
        try {
            // Cancel is a real answer, not an error: say so instead of falling through to a failure message.
            var chosen = NativePicker.PickAnyFile(Owner, SaveData.SavesFolder, "Restore a save from a file", [".zip", ".7z", ".db", ".bak", ".sqlite", ".sqlite3"], "Save archives and databases");
            if (string.IsNullOrWhiteSpace(chosen)) {
                _status.Text = "Restore cancelled.";
                return;
            }
            _status.Text = "Reading " + Path.GetFileName(chosen) + "…";
            var save = await Task.Run(() => SaveData.InspectAsync(chosen, Report, CancellationToken.None));
            if (!save.Ok) {
                _status.Text = "Cannot use this file: " + save.Problem;
                _window.LogToActivity("Save: rejected " + chosen + " - " + save.Problem);
                SaveData.Discard(save);
                return;
            }
            var proceed = await ConfirmAsync(
                "Restore this save?",
                DescribeSave(save));
            if (!proceed) {
                SaveData.Discard(save);
                return;
            }
            _status.Text = "Restoring…";
            SaveData.RestoreResult result;
            try {
                result = await Task.Run(() => SaveHistory.RestoreAsync(save, save.HasAuth, Report, CancellationToken.None));
            } finally {
                SaveData.Discard(save);
            }
            if (_closed) {
                return;
            }
            _status.Text = DescribeRestore(result);
            FillList();
            await OfferLinkAfterRestoreAsync(result);
        } catch (Exception ex) {
            _status.Text = "Restore failed: " + Failure.Describe(ex);
            _window.LogToActivity("Save: restore failed - " + Failure.Describe(ex));
        } finally {
            End();
        }
    }

    /// <summary>
    /// Fixed labels for the restore question. AskAsync takes the labels as arguments so the link
    /// question can use its own.
    /// </summary>
    async Task<bool> ConfirmAsync(string title, string detail) => await AskAsync(title, detail, "Restore now", "Cancel");

    /// <summary>Offer the link where the restore just created or replaced the problem: the save was made on another PC.</summary>
    async Task OfferLinkAfterRestoreAsync(SaveData.RestoreResult result) {
        // Linking is offered only when the restore found a save from another PC, or could not tell
        // where the save was made.
        if (!result.NeedsClaim && !result.IdentityUnknown) {
            return;
        }
        // The client id the save held before the restore is preferred. Otherwise this PC's target
        // is looked up, and if neither exists nothing is offered.
        var target = result.PreviousClientUuid;
        if (string.IsNullOrEmpty(target)) {
            target = await Task.Run(SaveData.LinkTargetForThisPc);
        }
        if (!string.IsNullOrEmpty(target)) {
            await OfferLinkAsync(target, result.Player);
        }
    }

    
    /// <summary>
    /// This is called from inside a restore's Begin/End span, so it neither calls Begin nor
    /// releases the gate.
    /// </summary>
    async Task OfferLinkAsync(string clientUuid, string? player) {
        var yes = await AskAsync("Link this save to this PC?",
            "The game on this PC uses a different account identity, so it starts and then cannot sign in. Linking keeps the save and points it at this PC. A copy is written first.",
            "Link", "Not now");
        if (!yes) {
            return;
        }
        try {
            _status.Text = "Linking the save to this PC…";
            var result = await Task.Run(() => SaveData.RebindLiveAsync(clientUuid, Report, CancellationToken.None));
            // The player name falls back from the link result, to the name passed in, to "the
            // save".
            _status.Text = result.Changed
                ? "Linked " + (result.Player ?? player ?? "the save") + " to this PC. Start the game again."
                : "This save is already linked to this PC.";
            _window.LogToActivity("Save: linked " + (result.Player ?? "?") + " to this PC");
        } catch (Exception ex) {
            _status.Text = "Could not link the save: " + Failure.Describe(ex);
            _window.LogToActivity("Save: link failed - " + Failure.Describe(ex));
        }
    }

    /// <summary>Ask a yes or no inside this window. Returns false when the window goes away in the meantime.</summary>
    async Task<bool> AskAsync(string title, string detail, string yes, string no) {
        // A window closed before the question is asked has already answered every question "no".
        if (_closed) {
            return false;
        }
        // Each question gets a fresh source. RunContinuationsAsynchronously keeps a button's
        // TrySetResult from running the rest of the caller's flow inside the click handler.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _answer = answer;
        // The null-forgiving reads depend on BuildConfirmPanel having run in RunAsync, which
        // happens before the dialog can raise any click.
        _confirmText!.Text = title + Environment.NewLine + Environment.NewLine + detail;
        _confirmYes!.Content = yes;
        _confirmNo!.Content = no;
        _confirm!.Visibility = Visibility.Visible;
        // Scrolls to the bottom, where the confirm panel sits below all the sections.
        _scroll?.ChangeView(null, _scroll.ScrollableHeight, null);
        _status.Text = "Waiting for your answer.";
        try {
            return await answer.Task;
        } finally {
            // When the dialog is still open, the panel is hidden again. The status line is cleared
            // only if it still holds the waiting text, so a message written in the meantime stays.
            if (!_closed) {
                _confirm.Visibility = Visibility.Collapsed;
                if (_status.Text == "Waiting for your answer.") {
                    _status.Text = string.Empty;
                }
            }
        }
    }

    bool Busy => _busy;

    /// <summary>Stop both save actions while one restore runs, so a second click cannot overlap the first.</summary>
    bool Begin() {
        if (_busy || _closed) {
            return false;
        }
        _busy = true;
        SetActionsEnabled(false);
        return true;
    }

    /// <summary>
    /// _busy is cleared even after close. The buttons are touched only while the dialog is open,
    /// and the list and restore button follow whether any rows are shown.
    /// </summary>
    void End() {
        _busy = false;
        if (_closed) {
            return;
        }
        SetActionsEnabled(true);
        if (_list is not null && _restore is not null) {
            var any = _shown.Count > 0;
            _list.IsEnabled = any;
            _restore.IsEnabled = any;
        }
    }

    void SetActionsEnabled(bool enabled) {
        foreach (var action in _actions) {
            action.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Builds the confirm panel hidden. Its buttons read _answer when clicked, so they resolve
    /// whatever question AskAsync set most recently.
    /// </summary>
    StackPanel BuildConfirmPanel() {
        var panel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        _confirm = panel;
        _confirmText = new TextBlock {
            FontSize = 12,
            Foreground = Theme.Brush("CageBodyBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        };
        _confirmYes = new Button { Content = "Restore now" };
        _confirmNo = new Button { Content = "Cancel" };
        _confirmYes.Click += (_, _) => _answer.TrySetResult(true);
        _confirmNo.Click += (_, _) => _answer.TrySetResult(false);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_confirmYes);
        buttons.Children.Add(_confirmNo);
        panel.Children.Add(_confirmText);
        panel.Children.Add(buttons);
        return panel;
    }

    static string DescribeSave(SaveData.SaveFile save) {
        // ASCII only: a glyph in a dialog is an unfilled box on a PC without the font.
        return "Player: " + (save.State.Player ?? "unknown") + Environment.NewLine
            + "Accounts in the save: " + save.State.Users + Environment.NewLine
            + "File: " + Path.GetFileName(save.SourcePath) + Environment.NewLine
            + (save.AuthDropped ? "Account database in the file cannot be read: the one on this PC is kept."
                : save.HasAuth ? "Account database included: it is replaced too."
                : "Account database not included: the current one is kept.")
            + Environment.NewLine + Environment.NewLine
            + "The current save is copied to server\\db\\backups first.";
    }

    async Task BackupToFileAsync(Button backup) {
        if (!Begin()) {
            return;
        }
        try {
            // The saves folder is created first so the save picker can open in it. The suggested
            // name gets a .zip extension.
            Directory.CreateDirectory(SaveData.SavesFolder);
            var chosen = NativePicker.PickSave(Owner, SaveData.SavesFolder, "Save a copy of the save", SaveData.SuggestedName() + ".zip", ".zip", "Save archive");
            if (string.IsNullOrWhiteSpace(chosen)) {
                _status.Text = "Backup cancelled."; 
                return;
            }
            _status.Text = "Backing up…";
            var written = await Task.Run(() => SaveData.BackupAsync(chosen, Report, CancellationToken.None));
            // Shows whatever text BackupAsync returns for the written location.
            _status.Text = "Backup written: " + written;
        } catch (Exception ex) {
            _status.Text = "Backup failed: " + Failure.Describe(ex);
            _window.LogToActivity("Save: backup failed - " + Failure.Describe(ex));
        } finally {
            End();
        }
    }

    /// <summary>
    /// Section headings get a 12-pixel top margin, which separates the groups in the scrolling
    /// panel.
    /// </summary>
    static TextBlock Section(string title) => new() {
        Text = title,
        FontSize = 13,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = Theme.Brush("CageTextBrush"),
        Margin = new Thickness(0, 12, 0, 0),
    };

    /// <summary>
    /// Body text wraps at the same 420-pixel width as the status and confirm text.
    /// </summary>
    static TextBlock Line(string text) => new() {
        Text = text,
        FontSize = 12,
        Foreground = Theme.Brush("CageMutedBrush"),
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 420,
    };

    static Button WideButton(string text) => new() { Content = text, Width = 320, HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>What a restore actually did. Silence here is what used to make a failed or plain restore look identical.</summary>
    string DescribeRestore(SaveData.RestoreResult result) {
        var message = "Restored " + (result.Player ?? "the save") + " (" + result.Users + (result.Users == 1 ? " account" : " accounts") + ").";
        if (result.NeedsClaim) {
            message += " This save was made on another PC: the game on this PC cannot sign in until the account is linked to it.";
        } else if (result.IdentityUnknown) {
            message += " This PC has no recorded account identity yet, so the app cannot tell whether this save was made here. If the game cannot sign in, open this manager and link the save.";
        }
        // The restart note appears only when the server was running before the restore and did not
        // come back.
        if (result.ServerWasRunning && !result.ServerRestarted) {
            message += " The server did not start again: start it from step 5.";

        }
        if (!string.IsNullOrEmpty(result.SafetyBackup)) {
            message += " Previous state kept as " + Path.GetFileName(result.SafetyBackup) + " in " + Path.GetDirectoryName(result.SafetyBackup) + ".";
        }

        // The activity log gets a shorter form with tags for a needed claim or a server that did
        // not restart.
        _window.LogToActivity("Save: restored " + (result.Player ?? "?") + ", safety copy " + result.SafetyBackup
            + (result.NeedsClaim ? " (account claim needed)" : "")
            + (result.ServerWasRunning && !result.ServerRestarted ? " (server not restarted)" : ""));
        return message;
    }

    /// <summary>
    /// Each access calls Failure.Reporter with the window's dispatcher queue and activity log.
    /// Every Task.Run above reads it on the UI thread before the work starts.
    /// </summary>
    Downloader.ReportDelegate Report => Failure.Reporter(_window.DispatcherQueue, _window.LogToActivity);

    /// <summary>
    /// Creates the folder if missing, trims a trailing backslash and quotes the path for Explorer.
    /// Any failure only updates the status line.
    /// </summary>
    void OpenFolder(string folder) {
        try {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo {
                FileName = "explorer.exe",
                Arguments = "\"" + folder.TrimEnd('\\') + "\"",
                UseShellExecute = true,
            });
        } catch (Exception ex) {
            _status.Text = "Could not open the folder: " + Failure.Describe(ex);
        }
    }
}
