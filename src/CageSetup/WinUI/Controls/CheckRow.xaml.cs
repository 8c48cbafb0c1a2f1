/*
 * Displays one check as an icon, a title, a detail line and a coloured status pill, plus an
 * optional action button that raises ActionRequested. SetResult fills the row from a CheckResult,
 * and SetPending resets it to the unchecked state. Both end in ApplyStatus, which restyles the
 * pill and replays its fade-and-pop animation.
 */
using CageSetup.WinUI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace CageSetup.WinUI.Controls;

public partial class CheckRow : UserControl
{
    /// <summary>
    /// Starts at the enum's default value. GlyphFor turns it into the displayed glyph.
    /// </summary>
    private CheckIconKind _icon;
    private string _title = string.Empty;
    /// <summary>
    /// This is the same text that SetPending restores.
    /// </summary>
    private string _detail = "Not checked yet";
    private CheckStatus _status = CheckStatus.Unknown;

    /// <summary>
    /// The constructor copies the initial field values into the text elements. It does not call
    /// ApplyStatus, so the pill keeps its XAML styling until SetResult or SetPending runs.
    /// </summary>
    public CheckRow()
    {
        InitializeComponent();
        IconGlyph.Glyph = GlyphFor(_icon);
        TitleText.Text = _title;
        DetailText.Text = _detail;
    }

    public string Title
    {
        get => _title;
        set
        {
            _title = value;
            TitleText.Text = value;
        }
    }

    public CheckIconKind Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            IconGlyph.Glyph = GlyphFor(value);
        }
    }

    /// <summary>
    /// Read-only. Only SetResult and SetPending change it.
    /// </summary>
    public CheckStatus Status => _status;

    public event Action? ActionRequested;

    /// <summary>Shows the row's action button with the given text.</summary>
    public void ShowAction(string text)
    {
        ActionButton.Content = text;
        ActionButton.Visibility = Visibility.Visible;
    }

    public void HideAction() => ActionButton.Visibility = Visibility.Collapsed;

    private void ActionButton_Click(object sender, RoutedEventArgs e) => ActionRequested?.Invoke();

    /// <summary>
    /// Replaces the title as well. The detail joins Value and Detail, so Value "16 GB" with Detail
    /// "enough" becomes "16 GB · enough".
    /// </summary>
    public void SetResult(CheckResult result)
    {
        _title = result.Title;
        TitleText.Text = result.Title;
        _detail = result.Value + " · " + result.Detail;
        DetailText.Text = _detail;
        _status = result.Status;
        ApplyStatus();
    }

    /// <summary>
    /// The title is kept; only the detail and status are reset.
    /// </summary>
    public void SetPending()
    {
        _detail = "Not checked yet";
        DetailText.Text = _detail;
        _status = CheckStatus.Unknown;
        ApplyStatus();
    }

    /// <summary>
    /// Any status without its own case, including Unknown, falls through to the pending brushes and
    /// the "PENDING" label.
    /// </summary>
    private void ApplyStatus()
    {
        var (soft, strong, label) = _status switch
        {
            CheckStatus.Ok             => (Theme.Brush("CageOkSoftBrush"),      Theme.Brush("CageOkBrush"),      "OK"),
            CheckStatus.Warn           => (Theme.Brush("CageWarnSoftBrush"),    Theme.Brush("CageWarnBrush"),    "CHECK"),
            CheckStatus.Error          => (Theme.Brush("CageErrorSoftBrush"),   Theme.Brush("CageErrorBrush"),   "ERROR"),
            CheckStatus.NotApplicable  => (Theme.Brush("CagePendingSoftBrush"), Theme.Brush("CagePendingBrush"), "N/A"),
            _                          => (Theme.Brush("CagePendingSoftBrush"), Theme.Brush("CagePendingBrush"), "PENDING"),
        };

        Pill.Background = soft;
        PillText.Foreground = strong;
        PillText.Text = label;

        // A new storyboard is built on each call. Because every animation starts from an explicit
        // From value, the pill visibly replays on every status change, even when the status is
        // unchanged.
        var sb = new Storyboard();

        // Fade-in: opacity 0 → 1 over 180 ms, smooth deceleration.
        var fade = new DoubleAnimation
        {
            From = 0.0,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(fade, Pill);
        Storyboard.SetTargetProperty(fade, "(UIElement.Opacity)");
        sb.Children.Add(fade);

        // Pop: scale 0.88 → 1.0 with a back-ease bounce (spring feel).
        foreach (var prop in new[]
        {
            "(UIElement.RenderTransform).(ScaleTransform.ScaleX)",
            "(UIElement.RenderTransform).(ScaleTransform.ScaleY)",
        })
        {
            // At 220 ms the pop outlasts the 180 ms fade, so the bounce settles after the pill is
            // fully opaque.
            var pop = new DoubleAnimation
            {
                From = 0.88,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 },
            };
            Storyboard.SetTarget(pop, Pill);
            Storyboard.SetTargetProperty(pop, prop);
            sb.Children.Add(pop);
        }

        sb.Begin();
    }

    /// <summary>
    /// Maps each icon kind to a glyph character. Any kind not listed gets the final fallback glyph.
    /// </summary>
    private static string GlyphFor(CheckIconKind kind) => kind switch
    {
        CheckIconKind.Pc => "\uE7F4",
        CheckIconKind.Shield => "\uEA18",
        CheckIconKind.Chip => "\uE950",
        CheckIconKind.Layers => "\uEB91",
        CheckIconKind.Disk => "\uE75A",
        CheckIconKind.Folder => "\uE8B7",
        CheckIconKind.Android => "\uE964",
        CheckIconKind.Installer => "\uE9F9",
        _ => "\uE713",
    };
}
