/*
 * Runs a mouse-clicking loop on a background task, driven by a cloned copy of a profile.
 * StartAsync validates and snapshots the profile under _gate and hands it to RunAsync. RunAsync
 * does an optional scheduled wait and a start delay, then repeats actions: it checks the repeat
 * count, click limit and runtime limit, optionally waits for a pixel condition, sends the resolved
 * mouse action, runs an optional post action and waits a varied interval. Pause, Resume and Stop
 * share state with the worker through _gate, _resumeGate and two cancellation sources. Every run
 * ends by raising Stopped from RunAsync's finally block.
 */
using System.Diagnostics;
using FreeAutoClicker.App.Models;
using System.Threading.Tasks;

namespace FreeAutoClicker.App.Services;

public sealed class AutoClickEngine
{
    private readonly IMouseInputService _mouse;
    private readonly Random _random;
    /// <summary>
    /// When set, this replaces the profile's SafetyRuntimeMinutes, but only while
    /// SafetyRuntimeEnabled is true (see TryGetRemainingRuntime).
    /// </summary>
    private readonly TimeSpan? _testRuntimeLimit;
    /// <summary>
    /// Starts signaled. Pause resets it so WaitUntilResumed blocks the worker, and Resume, Stop,
    /// StartAsync and the run's cleanup set it again so no waiter stays blocked.
    /// </summary>
    private readonly ManualResetEventSlim _resumeGate = new(true);
    /// <summary>
    /// Guards IsRunning, IsPaused, the token sources and the active stopwatch fields against
    /// concurrent Start, Stop, Pause and Resume calls and the worker.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Pause cancels this source to cut short the delay segment in progress. Resume replaces it
    /// because a canceled source cannot be reset.
    /// </summary>
    private CancellationTokenSource? _pauseTransition;
    private readonly IAutomationService _automation;
    /// <summary>
    /// This is the current run's runtime stopwatch. Pause stops it, so the safety runtime limit
    /// counts only time spent not paused.
    /// </summary>
    private Stopwatch? _activeWatch;
    /// <summary>
    /// This stays false during the scheduled-start wait, so Resume does not start the runtime
    /// stopwatch before active work begins.
    /// </summary>
    private bool _activeWorkStarted;
    /// <summary>
    /// The stop reason is held as an int so it can be written with Volatile by the caller's thread
    /// and read by the worker after it sees cancellation.
    /// </summary>
    private int _requestedReasonValue;

    public AutoClickEngine(
        IMouseInputService mouse,
        Random? random = null,
        TimeSpan? testRuntimeLimit = null,
        IAutomationService? automation = null)
    {
        _mouse = mouse;
        _random = random ?? new Random();
        _testRuntimeLimit = testRuntimeLimit;
        _automation = automation ?? new AutomationService();
    }

    /// <summary>
    /// Set to true by StartAsync and cleared only in RunAsync's cleanup, both under _gate.
    /// </summary>
    public bool IsRunning { get; private set; }
    public bool IsPaused { get; private set; }
    public event EventHandler<EngineProgress>? Progress;
    public event EventHandler<EngineStopped>? Stopped;
    public event EventHandler<bool>? PauseChanged;

    /// <summary>
    /// Throws if a run is active or the profile fails Validate. The returned task completes when
    /// the run ends and does not fault, because errors are reported through Stopped.
    /// </summary>
    public Task StartAsync(ClickerProfile profile, CancellationToken externalToken = default)
    {
        ClickerProfile snapshot;
        CancellationToken token;
        lock (_gate)
        {
            if (IsRunning)
            {
                throw new UserFacingException("EngineAlreadyRunning");
            }

            Validate(profile);
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            _pauseTransition?.Dispose();
            _pauseTransition = new CancellationTokenSource();
            _resumeGate.Set();
            IsPaused = false;
            // Resets the reason to User, so a cancellation through externalToken alone reports
            // User rather than the reason left by a previous Stop.
            Volatile.Write(ref _requestedReasonValue, (int)EngineStopReason.User);
            IsRunning = true;
            // The run works on a clone, so edits to the caller's profile during the run do not
            // affect it.
            snapshot = profile.Clone();
            token = _cancellation.Token;
        }

        // Passing CancellationToken.None makes RunAsync start even if the token is already
        // canceled, so its cleanup still clears IsRunning and raises Stopped.
        return Task.Run(() => RunAsync(snapshot, token), CancellationToken.None);
    }

    /// <summary>
    /// The reason is written before cancellation so the worker reads it when it observes the
    /// canceled token. Setting the gate releases a paused worker. Calling this with no run active
    /// only records a reason, which the next StartAsync overwrites.
    /// </summary>
    public void Stop(EngineStopReason reason = EngineStopReason.User)
    {
        lock (_gate)
        {
            Volatile.Write(ref _requestedReasonValue, (int)reason);
            _resumeGate.Set();
            _pauseTransition?.Cancel();
            _cancellation?.Cancel();
        }
    }

    /// <summary>
    /// Returns false when no run is active or the run is already paused. The event is raised after
    /// the lock is released, so handlers never run while _gate is held.
    /// </summary>
    public bool Pause()
    {
        var changed = false;
        lock (_gate)
        {
            if (IsRunning && !IsPaused)
            {
                IsPaused = true;
                _activeWatch?.Stop();
                _resumeGate.Reset();
                // Ends the current delay segment right away. DelayAccuratelyAsync keeps only the
                // time elapsed so far and then blocks at the reset gate.
                _pauseTransition?.Cancel();
                changed = true;
            }
        }

        if (changed)
        {
            PauseChanged?.Invoke(this, true);
        }

        return changed;
    }

    public bool Resume()
    {
        var changed = false;
        lock (_gate)
        {
            if (IsRunning && IsPaused)
            {
                // The fresh source must exist before the gate opens. Otherwise the worker could
                // pick up the still-canceled token and have every delay segment cancel at once.
                _pauseTransition?.Dispose();
                _pauseTransition = new CancellationTokenSource();
                IsPaused = false;
                // During a scheduled wait the stopwatch stays stopped even after Resume. RunAsync
                // starts it once active work begins.
                if (_activeWorkStarted)
                {
                    _activeWatch?.Start();
                }
                _resumeGate.Set();
                changed = true;
            }
        }

        if (changed)
        {
            PauseChanged?.Invoke(this, false);
        }

        return changed;
    }

    /// <summary>
    /// Flips the pause state by calling Resume when paused and Pause otherwise.
    /// </summary>
    public bool TogglePause() => IsPaused ? Resume() : Pause();

    /// <summary>
    /// Throws UserFacingException with a message key for the first rule that fails, checked in
    /// order. For example, a 3 ms interval passes the positive check and fails with
    /// MinimumInterval. Enabled sequence points below the minimum dwell reuse the MinimumInterval
    /// key.
    /// </summary>
    public static void Validate(ClickerProfile profile)
    {
        if (profile.Interval <= TimeSpan.Zero)
        {
            throw new UserFacingException("IntervalPositive");
        }

        if (profile.Interval < TimeSpan.FromMilliseconds(5))
        {
            throw new UserFacingException("MinimumInterval");
        }

        if (!profile.RepeatUntilStopped && profile.RepeatCount < 1)
        {
            throw new UserFacingException("RepeatAtLeastOne");
        }

        if (profile.LocationMode == LocationMode.Sequence &&
            !profile.Points.Any(point => point.Enabled))
        {
            throw new UserFacingException("SequencePointRequired");
        }

        if (profile.LocationMode == LocationMode.Sequence &&
            profile.Points.Any(point => point.Enabled && point.DwellMilliseconds < ClickPoint.MinimumDwellMilliseconds))
        {
            throw new UserFacingException("MinimumInterval");
        }

        // Ranges are inclusive: 0 to 3600 seconds of start delay, and 0 to 50 for both timing
        // percent and position pixels.
        if (profile.StartDelaySeconds is < 0 or > 3600)
        {
            throw new UserFacingException("StartDelayRange");
        }

        if (profile.TimingVariancePercent is < 0 or > 50)
        {
            throw new UserFacingException("TimingVarianceRange");
        }

        if (profile.PositionVariancePixels is < 0 or > 50)
        {
            throw new UserFacingException("PositionVarianceRange");
        }

        if (!Enum.IsDefined(profile.MouseAction))
        {
            throw new UserFacingException("MouseActionInvalid");
        }

        if (profile.HoldMilliseconds is < 5 or > 60_000)
        {
            throw new UserFacingException("HoldDurationRange");
        }

        if (profile.MouseAction == MouseActionKind.PressAndHold &&
            profile.ClickKind != ClickKind.Single)
        {
            throw new UserFacingException("HoldRequiresSingle");
        }

        // The runtime (1 to 10080 minutes) and click-limit ranges are enforced only when their
        // safety option is enabled.
        if (profile.SafetyRuntimeEnabled &&
            profile.SafetyRuntimeMinutes is < 1 or > 10080)
        {
            throw new UserFacingException("SafetyRuntimeRange");
        }

        if (profile.SafetyClickLimitEnabled &&
            profile.SafetyClickLimit is < 1 or > 100_000_000)
        {
            throw new UserFacingException("SafetyClickLimitRange");
        }

        if (!Enum.IsDefined(profile.TargetBinding) ||
            !Enum.IsDefined(profile.PixelCondition) ||
            !Enum.IsDefined(profile.PostAction))
        {
            throw new UserFacingException("AutomationOptionInvalid");
        }

        if (profile.TargetBinding == TargetBindingKind.WindowRelative &&
            (string.IsNullOrWhiteSpace(profile.TargetProcessName) ||
             string.IsNullOrWhiteSpace(profile.TargetWindowTitle)))
        {
            throw new UserFacingException("WindowBindingRequired");
        }

        // The length limits apply whatever the binding kind is.
        if (profile.TargetProcessName.Length > 260 ||
            profile.TargetWindowTitle.Length > 1024)
        {
            throw new UserFacingException("WindowBindingRequired");
        }

        if (profile.PixelConditionEnabled)
        {
            // Called only to validate the colour text; the parsed result is discarded here.
            AutomationService.ParseColor(profile.PixelColorHex);
            if (profile.PixelTolerance is < 0 or > 255)
            {
                throw new UserFacingException("PixelToleranceRange");
            }

            if (profile.PixelTimeoutSeconds is < 1 or > 3600)
            {
                throw new UserFacingException("PixelTimeoutRange");
            }
        }

        if (profile.PostAction == PostActionKind.KeyChord)
        {
            AutomationService.ValidateKeyChord(profile.PostActionValue);
        }

        if (profile.PostAction == PostActionKind.Text &&
            (string.IsNullOrEmpty(profile.PostActionValue) ||
             profile.PostActionValue.Length > 512))
        {
            throw new UserFacingException("TextActionInvalid");
        }

        if (profile.PostActionDelayMilliseconds is < 0 or > 60_000)
        {
            throw new UserFacingException("PostActionDelayRange");
        }

        if (profile.ScheduledStartHour is < 0 or > 23 ||
            profile.ScheduledStartMinute is < 0 or > 59)
        {
            throw new UserFacingException("ScheduleRange");
        }
    }

    private async Task RunAsync(ClickerProfile profile, CancellationToken token)
    {
        // This stopwatch measures active run time for the runtime limit and for the elapsed values
        // reported in Progress and Stopped.
        var watch = new Stopwatch();
        lock (_gate)
        {
            _activeWatch = watch;
            _activeWorkStarted = false;
        }
        long actionCount = 0;
        long physicalClickCount = 0;
        // Stays Completed when the repeat count is reached. Loop exits for other causes overwrite
        // it.
        var reason = EngineStopReason.Completed;
        Exception? error = null;

        try
        {
            if (profile.ScheduledStartEnabled)
            {
                // The Progress event reports the scheduled wait as the next delay, with zero
                // actions so far. Pausing during this wait freezes it, because
                // DelayAccuratelyAsync counts only time not paused.
                var scheduleDelay = GetDelayUntilNextScheduledStart(profile, DateTimeOffset.Now);
                Progress?.Invoke(this, new EngineProgress(0, 0, TimeSpan.Zero, scheduleDelay));
                await DelayAccuratelyAsync(scheduleDelay, token).ConfigureAwait(false);
            }

            lock (_gate)
            {
                _activeWorkStarted = true;
                if (!IsPaused)
                {
                    // If the run is paused at this moment, the stopwatch stays stopped until
                    // Resume starts it.
                    watch.Start();
                }
            }

            if (profile.StartDelaySeconds > 0)
            {
                WaitUntilResumed(token);
                var delay = TimeSpan.FromSeconds(profile.StartDelaySeconds);
                // The start delay counts toward runtime and is capped by it. With a 1-minute limit
                // and a 120 s delay, it waits 60 s and the loop then stops with SafetyRuntime.
                if (TryGetRemainingRuntime(profile, watch, out var remainingAtStart))
                {
                    delay = Min(delay, remainingAtStart);
                }
                await DelayAccuratelyAsync(delay, token).ConfigureAwait(false);
            }

            // Validate guarantees at least one enabled point in Sequence mode, so the modulo below
            // never divides by zero. In other modes the list may be empty but is never indexed.
            var enabledPoints = profile.Points.Where(point => point.Enabled)
                                              .Select(point => point.Clone())
                                              .ToList();
            var pointIndex = 0;

            // Each outer iteration handles one sequence point, repeated point.Repeat times.
            // Without a sequence it runs one action per iteration.
            while (!token.IsCancellationRequested)
            {
                WaitUntilResumed(token);

                if (!profile.RepeatUntilStopped && actionCount >= profile.RepeatCount)
                {
                    break;
                }

                if (profile.SafetyClickLimitEnabled &&
                    physicalClickCount >= profile.SafetyClickLimit)
                {
                    reason = EngineStopReason.SafetyClickLimit;
                    break;
                }

                if (RuntimeExpired(profile, watch))
                {
                    reason = EngineStopReason.SafetyRuntime;
                    break;
                }

                var point = profile.LocationMode == LocationMode.Sequence
                    ? enabledPoints[pointIndex]
                    : null;
                var perPointRepeat = point?.Repeat ?? 1;

                for (var pointRepeat = 0; pointRepeat < perPointRepeat && !token.IsCancellationRequested; pointRepeat++)
                {
                    WaitUntilResumed(token);
                    if (!profile.RepeatUntilStopped && actionCount >= profile.RepeatCount)
                    {
                        break;
                    }

                    if (RuntimeExpired(profile, watch))
                    {
                        reason = EngineStopReason.SafetyRuntime;
                        break;
                    }

                    if (profile.SafetyClickLimitEnabled &&
                        physicalClickCount >= profile.SafetyClickLimit)
                    {
                        reason = EngineStopReason.SafetyClickLimit;
                        break;
                    }

                    if (profile.PixelConditionEnabled &&
                        !await WaitForPixelConditionAsync(profile, token).ConfigureAwait(false))
                    {
                        reason = EngineStopReason.ConditionTimeout;
                        break;
                    }

                    // The automation service turns the built execution into the one actually sent.
                    // It also returns the target identity that the post action uses.
                    var resolved = _automation.ResolveExecution(BuildExecution(profile, point), profile);
                    var execution = resolved.Execution;
                    var burstSize = PhysicalClickCount(execution);
                    // Checks the whole burst in advance. With a limit of 10 and 9 clicks done, a
                    // triple click (9 + 3 = 12) stops the run without sending anything.
                    if (profile.SafetyClickLimitEnabled &&
                        physicalClickCount + burstSize > profile.SafetyClickLimit)
                    {
                        reason = EngineStopReason.SafetyClickLimit;
                        break;
                    }

                    token.ThrowIfCancellationRequested();
                    _mouse.Execute(execution, token);

                    if (profile.PostAction != PostActionKind.None)
                    {
                        if (profile.PostActionDelayMilliseconds > 0)
                        {
                            await DelayAccuratelyAsync(
                                TimeSpan.FromMilliseconds(profile.PostActionDelayMilliseconds),
                                token).ConfigureAwait(false);
                        }

                        // The post-action delay may end just as a pause starts. This keeps the
                        // post action from firing while paused.
                        WaitUntilResumed(token);
                        _automation.ExecutePostAction(
                            profile.PostAction,
                            profile.PostActionValue,
                            resolved.TargetIdentity,
                            token);
                    }

                    // actionCount counts executions and physicalClickCount counts presses. A
                    // double click adds 1 and 2 respectively.
                    actionCount++;
                    physicalClickCount += burstSize;
                    var dwell = point is null
                        ? profile.Interval
                        : TimeSpan.FromMilliseconds(point.DwellMilliseconds);
                    // The next delay is computed before Progress, so the event reports the wait
                    // that follows this action.
                    var delay = ApplyTimingVariance(dwell, profile);
                    Progress?.Invoke(this, new EngineProgress(
                        actionCount, physicalClickCount, watch.Elapsed, delay, point?.Id));

                    // Checked after counting, so the last action does not wait out an interval
                    // before the run ends.
                    if (!profile.RepeatUntilStopped && actionCount >= profile.RepeatCount)
                    {
                        break;
                    }

                    if (profile.SafetyClickLimitEnabled &&
                        physicalClickCount >= profile.SafetyClickLimit)
                    {
                        reason = EngineStopReason.SafetyClickLimit;
                        break;
                    }

                    if (TryGetRemainingRuntime(profile, watch, out var remainingBeforeDelay))
                    {
                        if (remainingBeforeDelay <= TimeSpan.Zero)
                        {
                            reason = EngineStopReason.SafetyRuntime;
                            break;
                        }

                        // Caps the wait by remaining runtime. A 2 s interval with 0.5 s left waits
                        // 0.5 s, and then RuntimeExpired ends the run.
                        delay = Min(delay, remainingBeforeDelay);
                    }

                    await DelayAccuratelyAsync(delay, token).ConfigureAwait(false);
                    if (RuntimeExpired(profile, watch))
                    {
                        reason = EngineStopReason.SafetyRuntime;
                        break;
                    }
                }

                // Inner breaks leave only the inner loop, so these reasons end the run here. A
                // repeat-count break leaves Completed and is caught at the top of the next outer
                // iteration.
                if (reason is EngineStopReason.ConditionTimeout or EngineStopReason.SafetyClickLimit or EngineStopReason.SafetyRuntime)
                {
                    break;
                }

                if (point is not null)
                {
                    // Wraps to the first enabled point after the last one.
                    pointIndex = (pointIndex + 1) % enabledPoints.Count;
                }
            }

            if (token.IsCancellationRequested)
            {
                reason = RequestedReason;
            }
            else if (profile.SafetyClickLimitEnabled &&
                     physicalClickCount >= profile.SafetyClickLimit &&
                     profile.RepeatUntilStopped)
            {
                reason = EngineStopReason.SafetyClickLimit;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Stop, the external token, or a gate wait reports the requested
            // reason, which is User unless Stop was given another.
            reason = RequestedReason;
        }
        catch (Exception ex)
        {
            // Any other failure from input, automation or delays ends the run as InputFailure,
            // with the exception passed through Stopped instead of thrown from the task.
            reason = EngineStopReason.InputFailure;
            error = ex;
        }
        finally
        {
            watch.Stop();
            var wasPaused = false;
            lock (_gate)
            {
                // Clears all run state under the lock and disposes both sources, so a later
                // StartAsync begins from a consistent state.
                wasPaused = IsPaused;
                IsRunning = false;
                IsPaused = false;
                _activeWatch = null;
                _activeWorkStarted = false;
                _resumeGate.Set();
                _pauseTransition?.Dispose();
                _pauseTransition = null;
                _cancellation?.Dispose();
                _cancellation = null;
            }

            // A run that ends while paused raises an unpause, so listeners do not stay in the
            // paused state.
            if (wasPaused)
            {
                PauseChanged?.Invoke(this, false);
            }

            // Raised last, after IsRunning is false, so a handler can call StartAsync again.
            Stopped?.Invoke(this, new EngineStopped(
                reason, actionCount, physicalClickCount, watch.Elapsed, error));
        }
    }

    private EngineStopReason RequestedReason =>
        (EngineStopReason)Volatile.Read(ref _requestedReasonValue);

    /// <summary>
    /// Always false when the runtime limit is disabled.
    /// </summary>
    private bool RuntimeExpired(ClickerProfile profile, Stopwatch watch) =>
        TryGetRemainingRuntime(profile, watch, out var remaining) &&
        remaining <= TimeSpan.Zero;

    /// <summary>
    /// Remaining may be negative once the limit has passed. When disabled it is MaxValue, so Min
    /// calls leave delays unchanged.
    /// </summary>
    private bool TryGetRemainingRuntime(
        ClickerProfile profile, Stopwatch watch, out TimeSpan remaining)
    {
        if (!profile.SafetyRuntimeEnabled)
        {
            remaining = TimeSpan.MaxValue;
            return false;
        }

        var limit = _testRuntimeLimit
            ?? TimeSpan.FromMinutes(profile.SafetyRuntimeMinutes);
        remaining = limit - watch.Elapsed;
        return true;
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right) =>
        left <= right ? left : right;

    /// <summary>
    /// Returns the time to the next occurrence of the profile's hour and minute in the given zone,
    /// which defaults to local. A target equal to or before now moves to the next day, so the
    /// result is always positive. At 14:30 with a 09:00 target, the delay is 18 h 30 min.
    /// </summary>
    public static TimeSpan GetDelayUntilNextScheduledStart(
        ClickerProfile profile,
        DateTimeOffset now,
        TimeZoneInfo? timeZone = null)
    {
        timeZone ??= TimeZoneInfo.Local;
        var localNow = TimeZoneInfo.ConvertTime(now, timeZone).DateTime;
        var localTarget = new DateTime(
            localNow.Year,
            localNow.Month,
            localNow.Day,
            profile.ScheduledStartHour,
            profile.ScheduledStartMinute,
            0,
            DateTimeKind.Unspecified);
        // The offset is taken for the target's own local time, so a daylight-saving change between
        // now and the target is reflected.
        var target = new DateTimeOffset(localTarget, timeZone.GetUtcOffset(localTarget));

        if (target <= now)
        {
            localTarget = localTarget.AddDays(1);
            target = new DateTimeOffset(localTarget, timeZone.GetUtcOffset(localTarget));
        }

        return target - now;
    }

    /// <summary>
    /// Polls every 100 ms until the timeout is used up, then checks once more. A 1 s timeout gives
    /// 10 polls and a final check. The remaining time drops by the poll size rather than by wall
    /// time, and paused time is not counted.
    /// </summary>
    private async Task<bool> WaitForPixelConditionAsync(
        ClickerProfile profile, CancellationToken token)
    {
        var totalTimeout = TimeSpan.FromSeconds(profile.PixelTimeoutSeconds);
        var remaining = totalTimeout;
        const int pixelPollMilliseconds = 100;
        while (remaining > TimeSpan.Zero)
        {
            WaitUntilResumed(token);
            token.ThrowIfCancellationRequested();
            if (_automation.PixelConditionMatches(profile))
            {
                return true;
            }

            var poll = Min(TimeSpan.FromMilliseconds(pixelPollMilliseconds), remaining);
            await DelayAccuratelyAsync(poll, token).ConfigureAwait(false);
            remaining -= poll;
        }

        return _automation.PixelConditionMatches(profile);
    }

    /// <summary>
    /// Coordinates come from the sequence point if there is one, else from the fixed point in
    /// FixedPoint mode, else stay null. Position variance is zeroed when there are no coordinates.
    /// </summary>
    private static ClickExecution BuildExecution(ClickerProfile profile, ClickPoint? point)
    {
        int? x = null;
        int? y = null;
        if (point is not null)
        {
            x = point.X;
            y = point.Y;
        }
        else if (profile.LocationMode == LocationMode.FixedPoint)
        {
            x = profile.FixedX;
            y = profile.FixedY;
        }

        var variance = profile.PositionVarianceEnabled && x.HasValue
            ? profile.PositionVariancePixels
            : 0;
        return new ClickExecution(
            x, y, profile.MouseButton, profile.ClickKind,
            variance, profile.MouseAction, profile.HoldMilliseconds);
    }

    private static int PhysicalClickCount(ClickExecution execution)
    {
        // Press-and-hold counts as one press, whatever the click kind.
        if (execution.Action == MouseActionKind.PressAndHold)
        {
            return 1;
        }

        return execution.Kind switch
        {
            ClickKind.Double => 2,
            ClickKind.Triple => 3,
            _ => 1
        };
    }

    private TimeSpan ApplyTimingVariance(TimeSpan source, ClickerProfile profile)
    {
        if (!profile.TimingVarianceEnabled || profile.TimingVariancePercent == 0)
        {
            return source;
        }

        var amount = profile.TimingVariancePercent / 100.0;
        // The factor is uniform in [1 - p, 1 + p). At 20% a 100 ms source gives 80 to 120 ms,
        // floored at 5 ms to match the minimum interval.
        var factor = 1.0 + ((_random.NextDouble() * 2.0) - 1.0) * amount;
        return TimeSpan.FromMilliseconds(Math.Max(5.0, source.TotalMilliseconds * factor));
    }

    private void WaitUntilResumed(CancellationToken token)
    {
        // Throws OperationCanceledException if the token is canceled, even while the gate is
        // reset.
        _resumeGate.Wait(token);
    }

    private CancellationToken GetPauseTransitionToken()
    {
        lock (_gate)
        {
            // After a run ends the source is null, and None is returned.
            return _pauseTransition?.Token ?? CancellationToken.None;
        }
    }

    /// <summary>
    /// Waits until the given time has passed while not paused. Long remainders use Task.Delay,
    /// stopping 3 ms short. Remainders of 8 ms or less spin with Task.Yield. For 100 ms, it delays
    /// 97 ms; if 98 ms are measured, it spins the last 2 ms.
    /// </summary>
    private async Task DelayAccuratelyAsync(TimeSpan delay, CancellationToken token)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        const int millisecondsPerQuantum = 8;
        var activeElapsed = TimeSpan.Zero;
        while (activeElapsed < delay)
        {
            WaitUntilResumed(token);
            token.ThrowIfCancellationRequested();
            var remaining = delay - activeElapsed;
            var pauseToken = GetPauseTransitionToken();
            // Either stopping or pausing ends the segment. The linked source is disposed on each
            // iteration.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, pauseToken);
            var segment = Stopwatch.StartNew();
            try
            {
                if (remaining > TimeSpan.FromMilliseconds(millisecondsPerQuantum))
                {
                    await Task.Delay(
                        remaining - TimeSpan.FromMilliseconds(3),
                        linked.Token).ConfigureAwait(false);
                }
                else
                {
                    while (segment.Elapsed < remaining)
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        await Task.Yield();
                    }
                }
            }
            catch (OperationCanceledException)
                when (pauseToken.IsCancellationRequested && !token.IsCancellationRequested)
            {
                // Freeze this wait; the outer loop pauses delay accounting until resume.
            }
            finally
            {
                segment.Stop();
                // The partial segment is counted even when canceled, capped at the remaining time
                // so timer overshoot cannot carry over.
                activeElapsed += Min(segment.Elapsed, remaining);
            }
        }
    }
}
