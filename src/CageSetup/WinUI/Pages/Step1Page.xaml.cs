/*
 * Builds six status rows from the parallel title and icon arrays and exposes them in that order,
 * so callers can fill them from a results list by position. ApplyResults paints each row from the
 * matching result and then sets the action buttons on the administrator and folder rows. Choosing
 * a folder updates the game files root and raises RecheckRequested, so the host reruns the checks.
 * The fix action on the administrator row relaunches the executable elevated and exits this
 * instance.
 */
using CageSetup.WinUI.Controls;
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CageSetup.WinUI.Pages;

public partial class Step1Page : Page
{
    /// <summary>
    /// Order matters: ApplyResults and the constructor address rows by index, so row 1 must stay
    /// Administrator and row 5 the folder row that carries Choose folder.
    /// </summary>
    static readonly string[] RowTitles = { "Windows", "Administrator", "Virtualization", "Hypervisor", "Free space", "Game folder" };

    /// <summary>
    /// Parallel to RowTitles: the constructor reads both with the same index, so the two arrays
    /// must keep the same length and order.
    /// </summary>
    static readonly CheckIconKind[] RowIcons =
    {
        CheckIconKind.Pc,
        CheckIconKind.Shield,
        CheckIconKind.Chip,
        CheckIconKind.Layers,
        CheckIconKind.Disk,
        CheckIconKind.Folder
    };

    /// <summary>
    /// Same order as RowTitles, so any results list given to ApplyResults must use that order too.
    /// </summary>
    public IReadOnlyList<CheckRow> Rows { get; }

    /// <summary>
    /// Raised only after a new folder was stored; the page never reruns the checks itself.
    /// </summary>
    public event Action RecheckRequested;

    public Step1Page()
    {
        this.InitializeComponent();

        var rows = new List<CheckRow>();
        for (int i = 0; i < RowTitles.Length; i++)
        {
            var row = new CheckRow { Title = RowTitles[i], Icon = RowIcons[i] };
            row.SetPending();
            Grid.SetRow(row, i);
            RowsHost.Children.Add(row);
            rows.Add(row);
        }
        Rows = rows;

        rows[1].ActionRequested += RestartElevated;
        rows[5].ActionRequested += ChooseFolder;
    }

    public void SetPendingAll()
    {
        foreach (var row in Rows)
        {
            row.HideAction();
            row.SetPending();
        }
    }

    /// <summary>
    /// Results are matched by position: extras are ignored and missing ones leave rows pending. For
    /// example, four results leave rows 4 and 5 pending, yet row 5 still gets Choose folder.
    /// </summary>
    public void ApplyResults(List<CheckResult> results)
    {
        for (int i = 0; i < Rows.Count; i++)
        {
            if (i < results.Count)
                Rows[i].SetResult(results[i]);
            else
            {
                Rows[i].HideAction();
                Rows[i].SetPending();
            }
        }
        if (Rows[1].Status == CheckStatus.Ok)
            Rows[1].HideAction();
        else
            Rows[1].ShowAction("Fix");
        Rows[5].ShowAction("Choose folder");
    }

    async void ChooseFolder()
    {
        try
        {
            var hwnd = App.Shell is null ? IntPtr.Zero : WinRT.Interop.WindowNative.GetWindowHandle(App.Shell);
            var chosen = NativePicker.PickFolder(hwnd, GameFiles.DataRoot, "Choose the game files folder");
            // A cancelled picker yields an empty or blank path, which leaves the root unchanged
            // and raises no recheck.
            if (string.IsNullOrWhiteSpace(chosen))
            {
                MainWindow.LogToWindow?.Invoke("Folder picker: nothing was chosen.");
                return;
            }
            GameFiles.SetRoot(chosen);
            MainWindow.LogToWindow?.Invoke("Game files folder: " + chosen);
            RecheckRequested?.Invoke();
        }
        catch (Exception ex)
        {
            MainWindow.LogToWindow?.Invoke("Folder selection failed: " + PickerFailure.Explain(ex, "folder"));
        }
    }

    void RestartElevated()
    {
        try
        {
            string exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                MainWindow.LogToWindow?.Invoke("Restart as administrator: executable path unknown.");
                return;
            }
            // The runas verb asks the shell for elevation; if the prompt is refused, Process.Start
            // throws and the catch below keeps this instance running.
            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas" });
            // Exit runs only after the elevated copy was started.
            Application.Current.Exit();
        }
        catch (Exception ex)
        {
            MainWindow.LogToWindow?.Invoke("Restart as administrator cancelled: " + Failure.Describe(ex));
        }
    }
}
