/*
 * Draws a row of thin rounded bars, six by default, one per equal star-width column of
 * SegmentsGrid. Build recreates every bar whenever Count changes and then paints them. Current and
 * Completed only repaint through Update, and only a Current change animates. The current bar gets
 * the current brush and grows to 7 pixels. Bars before Completed get the accent brush, and the
 * rest get the idle brush at 4 pixels.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace CageSetup.WinUI.Controls;

/// <summary>
/// Six-segment progress indicator. Completed segments fill with the accent brush, the current segment is
/// slightly taller, and the rest stay neutral. The strip animates toward an explicit current/completed state.
/// </summary>
public partial class StepStrip : UserControl
{
    private int _completed;
    private readonly List<Border> _segments = new();
    private int _count = 6;
    private int _current = 1;

    public StepStrip()
    {
        InitializeComponent();
        Build();
    }

    public int Count
    {
        get => _count;
        // Count is at least 1, and the other two values are clamped into the new range before
        // Build runs, e.g. Count 3 with Current 5 and Completed 6 gives Current 3 and Completed 3.
        set { _count = Math.Max(1, value); _current = Math.Clamp(_current, 1, _count); _completed = Math.Clamp(_completed, 0, _count); Build(); }
    }

    /// <summary>1-based current step.</summary>
    public int Current
    {
        get => _current;
        set { _current = Math.Clamp(value, 1, _count); Update(true); }
    }

    public int Completed
    {
        get => _completed;
        set { _completed = Math.Clamp(value, 0, _count); Update(false); }
    }

    private void Build()
    {
        _segments.Clear();
        SegmentsGrid.Children.Clear();
        SegmentsGrid.ColumnDefinitions.Clear();
        for (int i = 0; i < _count; i++)
        {
            SegmentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var segment = new Border
            {
                CornerRadius = new CornerRadius(2),
                Height = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Theme.Brush("CageStepIdleBrush"),
            };
            // Every bar except the last gets an 8-pixel right gap, so the strip ends flush with
            // its container.
            if (i < _count - 1) segment.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(segment, i);
            SegmentsGrid.Children.Add(segment);
            _segments.Add(segment);
        }
        Update(false);
    }

    private void Update(bool animate)
    {
        if (_segments.Count == 0) return;
        for (int i = 0; i < _segments.Count; i++)
        {
            bool isCurrent = i == _current - 1;
            bool isDone = i < _completed;
            // Current takes precedence over done: with Current 3 and Completed 5, the third bar
            // gets the current brush, and bars one, two, four and five get the accent brush.
            var brush = isCurrent
                ? Theme.Brush("CageStepCurrentBrush")
                : isDone ? Theme.Brush("CageAccentBrush") : Theme.Brush("CageStepIdleBrush");
            var segment = _segments[i];
            double currentHeight = segment.Height;
            double target = isCurrent ? 7 : 4;
            if (segment.Background != brush) segment.Background = brush;
            // Heights snap instead of animating for Completed changes, for Build, and for
            // differences under 0.1 pixels.
            if (animate && Math.Abs(currentHeight - target) > 0.1)
            {
                var storyboard = new Storyboard();
                var animation = new DoubleAnimation
                {
                    From = currentHeight,
                    To = target,
                    Duration = new Duration(TimeSpan.FromMilliseconds(240)),
                    EasingFunction = new CircleEase { EasingMode = EasingMode.EaseOut },
                    // Height is laid out, so WinUI runs this animation only when it is allowed to.
                    EnableDependentAnimation = true,
                };
                Storyboard.SetTarget(animation, segment);
                Storyboard.SetTargetProperty(animation, "Height");
                storyboard.Children.Add(animation);
                storyboard.Begin();
            }
            else
            {
                segment.Height = target;
            }
        }
    }
}
