namespace FreeAutoClicker.App.Services;

/// <summary>
/// Why a run ended; the history keeps the value, so members keep their numbers.
/// </summary>
public enum EngineStopReason
{
    User = 0,
    Completed = 1,
    Emergency = 2,
    SafetyRuntime = 3,
    SafetyClickLimit = 4,
    ConditionTimeout = 5,
    InputFailure = 6
}

/// <summary>
/// Raised once per run; Error is set only when the reason is InputFailure.
/// </summary>
public sealed record EngineStopped(
    EngineStopReason Reason,
    long ActionCount,
    long PhysicalClickCount,
    TimeSpan Elapsed,
    Exception? Error);
