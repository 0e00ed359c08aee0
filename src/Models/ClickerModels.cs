/*
 * Holds the settings and message types for a mouse-clicking tool. The enums choose the button, the
 * number of clicks, click versus hold, where clicks land, how a run binds to a window, a pixel
 * colour condition and a follow-up action. A mutable profile stores all of these as flat settable
 * properties with defaults. Interval turns the profile's time fields into one value, and Clone
 * gives an independent copy with a fresh point list. Small immutable records carry per-click
 * instructions, a window description and progress snapshots between components.
 */
using System.ComponentModel;

namespace FreeAutoClicker.App.Models;

public enum MouseButtonKind
{
    /// <summary>
    /// Each member has an explicit value, so its number stays the same if members are reordered or
    /// new ones are inserted.
    /// </summary>
    Left = 0,
    Right = 1,
    Middle = 2
}

public enum ClickKind
{
    Single = 0,
    Double = 1,
    Triple = 2
}

public enum MouseActionKind
{
    Click = 0,
    PressAndHold = 1
}

public enum LocationMode
{
    PlainClick = 0,
    FixedPoint = 1,
    CurrentPositionOnStart = 2,
    Sequence = 3
}

public enum TargetBindingKind
{
    Desktop = 0,
    WindowRelative = 1
}

public enum PixelConditionKind
{
    RgbMatch = 0,
    RgbMismatch = 1
}

public enum PostActionKind
{
    None = 0,
    HideMainWindow = 1,
    StartAnotherProfile = 2,
    Text = 3,
    KeyChord = 4
}

public sealed class ClickerProfile
{
    /// <summary>
    /// New instances start at 2, the same value as CurrentSchemaVersion below.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;

    public string Name { get; set; } = "Default";

    public bool IsBuiltInDefault { get; set; }

    public int Hours { get; set; }

    public int Minutes { get; set; }

    public int Seconds { get; set; }

    /// <summary>
    /// With the hour, minute and second fields at zero, this default gives a 100 ms interval.
    /// </summary>
    public int Milliseconds { get; set; } = 100;

    public MouseButtonKind MouseButton { get; set; } = MouseButtonKind.Left;

    public ClickKind ClickKind { get; set; } = ClickKind.Single;

    public MouseActionKind MouseAction { get; set; } = MouseActionKind.Click;

    /// <summary>
    /// Used when MouseAction is PressAndHold; ClickExecution repeats the same 500 default so both agree.
    /// </summary>
    public int HoldMilliseconds { get; set; } = 500;

    public bool RepeatUntilStopped { get; set; } = true;

    /// <summary>
    /// This count is separate from RepeatUntilStopped, so it keeps its value while that flag is on.
    /// </summary>
    public int RepeatCount { get; set; } = 100;

    public LocationMode LocationMode { get; set; } = LocationMode.FixedPoint;

    public int FixedX { get; set; }

    public int FixedY { get; set; }

    /// <summary>
    /// FixedX and FixedY default to 0, which is itself a real screen coordinate, so only this flag
    /// records whether a point was actually captured.
    /// </summary>
    public bool FixedPointCaptured { get; set; }

    public int StartDelaySeconds { get; set; } = 3;

    public bool MinimizeOnStart { get; set; } = true;

    public bool MinimizeToTray { get; set; } = true;

    public bool RestoreCursorAfterRun { get; set; } = true;

    public bool TimingVarianceEnabled { get; set; }

    public int TimingVariancePercent { get; set; } = 10;

    public bool PositionVarianceEnabled { get; set; }

    public int PositionVariancePixels { get; set; } = 2;

    public bool SafetyRuntimeEnabled { get; set; } = true;

    public int SafetyRuntimeMinutes { get; set; } = 30;

    public bool SafetyClickLimitEnabled { get; set; } = true;

    public int SafetyClickLimit { get; set; } = 100_000;

    public string StartStopHotkey { get; set; } = "F6";

    public string CaptureHotkey { get; set; } = "F7";

    public string EmergencyHotkey { get; set; } = "F8";

    public TargetBindingKind TargetBinding { get; set; } = TargetBindingKind.Desktop;

    public string TargetProcessName { get; set; } = string.Empty;

    public string TargetWindowTitle { get; set; } = string.Empty;

    public bool PixelConditionEnabled { get; set; }

    public PixelConditionKind PixelCondition { get; set; } = PixelConditionKind.RgbMatch;

    public int PixelX { get; set; }

    public int PixelY { get; set; }

    public string PixelColorHex { get; set; } = "#FFFFFF";

    public int PixelTolerance { get; set; } = 10;

    public int PixelTimeoutSeconds { get; set; } = 30;

    public PostActionKind PostAction { get; set; } = PostActionKind.None;

    public string PostActionValue { get; set; } = string.Empty;

    public int PostActionDelayMilliseconds { get; set; } = 50;

    public bool ScheduledStartEnabled { get; set; }

    public int ScheduledStartHour { get; set; }

    public int ScheduledStartMinute { get; set; }

    public List<ClickPoint> Points { get; set; } = new();

    /// <summary>
    /// The TimeSpan constructor carries oversized parts over rather than rejecting them. For
    /// example, Minutes 90, Seconds 5 and Milliseconds 100 give 01:30:05.100. A total beyond the
    /// TimeSpan range throws ArgumentOutOfRangeException.
    /// </summary>
    public TimeSpan Interval => new TimeSpan(Hours, Minutes, Seconds) + TimeSpan.FromMilliseconds(Milliseconds);

    /// <summary>
    /// A const is not an instance property, so it stays fixed for every profile, whatever
    /// SchemaVersion a loaded profile carries.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Copies every property by hand, so any property added to the class must also be added here or
    /// the copy falls back to that property's default. Strings are shared, which is harmless
    /// because they are immutable. Points gets a new list of ClickPoint.Clone results, so adding or
    /// removing points on the copy leaves the original list untouched.
    /// </summary>
    public ClickerProfile Clone()
    {
        return new ClickerProfile
        {
            SchemaVersion = SchemaVersion,
            Name = Name,
            IsBuiltInDefault = IsBuiltInDefault,
            Hours = Hours,
            Minutes = Minutes,
            Seconds = Seconds,
            Milliseconds = Milliseconds,
            MouseButton = MouseButton,
            ClickKind = ClickKind,
            MouseAction = MouseAction,
            HoldMilliseconds = HoldMilliseconds,
            RepeatUntilStopped = RepeatUntilStopped,
            RepeatCount = RepeatCount,
            LocationMode = LocationMode,
            FixedX = FixedX,
            FixedY = FixedY,
            FixedPointCaptured = FixedPointCaptured,
            StartDelaySeconds = StartDelaySeconds,
            MinimizeOnStart = MinimizeOnStart,
            MinimizeToTray = MinimizeToTray,
            RestoreCursorAfterRun = RestoreCursorAfterRun,
            TimingVarianceEnabled = TimingVarianceEnabled,
            TimingVariancePercent = TimingVariancePercent,
            PositionVarianceEnabled = PositionVarianceEnabled,
            PositionVariancePixels = PositionVariancePixels,
            SafetyRuntimeEnabled = SafetyRuntimeEnabled,
            SafetyRuntimeMinutes = SafetyRuntimeMinutes,
            SafetyClickLimitEnabled = SafetyClickLimitEnabled,
            SafetyClickLimit = SafetyClickLimit,
            StartStopHotkey = StartStopHotkey,
            CaptureHotkey = CaptureHotkey,
            EmergencyHotkey = EmergencyHotkey,
            TargetBinding = TargetBinding,
            TargetProcessName = TargetProcessName,
            TargetWindowTitle = TargetWindowTitle,
            PixelConditionEnabled = PixelConditionEnabled,
            PixelCondition = PixelCondition,
            PixelX = PixelX,
            PixelY = PixelY,
            PixelColorHex = PixelColorHex,
            PixelTolerance = PixelTolerance,
            PixelTimeoutSeconds = PixelTimeoutSeconds,
            PostAction = PostAction,
            PostActionValue = PostActionValue,
            PostActionDelayMilliseconds = PostActionDelayMilliseconds,
            ScheduledStartEnabled = ScheduledStartEnabled,
            ScheduledStartHour = ScheduledStartHour,
            ScheduledStartMinute = ScheduledStartMinute,
            Points = Points.Select(point => point.Clone()).ToList()
        };
    }
}

/// <summary>
/// Overriding ToString makes controls that display items through ToString show DisplayName instead
/// of the record's generated member dump.
/// </summary>
public sealed record LanguageOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}

/// <summary>
/// Shows only Name when listed, while VirtualKey travels with the option for the code that
/// registers the key.
/// </summary>
public sealed record HotkeyOption(string Name, uint VirtualKey)
{
    public override string ToString() => Name;
}

/// <summary>
/// Describes one click or hold to perform. Being a record, two instances are equal when every
/// member matches. The two trailing parameters are optional, so callers that only click can leave
/// them out.
/// </summary>
public sealed record ClickExecution(
    int? X,
    int? Y,
    MouseButtonKind Button,
    ClickKind Kind,
    int PositionVariancePixels,
    MouseActionKind Action = MouseActionKind.Click,
    int HoldMilliseconds = 500);

public sealed record WindowTarget(
    string ProcessName,
    string WindowTitle,
    int ClientWidth,
    int ClientHeight);

/// <summary>
/// Progress snapshot with both an action count and a physical click count as 64-bit values.
/// NextClickIn is nullable, and PointId defaults to null when no point is given.
/// </summary>
public sealed record EngineProgress(
    long ActionCount,
    long PhysicalClickCount,
    TimeSpan Elapsed,
    TimeSpan? NextClickIn,
    Guid? PointId = null);
