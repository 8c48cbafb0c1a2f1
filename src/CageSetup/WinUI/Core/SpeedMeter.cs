using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CageSetup.WinUI.Core;

/// <summary>
/// Measures a download's speed: it keeps a sample per call on its own clock, measures over a window of
/// roughly 10 seconds and moves the shown speed toward each new reading at 0.35 a measurement, so a single
/// odd window cannot leap the display.
/// </summary>
internal sealed class SpeedMeter
{
    private const double Smoothing = 0.35;

    private readonly double _windowSeconds;
    private readonly Queue<(double Elapsed, long Bytes)> _samples = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _speed;

    /// <param name="windowSeconds">How many seconds of samples the measurement spans.</param>
    public SpeedMeter(double windowSeconds = 10)
    {
        _windowSeconds = windowSeconds;
    }

    /// <summary>Bytes per second. 0 until at least a second has been measured.</summary>
    public double Speed => _speed;

    /// <summary>(Re)starts the measurement at a known byte count.</summary>
    public void Reset(long bytes)
    {
        _samples.Clear();
        // The baseline sample sits at time 0 on the restarted clock.
        _samples.Enqueue((0, bytes));
        _speed = 0;
        _clock.Restart();
    }

    /// <summary>Records what the transfer has moved so far.</summary>
    public void Add(long bytes)
    {
        if (_samples.Count == 0)
        {
            Reset(bytes);
            return;
        }

        double now = _clock.Elapsed.TotalSeconds;
        _samples.Enqueue((now, bytes));

        // At least two samples are always kept, so the oldest one still gives a time span to
        // measure over.
        while (_samples.Count > 2 && now - _samples.Peek().Elapsed > _windowSeconds)
        {
            _samples.Dequeue();
        }

        (double at, long then) = _samples.Peek();
        double seconds = now - at;
        // Under one second of span, the shown speed stays as it was.
        if (seconds < 1)
        {
            return;
        }

        // A byte count that goes backwards reads as 0 rather than a negative speed.
        long moved = Math.Max(0, bytes - then);
        double raw = moved / seconds;
        // The first reading is taken as is. After that, with a speed of 1000 and a reading of
        // 2000: 1000*0.65 + 2000*0.35 = 1350.
        _speed = _speed <= 0 ? raw : _speed * (1 - Smoothing) + raw * Smoothing;
    }
}
