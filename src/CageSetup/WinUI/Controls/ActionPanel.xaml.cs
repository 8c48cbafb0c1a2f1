/*
 * Hosts a primary action button with Cancel, secondary and tertiary buttons, a busy ring, a
 * progress bar and status text, and raises one event per button click. SetBusy switches between
 * idle and busy: going busy saves the three buttons' enabled states and disables them, and going
 * idle restores those saved states. Report queues progress updates onto the control's dispatcher.
 * A run counter that SetBusy bumps on each change lets queued updates notice they belong to an
 * earlier busy period and drop themselves.
 */
using CageSetup.WinUI.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CageSetup.WinUI.Controls;

public partial class ActionPanel : UserControl
{
    /// <summary>
    /// Each event carries no arguments and is raised only by the matching button's click handler at
    /// the end of the class.
    /// </summary>
    public event Action? ActionRequested;
    public event Action? CancelRequested;
    public event Action? SecondaryRequested;
    public event Action? TertiaryRequested;

    /// <summary>
    /// Incremented on every idle/busy transition, so it changes both when work starts and when it
    /// ends. Report compares against it to discard stale updates.
    /// </summary>
    private int _run;
    /// <summary>
    /// Holds the allowCancel value from the latest SetBusy(true) call. It starts true.
    /// </summary>
    private bool _cancellable = true;
    public bool IsBusy { get; private set; }

    public ActionPanel()
    {
        InitializeComponent();
    }

    public string ActionLabel
    {
        get => ActionLabelText.Text;
        set => ActionLabelText.Text = value;
    }

    public string Activity
    {
        get => ActivityLabel.Text;
        set => ActivityLabel.Text = value;
    }

    /// <summary>
    /// Setting null or empty text also collapses the label, so it takes no space.
    /// </summary>
    public string Note
    {
        get => NoteLabel.Text;
        set
        {
            NoteLabel.Text = value;
            NoteLabel.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns empty when the button content is not a string. Setting an empty label hides the
    /// button.
    /// </summary>
    public string SecondaryLabel
    {
        get => SecondaryButton.Content as string ?? string.Empty;
        set { SecondaryButton.Content = value; SecondaryButton.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    public string TertiaryLabel
    {
        get => TertiaryButton.Content as string ?? string.Empty;
        set { TertiaryButton.Content = value; TertiaryButton.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    /// <summary>
    /// These setters write straight to the buttons. A value set while busy is overwritten by the
    /// snapshot that SetBusy(false) restores.
    /// </summary>
    public bool ActionButtonEnabled
    {
        get => ActionButton.IsEnabled;
        set => ActionButton.IsEnabled = value;
    }

    public bool SecondaryButtonEnabled
    {
        get => SecondaryButton.IsEnabled;
        set => SecondaryButton.IsEnabled = value;
    }

    public bool TertiaryButtonEnabled
    {
        get => TertiaryButton.IsEnabled;
        set => TertiaryButton.IsEnabled = value;
    }

    // Stable states so SetBusy calls don't clobber each other.
    private bool _actionEnabledBefore = true;
    private bool _secondaryEnabledBefore = true;
    private bool _tertiaryEnabledBefore = true;

    public void SetBusy(bool busy, bool allowCancel = true)
    {
        // A repeated SetBusy(true) leaves the run number alone, so reports issued earlier in the
        // same busy period still apply.
        if (busy != IsBusy)
            _run++;
        // The snapshot is taken only on the idle-to-busy edge. Taking it again while busy would
        // record the disabled states and leave the buttons disabled after going idle.
        if (busy && !IsBusy)
        {
            _actionEnabledBefore    = ActionButton.IsEnabled;
            _secondaryEnabledBefore = SecondaryButton.IsEnabled;
            _tertiaryEnabledBefore  = TertiaryButton.IsEnabled;
        }
        // Going idle keeps the last allowCancel flag because the value passed with busy=false is
        // ignored.
        _cancellable = busy ? allowCancel : _cancellable;
        IsBusy = busy;
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BusyRing.IsActive = busy;
        ActionButton.IsEnabled    = !busy && _actionEnabledBefore;
        SecondaryButton.IsEnabled = !busy && _secondaryEnabledBefore;
        TertiaryButton.IsEnabled  = !busy && _tertiaryEnabledBefore;
        // Only show Cancel while busy AND cancellable.
        CancelButton.Visibility = busy && _cancellable ? Visibility.Visible : Visibility.Collapsed;
        // Each entry into busy resets the bar to zero and indeterminate until a Report supplies a
        // percentage.
        if (busy)
        {
            // Busy always starts indeterminate.
            ProgressBar.IsIndeterminate = true;
            ProgressBar.Value = 0;
            ProgressBar.Visibility = Visibility.Visible;
        }
        else
        {
            ProgressBar.Visibility = Visibility.Collapsed;
            ProgressBar.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// A negative percent switches the bar back to indeterminate. Other values are clamped, so 150
    /// shows as 100. The message always replaces the Activity text.
    /// </summary>
    public void Report(double percent, string message)
    {
        // The run number is read when Report is called, not when the queued lambda runs. Example:
        // a report made in run 1 that executes after SetBusy(false) has raised the run to 2 sees 1
        // != 2 and does nothing.
        var run = _run;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Drops updates captured under an older run number or made while idle, so a late report
            // cannot reopen the bar or overwrite text after SetBusy(false).
            if (run != _run || !IsBusy)
                return;
            if (percent >= 0)
            {
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = Math.Clamp(percent, 0, 100);
            }
            else
            {
                ProgressBar.IsIndeterminate = true;
            }
            ActivityLabel.Text = message;
            // Forward to the shared pipeline log too.
            PipelineLog.Report(message);
        });
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e) => ActionRequested?.Invoke();
    private void CancelButton_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();
    private void SecondaryButton_Click(object sender, RoutedEventArgs e) => SecondaryRequested?.Invoke();
    private void TertiaryButton_Click(object sender, RoutedEventArgs e) => TertiaryRequested?.Invoke();
}
