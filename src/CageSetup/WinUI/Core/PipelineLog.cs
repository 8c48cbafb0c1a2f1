using System;
using System.Text.RegularExpressions;

namespace CageSetup.WinUI.Core;

public static class PipelineLog
{
    /// <summary>
    /// Caps the tool log so an endlessly ticking build cannot grow it
    /// without bound.
    /// </summary>
    private const int MaxLines = 400;

    /// <summary>
    /// Clocks, elapsed times and percentages vary second to second, so a
    /// line carrying one is the same step reporting again and is held back
    /// for ten seconds; any different line restarts on the spot.
    /// </summary>
    private static readonly Regex Ticker = new(@"\d{1,2}:\d{2}", RegexOptions.Compiled);

    private static string _last = string.Empty;
    private static DateTime _lastTicker = DateTime.MinValue;
    /// <summary>
    /// Counts only lines that reached the window since the last Begin.
    /// </summary>
    private static int _lines;
    private static bool _capped;

    /// <summary>
    /// Starts a new pipeline's log: resets the repeat filter and the line cap.
    /// </summary>
    public static void Begin()
    {
        _last = string.Empty;
        _lastTicker = DateTime.MinValue;
        _lines = 0;
        _capped = false;
    }

    public static void Report(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Only a repeat of the immediately preceding message is dropped.
        if (message == _last)
        {
            return;
        }
        if (Ticker.IsMatch(message))
        {
            // The ten-second window is shared by all ticker lines, not kept per step. A ticker
            // line held back here also leaves _last unchanged.
            if ((DateTime.UtcNow - _lastTicker).TotalSeconds < 10)
            {
                return;
            }
            _lastTicker = DateTime.UtcNow;
        }

        _last = message;

        // Once 400 lines have been shown, exactly one notice follows, and everything after it is
        // dropped until the next Begin.
        if (_lines >= MaxLines)
        {
            if (_capped)
            {
                return;
            }
            _capped = true;
            MainWindow.LogToWindow?.Invoke("Pipeline: further output omitted; the tool log has the rest.");
            return;
        }

        _lines++;
        MainWindow.LogToWindow?.Invoke("Pipeline: " + message);
    }
}
