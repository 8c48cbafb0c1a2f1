/*
 * Shows and maintains the fourth-step components of the game setup: server binaries, master data,
 * the game client APK and the game assets. The constructor wires the action bar, builds one status
 * row per component, loads the display options and starts a first detection. RefreshStateAsync
 * runs GameInstall.Detect off the UI thread, stores the result with a client-readiness flag,
 * redraws the rows and updates the saved completion mark for step 3. OnInstallRequested and
 * VerifyAsync both probe the disk into a ReconcilePlan and keep only its step-3 installation
 * actions. Install executes those actions, while Verify only reports them. Every long operation
 * passes through _gate, which blocks overlapping work and discards stale refresh results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;
using static CageSetup.WinUI.Core.GameInstall;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;

namespace CageSetup.WinUI.Pages;

public sealed partial class Step3Page : Page, IActivatablePage
{
    /// <summary>
    /// Raised at the end of each published refresh, at the start of install and verify runs, and
    /// through the callback handed to RunBusyAsync, so the host can re-read IsBusy, IsComplete and
    /// SummaryText.
    /// </summary>
    public event Action? StateChanged;
    /// <summary>
    /// Every entry point checks IsBusy here, and refreshes take a sequence number from it so that a
    /// detection overtaken by other work is dropped.
    /// </summary>
    private readonly PageBusyGate _gate = new();
    /// <summary>
    /// Holds the rows in RowSpec order, and BuildRows and ApplyRows address them by position, so
    /// index 2 is always the game client row.
    /// </summary>
    private List<CheckRow> _rows = new();
    /// <summary>
    /// Last published detection; while it is null, SummaryText reports that detection is still
    /// running.
    /// </summary>
    private GameState? _state;
    /// <summary>
    /// Set when an install fails and no client APK exists afterwards, which makes ApplyRows show
    /// "Select APK"; a successful external adoption clears it.
    /// </summary>
    private bool _apkFailed;
    /// <summary>
    /// Requires both a ready client and one built for this release, so an APK left by an older
    /// build shows "Rebuild needed" rather than "Patched".
    /// </summary>
    private bool _clientReady;
    /// <summary>
    /// Last computed completeness; until _completeKnown is set, RefreshStateAsync reads the
    /// previous value from the saved SetupState mark instead.
    /// </summary>
    private bool _complete;
    private bool _completeKnown;

    public Step3Page()
    {
        InitializeComponent();
        Actions.ActionLabel = "Download the files";
        Actions.Activity = "";
        Actions.SecondaryLabel = "Refresh state";
        Actions.TertiaryLabel = "Verify files";
        Actions.ActionRequested += OnInstallRequested;
        Actions.CancelRequested += () => _gate.Cancel();
        // The refresh button does nothing while busy; report: true adds a line to the log strip so
        // the click visibly finishes.
        Actions.SecondaryRequested += async () =>
        {
            if (_gate.IsBusy) return;
            await RefreshStateAsync(report: true);
        };
        Actions.TertiaryRequested += () => VerifyAsync();

        BuildRows();
        // The 50% scale option only applies at 60 fps, so SizeCheck is enabled only when FpsCheck
        // is on. With Fps 30 and RenderSize 3 it shows as checked but disabled.
        FpsCheck.IsChecked = Options.Fps == 60;
        SizeCheck.IsChecked = Options.RenderSize == 3;
        SizeCheck.IsEnabled = FpsCheck.IsChecked == true;
        UpdateNote();
        // Starts detection without blocking construction; the rows stay pending until the first
        // result is published.
        _ = RefreshStateAsync();
    }

    private void UpdateNote()
    {
        // Any Fps of 60 or more selects the 60 fps wording, and RenderSize 3 adds the 50% scale.
        // For example, Fps 60 with RenderSize 0 reads "60 fps (experimental) at full resolution,
        // battles at 30 fps".
        string mode = Options.Fps >= 60
            ? "60 fps (experimental)" + (Options.RenderSize == 3 ? " at 50% resolution scale" : " at full resolution") + ", battles at 30 fps"
            : "the client's own 30 fps";
        // The note is rebuilt on every option or folder change because it embeds the current
        // GameFiles.DataRoot and Root.
        Actions.Note = "Server binaries (GitHub, SHA256), master data (SHA1 + patcher), stock APK from archive.org patched locally, game assets (14.9 GB download, 48.8 GB extracted)."
            + Environment.NewLine + "Game data folder: " + GameFiles.DataRoot
            + Environment.NewLine + "Downloads and the patched client go to " + GameFiles.Root
            + Environment.NewLine + "Display: " + mode + ". Applied the next time the game starts.";
    }

    private void FpsCheck_Click(object sender, RoutedEventArgs e)
    {
        bool on = FpsCheck.IsChecked == true;
        // Turning 60 fps off leaves RenderSize untouched and only disables SizeCheck, so the scale
        // choice returns when 60 fps is turned on again.
        Options.Fps = on ? 60 : 30;
        SizeCheck.IsEnabled = on;
        UpdateNote();
    }

    private void SizeCheck_Click(object sender, RoutedEventArgs e)
    {
        Options.RenderSize = SizeCheck.IsChecked == true ? 3 : 0;
        UpdateNote();
    }

    private async void ChooseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.LogToWindow?.Invoke("Folder picker: requested.");
        // A press arriving while the page is busy must not open a second picker:
        // each would confirm and write the root on its own, in whatever order they return.
        if (_gate.IsBusy) return;
        try
        {
            // The picker is parented to the shell window when there is one, and to no window
            // otherwise.
            IntPtr owner = App.Shell is null ? IntPtr.Zero : WinRT.Interop.WindowNative.GetWindowHandle(App.Shell);
            MainWindow.LogToWindow?.Invoke("Folder picker: opening.");
            string? path = NativePicker.PickFolder(owner, GameFiles.Root, "Choose the game files folder");
            // A null or blank path means the picker was dismissed, and the root is left unchanged.
            if (string.IsNullOrWhiteSpace(path)) { MainWindow.LogToWindow?.Invoke("Folder picker: nothing was chosen."); return; }
            // The root is set before UpdateNote and the refresh, so both the note and the
            // detection use the new folder.
            GameFiles.SetRoot(path);
            UpdateNote();
            MainWindow.LogToWindow?.Invoke("Game files folder: " + path);
            await RefreshStateAsync();
        }
        catch (Exception ex)
        {
            MainWindow.LogToWindow?.Invoke("Folder selection failed: " + PickerFailure.Explain(ex, "folder"));
            // Only a COM failure in an elevated process gets the explanatory dialog; any other
            // failure is only logged.
            if (ex is System.Runtime.InteropServices.COMException && PickerFailure.IsElevated()) await ShowElevatedPickerDialogAsync();
        }
    }

    private async Task PickApkAsync()
    {
        if (_gate.IsBusy) return;
        try
        {
            IntPtr handle = App.Shell is null ? IntPtr.Zero : WinRT.Interop.WindowNative.GetWindowHandle(App.Shell);
            string? path = NativePicker.PickFile(handle, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Choose the game client APK", ".apk");
            if (string.IsNullOrWhiteSpace(path)) { MainWindow.LogToWindow?.Invoke("APK picker: nothing was chosen."); return; }
            // Only a genuine, validated APK may become the client (and only the stock one when
            // it is the stock): a wrong file is refused instead of being adopted with its name.
            if (!ClientBuild.LooksLikeApk(path))
            {
                MainWindow.LogToWindow?.Invoke("APK: the selected file is not a valid client APK.");
                return;
            }
            // The hash is compared case-insensitively with a fixed SHA256 value. On a match the
            // file is copied over any earlier stock copy, and the log asks the user to run the
            // download so the copy gets patched.
            string hash = HashHelper.Sha256(path);
            if (hash.Equals("9ded0797ee607b6892b531ba3a02f4c4510774f5fe098ccada78ccff881c9209", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GameFiles.ApkStockFile)!);
                File.Copy(path, GameFiles.ApkStockFile, true);
                MainWindow.LogToWindow?.Invoke("APK: stock 3.7.1 verified (SHA256). Download the files to patch it.");
            }
            else
            {
                // Any other valid APK can only be adopted as an already patched client, and Cancel
                // is the default button, so pressing Enter does not adopt it.
                ContentDialog dialog = new() { XamlRoot = this.XamlRoot, Title = "Use this APK as the patched client?" };
                dialog.Content = "The file is not the stock 3.7.1 APK (checksum mismatch). If it is already patched, it can be used directly and the automatic build is skipped.";
                dialog.PrimaryButtonText = "Use as patched";
                dialog.CloseButtonText = "Cancel";
                dialog.DefaultButton = ContentDialogButton.Close;
                Theme.StyleDialog(dialog);
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    MainWindow.LogToWindow?.Invoke("APK: the chosen file was not used.");
                    return;
                }
                // Only a successful adoption clears _apkFailed; on failure the client row keeps
                // its "Select APK" action.
                bool adopted = ClientBuild.AdoptExternal(path, (_, message) => MainWindow.LogToWindow?.Invoke(message));
                if (adopted) _apkFailed = false;
            }
        }
        catch (Exception ex)
        {
            MainWindow.LogToWindow?.Invoke("APK selection failed: " + PickerFailure.Explain(ex, "file"));
            if (ex is System.Runtime.InteropServices.COMException && PickerFailure.IsElevated()) await ShowElevatedPickerDialogAsync();
        }
        // Reached after a stock copy, an adoption attempt or a caught failure. The early returns
        // above skip it, since nothing on disk changed on those paths.
        await RefreshStateAsync(force: true);
    }

    /// <summary>
    /// The file window cannot open on an elevated app. The message explains the cause and
    /// the counter-measure.
    /// </summary>
    private async Task ShowElevatedPickerDialogAsync()
    {
        MainWindow? owner = App.Shell;
        // Shown only when the shell exists and its dialog gate can be entered; the finally
        // releases the gate even if ShowAsync throws.
        if (owner is null || !owner.TryDialogGateEnter()) return;
        try
        {
            ContentDialog dialog = new() { XamlRoot = this.XamlRoot, Title = "Windows cannot open the file window here" };
            dialog.Content = "The Cage Setup is running as administrator, and Windows does not let the file window open in that mode. Close the app, start it normally (without “Run as administrator”) and reopen this step. Nothing you already downloaded is lost.";
            dialog.CloseButtonText = "Close";
            dialog.DefaultButton = ContentDialogButton.Close;
            Theme.StyleDialog(dialog);
            await dialog.ShowAsync();
        }
        finally { owner.DialogGateExit(); }
    }

    private void BuildRows()
    {
        // Both collections are cleared together so that RowsHost children and _rows stay aligned
        // by index.
        RowsHost.Children.Clear(); _rows.Clear();
        for (int i = 0; i < RowSpec.Length; i++)
        {
            CheckRow row = new() { Title = RowSpec[i].Title, Icon = RowSpec[i].Icon };
            row.SetPending();
            Grid.SetRow(row, i);
            RowsHost.Children.Add(row);
            _rows.Add(row);
        }
        // Only the client row has an action handler, and its button stays hidden until ApplyRows
        // calls ShowAction.
        _rows[2].ActionRequested += () => PickApkAsync();
    }

    public bool IsBusy => _gate.IsBusy;

    public async Task RefreshOnActivateAsync()
    {
        if (_gate.IsBusy) return;
        // Activation refreshes are skipped while busy, and a failed detection leaves the previous
        // rows on screen.
        try { await RefreshStateAsync(); } catch { /* keep showing the last known state */ }
    }

    public bool IsComplete => _complete;

    public string SummaryText()
    {
        // Taken into a local once, so every count below comes from the same detection.
        GameState? state = _state;
        if (state is null) return "Detecting the game files...";
        // For example, with 123.45 GB free, server files and assets present, master data unpatched
        // and an outdated client, the text reads "123.5 GB free · 2 of 4 ready" (the number
        // follows current-culture formatting).
        List<string> parts = new() { state.FreeGB.ToString("N1") + " GB free" };
        int ready = 0;
        if (state.ServerFiles) ready++;
        if (state.MasterPatched) ready++;
        // The client is counted through _clientReady, not ClientApk, so an APK that needs a
        // rebuild does not count as ready.
        if (_clientReady) ready++;
        if (state.GameAssets) ready++;
        parts.Add(ready.ToString() + " of 4 ready");
        return string.Join(" · ", parts);
    }

    private void ApplyRows()
    {
        // Before the first refresh publishes, this falls back to a synchronous Detect on the
        // calling thread.
        GameState state = _state ?? GameInstall.Detect();
        bool patched = _clientReady;
        ApplyRow(_rows[0], state.ServerFiles ? "Present" : "Not downloaded",
            state.ServerFiles ? "wizard.exe + bin" : "GitHub release v1.0.2 (SHA256)",
            state.ServerFiles ? CheckStatus.Ok : CheckStatus.Missing);
        ApplyRow(_rows[1], state.MasterPatched ? "Patched" : "Not patched",
            state.MasterPatched ? "content unlocked to 2030" : "archive.org (SHA1) + official patcher",
            state.MasterPatched ? CheckStatus.Ok : CheckStatus.Missing);
        // There are three cases: no APK gives Missing "Not built", an APK that is not ready gives
        // Warn "Rebuild needed", and a ready APK gives Ok with its path as detail.
        ApplyRow(_rows[2], state.ClientApk is null ? "Not built" : patched ? "Patched" : "Rebuild needed",
            state.ClientApk is null ? "archive.org stock APK, patched locally"
                : patched ? state.ClientApk : "built by an older release: press Download the files",
            state.ClientApk is null ? CheckStatus.Missing : (patched ? CheckStatus.Ok : CheckStatus.Warn));
        bool clientBuilt = state.ClientApk is not null && patched;
        // "Select APK" must keep working until the client is really in place: adopting a
        // valid APK completes the build, while cancelling the dialog must not hide the
        // action, or the only way to recover would be to restart the program.
        if (_apkFailed && !clientBuilt) _rows[2].ShowAction("Select APK");
        else _rows[2].HideAction();
        ApplyRow(_rows[3], state.GameAssets ? "Present" : "Not downloaded",
            state.GameAssets ? "revisions ready" : "~15 GB download + 49 GB extracted",
            state.GameAssets ? CheckStatus.Ok : CheckStatus.Missing);

        // The button has three states. When all four parts are ready it is disabled. When any of
        // the three downloaded parts is missing it offers the download. When only the client is
        // missing or outdated it offers to build or rebuild it.
        bool filesReady = state.ServerFiles && state.MasterPatched && state.GameAssets;
        if (filesReady && _clientReady)
        {
            Actions.ActionLabel = "All files are ready";
            Actions.ActionButtonEnabled = false;
        }
        else if (!filesReady)
        {
            Actions.ActionLabel = "Download the files";
            Actions.ActionButtonEnabled = true;
        }
        else
        {
            Actions.ActionLabel = state.ClientApk is null ? "Build the client" : "Rebuild the client";
            Actions.ActionButtonEnabled = true;
        }
    }

    /// <summary>
    /// The row's own title is passed into the result, so callers only supply the value, the detail
    /// and the status.
    /// </summary>
    private static void ApplyRow(CheckRow row, string value, string detail, CheckStatus status)
        => row.SetResult(new CheckResult(row.Title, value, detail, status));

    /// <summary>The four components this step owns, in the plan's block vocabulary.</summary>
    private static readonly (string Title, CheckIconKind Icon)[] RowSpec =
    {
        ("Server binaries", CheckIconKind.Pc),
        ("Master data", CheckIconKind.Layers),
        ("Game client (APK)", CheckIconKind.Android),
        ("Game assets", CheckIconKind.Disk)
    };

    private async Task VerifyAsync()
    {
        if (_gate.IsBusy) return;
        // The whole check runs inside the gate, so install, refresh and folder changes are refused
        // until it ends.
        await _gate.RunBusyAsync(async ct =>
        {
            StateChanged?.Invoke();
            try
            {
                Actions.SetBusy(true, false);
                Actions.Activity = "Checking the files on disk...";
                var profile = CurrentProfile();
                // The probe runs on the thread pool, and its plan is filtered exactly as in
                // OnInstallRequested, keeping only step-3 installation actions.
                ActualState actual = await Task.Run(() => ReconcilePlan.ProbeAsync(profile, default, true));
                ReconcilePlan plan = ReconcilePlan.For(actual);
                var missing = new List<ReconcileAction>();
                // The same collector the installer uses: if these lines disappear, the screen
                // and the installed files will not agree about what is pending.
                foreach (ReconcileAction action in plan.ForStep(3))
                {
                    if (!action.IsInstallation) continue;
                    missing.Add(action);
                    MainWindow.LogToWindow?.Invoke("Verify: " + action.Title + " - " + action.Detail);
                }
                MainWindow.LogToWindow?.Invoke("Verify: " + plan.Summary());
                Actions.Activity = missing.Count == 0
                    ? "All four game sources look intact."
                    : $"{missing.Count} {(missing.Count == 1 ? "block needs" : "blocks need")} attention · press Download the files to repair it, completed blocks are kept.";
                // Rows are refreshed before the dialog opens, so the screen already matches the
                // probe while the dialog is shown.
                await RefreshStateAsync(force: true);
                // The dialog appears only when something is missing; the intact case is reported
                // on the activity line alone.
                if (missing.Count > 0) await ShowVerifyDialogAsync(missing);
            }
            catch (Exception ex) { MainWindow.LogToWindow?.Invoke("Verify failed: " + Failure.Describe(ex)); Actions.Activity = "Verify failed - see the log strip for details."; }
            finally { Actions.SetBusy(false, true); }
        }, () => StateChanged?.Invoke());
    }

    /// <summary>
    /// The profile is read again on each install or verify, never cached.
    /// </summary>
    private static InstallProfile CurrentProfile() => ProfileRuntime.CurrentOrDefault();

    /// <summary>
    /// One dialog listing every missing component, each with what is wrong and what happens
    /// on download.
    /// </summary>
    private async Task ShowVerifyDialogAsync(List<ReconcileAction> missing)
    {
        var panel = new StackPanel { Spacing = 12 };
        // Each missing action becomes a block of title, detail and repair hint, stacked in plan
        // order.
        foreach (ReconcileAction action in missing)
        {
            var block = new StackPanel { Spacing = 2 };
            block.Children.Add(new TextBlock { Text = action.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush("CageTextBrush") });
            block.Children.Add(new TextBlock { Text = action.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("CageBodyBrush") });
            block.Children.Add(new TextBlock { Text = "Press Download the files to repair it: the other blocks are kept.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("CageMutedBrush") });
            panel.Children.Add(block);
        }
        ContentDialog dialog = new() { XamlRoot = this.XamlRoot, Title = "Some files need attention" };
        dialog.Content = panel;
        dialog.CloseButtonText = "Close";
        dialog.DefaultButton = ContentDialogButton.Close;
        Theme.StyleDialog(dialog);
        await dialog.ShowAsync();
    }

    /// <summary>
    /// <param name="report">A user-requested refresh ("Refresh state") states in the log
    /// strip that the state was re-read, so a click never finishes silently with only the
    /// size and count line to show for it.</param>
    /// </summary>
    private async Task RefreshStateAsync(bool report = false, bool force = false)
    {
        // The gate decides whether a refresh may start. Callers that run right after a change on
        // disk pass force: true.
        if (!_gate.MayRefresh(force)) return;
        int seq = _gate.BeginRefresh();
        GameState state = await Task.Run(GameInstall.Detect);
        // A refresh that lost the race to an install or a folder change must not publish.
        if (_gate.IsStale(seq)) return;
        _state = state;
        // Computed on the UI thread after detection, not inside the Task.Run.
        _clientReady = GameInstall.ClientReady() && ClientBuild.BuiltForThisRelease();
        bool complete = state.ServerFiles && state.MasterPatched && state.GameAssets && _clientReady;
        // For example, suppose the saved mark says done but the client is outdated: was is true
        // and complete is false, so the mark is cleared. After the first refresh, the in-memory
        // value is used instead.
        bool was = _completeKnown ? _complete : SetupState.IsDone(3);
        _complete = complete;
        _completeKnown = true;
        // Rows are redrawn before the mark is persisted, and StateChanged fires last, so listeners
        // read the updated values.
        ApplyRows();
        if (complete && !was) SetupState.MarkDone(3);
        else if (!complete && was) SetupState.Clear(3);
        if (report) MainWindow.LogToWindow?.Invoke("Game files: state refreshed. " + SummaryText());
        StateChanged?.Invoke();
    }

    /// <summary>
    /// The single screen installer: compute the plan, show it, then execute exactly that plan.
    /// Verify is a separate forced probe and shares only the pure plan collector, so the two
    /// can never disagree about what is installed and what is missing.
    /// </summary>
    private async void OnInstallRequested()
    {
        if (_gate.IsBusy) return;
        var profile = CurrentProfile();
        ReconcilePlan plan;
        // The probe runs before the gate is entered. If it fails, the failure is reported and no
        // busy state is shown.
        try { plan = await Task.Run(async () => ReconcilePlan.For(await ReconcilePlan.ProbeAsync(profile, default, true))); }
        catch (Exception ex) { MainWindow.LogToWindow?.Invoke("Game files: probe failed - " + Failure.Describe(ex)); Actions.Activity = "Could not read the installed files; see the log strip."; return; }

        var install = new List<ReconcileAction>();
        foreach (ReconcileAction action in plan.ForStep(3))
            if (action.IsInstallation) install.Add(action);
        MainWindow.LogToWindow?.Invoke("Game files: " + plan.Summary());
        // An empty plan triggers a forced refresh instead of work, because the rows can disagree
        // with what the probe found.
        if (install.Count == 0)
        {
            Actions.Activity = "The plan has nothing to download: refresh the state to confirm.";
            await RefreshStateAsync(force: true);
            return;
        }

        // The disk-budget check runs only when the plan includes the client build.
        bool buildNeeded = install.Exists(action => action.Id == "build-client");
        await _gate.RunBusyAsync(async ct =>
        {
            PipelineLog.Begin();
            StateChanged?.Invoke();
            // A null problem means there is enough room. Cancelling the dialog returns before
            // SetBusy, so nothing is executed.
            string? budgetProblem = buildNeeded ? BuildBudget.Measure().Problem() : null;
            if (budgetProblem is not null)
            {
                ContentDialog dialog = new() { XamlRoot = this.XamlRoot, Title = "The client build needs more room" };
                dialog.Content = budgetProblem;
                dialog.PrimaryButtonText = "Try anyway";
                dialog.CloseButtonText = "Cancel";
                dialog.DefaultButton = ContentDialogButton.Close;
                Theme.StyleDialog(dialog);
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            }
            Actions.SetBusy(true, true);
            // Refresh is disabled for the whole run and re-enabled in the finally.
            Actions.SecondaryButtonEnabled = false;
            Actions.Activity = install.Count == 1
                ? "Working on one block, the others are kept..."
                : "Working on " + install.Count + " blocks, the others are kept...";
            try
            {
                var operations = new AutomatedReconcileOperations(true, Actions.Report);
                var progress = new Progress<string>(message => Actions.Report(-1, message));
                // Runs a new plan that holds only the step-3 installation actions collected above,
                // with the gate's token for cancellation.
                ApplyReport report = await ReconcileExecutor.ApplyAsync(new ReconcilePlan(install), profile, operations, progress, ct);
                MainWindow.LogToWindow?.Invoke("Game files: " + report.Summary());
                foreach (ReconcileOutcome outcome in report.Outcomes)
                    MainWindow.LogToWindow?.Invoke("Game files: " + outcome.Action.Title + " - " + outcome.Detail);
                await RefreshStateAsync(force: true);
                // Computed after the forced refresh because it reads _state.ClientApk: only a
                // failed run that left no APK offers "Select APK". ApplyRows then runs again,
                // since the refresh drew the rows before this flag changed.
                _apkFailed = !report.Success && _state?.ClientApk is null;
                ApplyRows();
                // Cancellation by status and by OperationCanceledException both end with the same
                // message.
                if (report.Status == ApplyStatus.Cancelled)
                    Actions.Activity = "Cancelled - the completed blocks stay in place.";
                else if (!report.Success)
                    Actions.Activity = _apkFailed
                        ? "Failed · Select APK appears on the game client row; the other blocks are kept."
                        : "Failed · completed blocks are kept; press Download the files to retry. " + (report.Failed?.Detail ?? string.Empty);
                else
                    Actions.Activity = report.Summary();
            }
            catch (OperationCanceledException) { MainWindow.LogToWindow?.Invoke("Game files: operation cancelled."); Actions.Activity = "Cancelled - the completed blocks stay in place."; }
            catch (Exception ex) { MainWindow.LogToWindow?.Invoke("Game files: failed - " + Failure.Describe(ex)); Actions.Activity = "Failed - see the log strip for details."; }
            finally
            {
                // Runs after every outcome, so the buttons come back and the rows match the latest
                // state even when an exception ended the run.
                Actions.SetBusy(false, true);
                Actions.SecondaryButtonEnabled = true;
                ApplyRows();
            }
        }, () => StateChanged?.Invoke());
    }
}
