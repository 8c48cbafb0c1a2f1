/*
 * Gets a patched game client onto a MuMu emulator over ADB and shows the progress as four check
 * rows. DetectAsync checks for the APK, adb and the device, then for the package state.
 * RefreshStateAsync runs that detection on a worker thread, drops a result that a newer refresh
 * has overtaken, stores it as _state, paints the rows and keeps the persisted flag for step 4 in
 * line with the device. The install button runs InstallPipelineAsync under the shared
 * PageBusyGate, and every install ends with a forced refresh so the rows match what the device
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;

namespace CageSetup.WinUI.Pages
{
    public partial class Step4Page : Page, IActivatablePage
    {
        /// <summary>
        /// The order of these entries fixes the row indices that ApplyRows writes to: 0 is the APK,
        /// 1 the instance, 2 the bloatware and 3 the game. Reordering them without changing
        /// ApplyRows would put each result on the wrong row.
        /// </summary>
        private static readonly (string Title, CheckIconKind Icon)[] RowSpec =
        {
            ("Patched APK", CheckIconKind.Layers),
            ("MuMu instance", CheckIconKind.Android),
            ("Bloatware", CheckIconKind.Chip),
            ("Game package", CheckIconKind.Disk),
        };

        /// <summary>
        /// Refresh, install and cancel all go through this one gate, which holds the busy state,
        /// the cancellation token and the refresh sequence numbers.
        /// </summary>
        private readonly PageBusyGate _gate = new PageBusyGate();
        /// <summary>
        /// Stays null until the first detection lands, so SummaryText and IsComplete have to handle
        /// that case.
        /// </summary>
        private ClientState _state;
        /// <summary>
        /// Raised after each applied refresh and when an install starts, so the host can read
        /// IsBusy, IsComplete and SummaryText again.
        /// </summary>
        public event Action StateChanged;

        public Step4Page()
        {
            InitializeComponent();

            Actions.ActionLabel = "Install the game";
            Actions.Activity = "Launches MuMu if needed, applies the debloat and installs the APK via ADB.";
            Actions.Note =
                "The APK is patched in step 3 (archive.org source). ADB talks to MuMu on " +
                "127.0.0.1:7555; the debloat removes only NetEase/MuMu components and is reversible (pm install-existing).";
            Actions.SecondaryLabel = "Refresh state";
            Actions.ActionRequested += OnInstallRequested;
            // Cancel is forwarded to the gate, which owns the token that RunBusyAsync hands to the
            // install pipeline.
            Actions.CancelRequested += () => _gate.Cancel();
            Actions.SecondaryRequested += async () =>
            {
                if (_gate.IsBusy) return;
                // A manual refresh is skipped while an install runs, so the install keeps control
                // of the rows until its own forced refresh in the finally block. A detection that
                // throws is logged, as this handler has no caller to take it.
                try { await RefreshStateAsync(report: true); }
                catch (Exception ex) { MainWindow.LogToWindow?.Invoke("Game client: refresh failed - " + Failure.Describe(ex)); }
            };

            // The rows must exist before any refresh, because ApplyRows indexes _rows[0] to
            // _rows[3] directly.
            BuildRows();
            // The refresh is not awaited, so the rows stay pending until the first detection
            // completes, and an exception from it is not observed here.
            _ = RefreshStateAsync();
        }

        private readonly List<CheckRow> _rows = new List<CheckRow>();

        /// <summary>
        /// Both lists are cleared first, so calling this again rebuilds the rows instead of adding
        /// duplicates. Each row goes into grid row i, in RowSpec order.
        /// </summary>
        private void BuildRows()
        {
            RowsHost.Children.Clear();
            _rows.Clear();
            for (int i = 0; i < RowSpec.Length; i++)
            {
                var row = new CheckRow { Title = RowSpec[i].Title, Icon = RowSpec[i].Icon };
                row.SetPending();
                Grid.SetRow(row, i);
                RowsHost.Children.Add(row);
                _rows.Add(row);
            }
        }

        public bool IsBusy => _gate.IsBusy;

        /// <summary>
        /// Skipped while the gate is busy. Errors are swallowed, so a detection that throws never
        /// fails the page activation.
        /// </summary>
        public async Task RefreshOnActivateAsync()
        {
            if (_gate.IsBusy) return;
            try { await RefreshStateAsync(); }
            catch { }
        }

        /// <summary>
        /// False until a detection has run and found the package, so a page that has not finished
        /// detecting never counts as complete.
        /// </summary>
        public bool IsComplete => _state?.Game == true;

        public string SummaryText()
        {
            if (_state == null) return "Detecting the game client...";
            return _state.SummaryText();
        }

        public sealed class ClientState
        {
            public string Apk;
            public string MuMuDir;
            public string Adb;
            public Adb.DeviceState Device;
            public bool Running;
            public bool Debloat;
            public bool Game;

            /// <summary>
            /// A missing adb outranks every device state. For example, with the APK found, adb
            /// found, Running true and Game false, this gives "APK ready · instance reachable".
            /// </summary>
            public string SummaryText()
            {
                var parts = new List<string>();
                parts.Add(Apk != null ? "APK ready" : "APK missing");
                if (Adb == null)
                    parts.Add("adb missing");
                else if (Running && Game)
                    parts.Add("game installed");
                else if (Running)
                    parts.Add("instance reachable");
                else
                    parts.Add("instance not reachable");
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// The device is queried only when adb was found, and the packages only when the device
        /// state is Device. Otherwise Running, Debloat and Game keep their default false. Both
        /// package checks pass false for the drop-in flags that the install pipeline sets to true.
        /// </summary>
        private async Task<ClientState> DetectAsync()
        {
            // File checks first, then the device.
            var state = new ClientState();
            state.MuMuDir = Emulator.FindMuMuDir();
            state.Adb = Adb.FindAdbExe(state.MuMuDir, GameFiles.Root);
            state.Apk = GameFiles.GetClientApkPath();
            if (state.Adb != null)
            {
                state.Device = await Adb.DeviceStateAsync(state.Adb);
                state.Running = state.Device == Adb.DeviceState.Device;
                if (state.Running)
                {
                    state.Debloat = await Adb.DebloatAppliedAsync(state.Adb, restoreDropIns: false);
                    state.Game = await Adb.GameInstalledAsync(state.Adb, syncDropIns: false);
                }
            }
            return state;
        }

        private async Task RefreshStateAsync(bool report = false, bool force = false)
        {
            // The gate may refuse an ordinary refresh; force, used by the install's finally block,
            // asks it to run anyway.
            if (!_gate.MayRefresh(force)) return;
            int seq = _gate.BeginRefresh();
            var state = await Task.Run(DetectAsync);
            // If another refresh began while this detection ran, its sequence number makes this
            // result stale, so an older detection never overwrites a newer one.
            if (_gate.IsStale(seq)) return;

            // Before the first detection, the baseline comes from the persisted flag for step 4
            // rather than from a previous state.
            bool wasInstalled = _state != null ? _state.Game : SetupState.IsDone(4);
            _state = state;
            ApplyRows(state);

            // The flag is set when the game appears and cleared only when a running instance
            // reports it missing. For example, if MuMu is closed, Running is false and a stored
            // done flag survives.
            if (state.Game && !wasInstalled)
                SetupState.MarkDone(4);
            else if (!state.Game && wasInstalled && state.Running)
                SetupState.Clear(4);

            if (report)
                MainWindow.LogToWindow?.Invoke(
                    "Game client: state refreshed. " + state.SummaryText());

            StateChanged?.Invoke();
        }

        // Row order: APK patched / MuMu instance / Bloatware / Game package
        private void ApplyRows(ClientState state)
        {
            ApplyRow(_rows[0],
                state.Apk != null ? "Present" : "Not built",
                state.Apk ?? "Step 3 builds it (tools), or drop it in apk\\out",
                state.Apk != null ? CheckStatus.Ok : CheckStatus.Error);

            string instValue;
            string instDetail;
            // Only the three named states get their own text; every other value falls through to
            // "Not reachable".
            switch (state.Device)
            {
                case Adb.DeviceState.Device:
                    instValue = "Running";
                    instDetail = "serial 127.0.0.1:7555";
                    break;
                case Adb.DeviceState.Offline:
                    instValue = "Offline";
                    instDetail = "the instance answers but is not ready: wait or restart MuMu";
                    break;
                case Adb.DeviceState.Unauthorized:
                    instValue = "Unauthorized";
                    instDetail = "confirm the debugging prompt inside MuMu";
                    break;
                default:
                    instValue = "Not reachable";
                    instDetail = "adb connect 127.0.0.1:7555 finds no device";
                    break;
            }
            // Ok when the instance runs, Error when adb itself is missing, and Warn otherwise, for
            // example an Offline or Unauthorized device.
            ApplyRow(_rows[1], instValue, instDetail,
                state.Running ? CheckStatus.Ok : (state.Adb == null ? CheckStatus.Error : CheckStatus.Warn));

            // Without a running instance, this row is Info "Not checked" rather than an error,
            // because DetectAsync never queried the packages.
            ApplyRow(_rows[2],
                state.Running ? (state.Debloat ? "Removed" : "Active") : "Not checked",
                state.Running
                    ? (state.Debloat
                        ? "com.mumu.store and friends are not active"
                        : "the install removes the NetEase/MuMu packs")
                    : "checked on a running instance",
                !state.Running ? CheckStatus.Info : (state.Debloat ? CheckStatus.Ok : CheckStatus.Warn));

            // Same rule as the bloatware row: the game package is judged only on a running
            // instance.
            ApplyRow(_rows[3],
                state.Running ? (state.Game ? "Installed" : "Not installed") : "Not checked",
                state.Running
                    ? (state.Game ? "com.square_enix.android_googleplay.nierspww" : "the install pushes the APK to MuMu")
                    : "needs a reachable instance",
                !state.Running ? CheckStatus.Info : (state.Game ? CheckStatus.Ok : CheckStatus.Warn));
        }

        private static void ApplyRow(CheckRow row, string value, string detail, CheckStatus status)
        {
            row.SetResult(new CheckResult(row.Title, value, detail, status));
        }

        /// <summary>
        /// This is async void because it handles an event, so every failure is caught inside the
        /// busy run. The second delegate also raises StateChanged for the host.
        /// </summary>
        private async void OnInstallRequested()
        {
            if (_gate.IsBusy) return;
            await _gate.RunBusyAsync(async ct =>
                {
                    PipelineLog.Begin();
                    StateChanged?.Invoke();
                    Actions.SetBusy(true);
                    // Manual refresh is disabled for the whole install and turned back on in the
                    // finally block.
                    Actions.SecondaryButtonEnabled = false;
                    try
                    {
                        await InstallPipelineAsync(Actions.Report, ct);
                    }
                    catch (ReinstallDeclinedException)
                    {
                        MainWindow.LogToWindow?.Invoke("Game client: reinstall declined. Turn on root in MuMu to keep the client data.");
                        Actions.Activity = "Install stopped: the client needs a reinstall. Turn on root to keep its data.";
                    }
                    catch (OperationCanceledException)
                    {
                        MainWindow.LogToWindow?.Invoke("Game client: operation cancelled.");
                        Actions.Activity = "Cancelled - whatever was downloaded stays in place.";
                    }
                    catch (Exception ex)
                    {
                        MainWindow.LogToWindow?.Invoke(
                            "Game client: install failed - " + Failure.Describe(ex));
                        Actions.Activity = "Install failed - see the log strip for details.";
                    }
                    finally
                    {
                        Actions.SetBusy(false);
                        Actions.SecondaryButtonEnabled = true;
                        // The forced refresh gets past the gate's refusal. Its errors are ignored
                        // so the finally block always completes.
                        try { await RefreshStateAsync(false, force: true); } catch { }
                    }
                },
                () => StateChanged?.Invoke());
        }

        private async Task InstallPipelineAsync(Downloader.ReportDelegate report, CancellationToken ct)
        {
            // Steps report -1 as their progress until the final message reports 100.
            report(-1, "Client: preparing the patched APK");

            string muMuDir = Emulator.FindMuMuDir();
            string adb = Adb.FindAdbExe(muMuDir, GameFiles.Root);
            string apk = GameFiles.GetClientApkPath();
            if (apk == null)
            {
                // Missing APK: build it on the spot
                if (!await GameInstall.GetClientApk(report, ct))
                    throw new Exception("Patched APK not available");
                apk = GameFiles.GetClientApkPath();
                if (apk == null)
                    throw new Exception("Patched APK not available");
            }
            else
            {
                report(-1, "Patched APK already present: " + Path.GetFileName(apk));
            }

            // adb is resolved only after the emulator is confirmed reachable, and it is checked
            // for null before any adb call.
            if (!await Adb.EnsureEmulatorRunningAsync(muMuDir, GameFiles.Root, report, ct))
                throw new Exception("MuMu instance not reachable via ADB");
            adb = Adb.FindAdbExe(muMuDir, GameFiles.Root);
            if (adb == null)
                throw new Exception("adb.exe not found in the MuMu folders");

            if (await Adb.DebloatAppliedAsync(adb, restoreDropIns: true, ct))
                report(-1, "Debloat already applied (com.mumu.store is gone)");
            else
            {
                report(-1, "Removing the NetEase/MuMu bloatware (reversible)...");
                // A partial debloat is logged but does not stop the install.
                if (!await Adb.ApplyDebloatAsync(adb, report, ct))
                    report(-1, "Some NetEase/MuMu packages are still active: the client install continues.");
            }

            var installed = await Adb.InstallApkAsync(adb, apk, report, ct);
            // On a signature mismatch, each reinstall outcome is handled in turn. NeedsRoot asks
            // the user, keeps a safety copy and reinstalls fresh; NeedsClaim prints claim
            // instructions; Orphaned and any other outcome that is not Done throw. A successful
            // path then counts as Ok.
            if (installed == Adb.InstallOutcome.SignatureMismatch)
            {
                // The client was signed with an older key: a package update is refused.
                report(-1, "The installed client was signed with an older key: reinstalling it around its data");
                var reinstall = await Adb.ReinstallKeepingDataAsync(adb, apk, report, ct);
                if (reinstall == Adb.ReinstallOutcome.NeedsRoot)
                {
                    report(-1, "Root is off in MuMu: the client can be reinstalled, but not around its data.");
                    // A declined dialog throws its own exception type, which OnInstallRequested
                    // reports as a decline and not as a failure.
                    if (!await ConfirmReinstallWithoutDataAsync())
                        throw new ReinstallDeclinedException();
                    report(-1, "Keeping a copy of the save before the reinstall");
                    var copy = SaveData.SafetyCopy("pre-reinstall", report);
                    // An empty Game path from the safety copy means no local database was copied.
                    report(-1, copy.Game.Length > 0
                        ? "Save: copy written to " + copy.Game
                        : "Save: no local database to copy");
                    if (!await Adb.ReinstallFreshAsync(adb, apk, report, ct))
                        throw new Exception("Client reinstall failed");
                    // Marking the outcome Done lets the checks below treat the fresh reinstall as
                    // success.
                    reinstall = Adb.ReinstallOutcome.Done;
                    string player = SaveData.Current().Player;
                    if (!string.IsNullOrEmpty(player))
                    {
                        report(-1, "The game starts a new account: launch it once, then claim the previous one:");
                        report(-1, "server\\bin\\claim-account.exe -name \"" + player + "\" -db server\\db\\game.db");
                    }
                    else
                        report(-1, "The game starts a new account; the save on the server is unchanged.");
                }
                if (reinstall == Adb.ReinstallOutcome.NeedsClaim)
                {
                    string player = SaveData.Current().Player;
                    report(-1, "The client is installed, but its identity file was not found. Launch the game once, then claim the account:");
                    report(-1, "server\\bin\\claim-account.exe -name \"" + (string.IsNullOrEmpty(player) ? "<name>" : player) + "\" -db server\\db\\game.db");
                    // The package is in place in this case; only the account claim is left to the
                    // user, so it also counts as Done.
                    reinstall = Adb.ReinstallOutcome.Done;
                }
                if (reinstall == Adb.ReinstallOutcome.Orphaned)
                    throw new Exception("The client data is still in /data/local/tmp/cage-client-data: nothing was deleted, inspect the folder before trying again.");
                if (reinstall != Adb.ReinstallOutcome.Done)
                    throw new Exception("The client could not be reinstalled");
                // Once the reinstall succeeds, the mismatch is treated as a normal successful
                // install for the checks that follow.
                installed = Adb.InstallOutcome.Ok;
            }

            if (installed != Adb.InstallOutcome.Ok)
                throw new Exception("Client installation not confirmed on MuMu");

            // The install outcome alone is not trusted: the package is queried again, and step 4
            // is marked done only after that confirmation.
            if (!await Adb.GameInstalledAsync(adb, syncDropIns: true, ct))
                throw new Exception("Client installation not confirmed on MuMu");

            report(100, "Client installed: the launch check happens in step 6");
            SetupState.MarkDone(4);
        }

        /// <summary>
        /// A distinct type, so the catch in OnInstallRequested can tell a user's decline apart from
        /// a real failure.
        /// </summary>
        private sealed class ReinstallDeclinedException : Exception
        {
            public ReinstallDeclinedException() : base("Reinstall declined") { }
        }

        /// <summary>
        /// Returns true only for the Reinstall button; Cancel or closing the dialog returns false.
        /// XamlRoot ties the dialog to this page's window, and the theme is applied before it is
        /// shown.
        /// </summary>
        private async Task<bool> ConfirmReinstallWithoutDataAsync()
        {
            var dialog = new ContentDialog
            {
                Title = "Reinstall the client",
                PrimaryButtonText = "Reinstall",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                    Text =
                        "The installed client was signed with an older key, so it cannot be updated in place." +
                        Environment.NewLine + Environment.NewLine +
                        "Root is off in MuMu, so its data cannot be kept: the account identity and " +
                        "the downloaded files (about 14 GB, which the game downloads again) go with the package." +
                        Environment.NewLine + Environment.NewLine +
                        "Your save is not affected. It is the server database on this PC and a copy is written " +
                        "before the reinstall. The game then starts a new account; the previous one is claimed " +
                        "for this PC." +
                        Environment.NewLine + Environment.NewLine +
                        "To keep the identity and the downloads, cancel, turn on root " +
                        "(menu > Settings > Other > Root permission) and press Install again."
                }
            };
            Theme.StyleDialog(dialog);
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
    }
}
