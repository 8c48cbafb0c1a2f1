namespace CageSetup.WinUI.Core;

// Sizes the first window to what the screen it opens on can actually hold.
public static class WindowLayout
{
    // Design size, in logical pixels; the window scales by its monitor's DPI on top of this.
    public const int DefaultWidthDip = 1120;
    public const int DefaultHeightDip = 760;

    // Pure arithmetic so it is testable: the work area and the chosen size, all in device pixels.
    public static (int Width, int Height, int X, int Y) Fit(int desiredWidth, int desiredHeight,
                                                           int workX, int workY, int workWidth, int workHeight, int margin)
    {
        // A negative margin is treated as zero.
        margin = Math.Max(0, margin);
        // Never below 1, so a margin wider than the work area still yields a 1-pixel size instead
        // of zero or negative.
        int usableWidth = Math.Max(1, workWidth - margin * 2);
        int usableHeight = Math.Max(1, workHeight - margin * 2);
        int width = Math.Clamp(desiredWidth, 1, usableWidth);
        int height = Math.Clamp(desiredHeight, 1, usableHeight);
        // Centred on the full work area, not the margin-reduced one; e.g. width 1000 in 1920 gives
        // x = workX + 460.
        int x = workX + Math.Max(0, (workWidth - width) / 2);
        int y = workY + Math.Max(0, (workHeight - height) / 2);
        return (width, height, x, y);
    }
}
