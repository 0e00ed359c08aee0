/*
 * Turns polled mouse-button states into recorded click points. Each press adds a point and fixes
 * the previous point's dwell as the time since that previous press.
 */
using FreeAutoClicker.App.Models;

namespace FreeAutoClicker.App.Services;

/// <summary>
/// Owns one bounded point capture driven by observed button states, without
/// blocking between clicks.
/// </summary>
public sealed class ClickRecordingSession
{
    private readonly int _maximumPoints;
    private readonly List<ClickPoint> _points = [];
    private bool _wasPressed;
    private TimeSpan? _lastClickAt;

    public ClickRecordingSession(int maximumPoints = 10_000)
    {
        // The limit is clamped to the range 1 to 100,000 points.
        _maximumPoints = Math.Clamp(maximumPoints, 1, 100_000);
    }

    public IReadOnlyList<ClickPoint> Points => _points;
    public bool IsFull => _points.Count >= _maximumPoints;

    /// <summary>
    /// Only an up-to-down change adds a point, and _wasPressed updates first, so a held button
    /// yields one point. Example: presses at 1.0 s and 1.8 s give the first point a dwell of 800
    /// ms, clamped between the minimum and one hour, and the newest point keeps 250 ms. Once the
    /// session is full, presses are ignored and the last point's dwell stays as it was.
    /// </summary>
    public ClickPoint? Observe(bool pressed, int x, int y, TimeSpan elapsed)
    {
        var downEdge = pressed && !_wasPressed;
        _wasPressed = pressed;
        if (!downEdge || IsFull)
        {
            return null;
        }
        if (_lastClickAt is { } previous && _points.Count > 0)
        {
            _points[^1].DwellMilliseconds = (int)Math.Clamp(
                (elapsed - previous).TotalMilliseconds, ClickPoint.MinimumDwellMilliseconds, 3_600_000);
        }

        var point = new ClickPoint
        {
            Name = $"Recorded {_points.Count + 1}",
            X = x,
            Y = y,
            DwellMilliseconds = 250,
            Repeat = 1
        };
        _points.Add(point);
        _lastClickAt = elapsed;
        return point;
    }

    /// <summary>Returns a copy independent of later session state.</summary>
    public IReadOnlyList<ClickPoint> Snapshot() => _points.Select(point => point.Clone()).ToList();
}
