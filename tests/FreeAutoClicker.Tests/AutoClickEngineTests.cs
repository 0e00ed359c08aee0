using System.Collections.Concurrent;
using FreeAutoClicker.App.Models;
using FreeAutoClicker.App.Services;
using Xunit;

namespace FreeAutoClicker.Tests;

/// <summary>Records the clicks the engine asks for, in place of SendInput.</summary>
internal sealed class RecordingMouse : IMouseInputService
{
    public ConcurrentQueue<ClickExecution> Executions { get; } = new();

    public void Execute(ClickExecution execution, CancellationToken cancellationToken) => Executions.Enqueue(execution);
}

/// <summary>Stands in for the window, pixel and key work that needs Windows.</summary>
internal sealed class RecordingAutomation : IAutomationService
{
    public bool PixelMatches { get; set; } = true;
    public ConcurrentQueue<(PostActionKind Action, string Value)> PostActions { get; } = new();

    public ResolvedClickExecution ResolveExecution(ClickExecution execution, ClickerProfile profile) => new(execution, null);

    public bool PixelConditionMatches(ClickerProfile profile) => PixelMatches;

    public void ExecutePostAction(PostActionKind action, string value, WindowIdentity? expectedTarget, CancellationToken cancellationToken) =>
        PostActions.Enqueue((action, value));
}

public sealed class AutoClickEngineTests
{
    private readonly RecordingMouse _mouse = new();
    private readonly RecordingAutomation _automation = new();
    private readonly AutoClickEngine _engine;
    /// <summary>
    /// Continuations run asynchronously so the awaiting test does not resume inline on the engine's
    /// thread when the Stopped handler completes this source.
    /// </summary>
    private readonly TaskCompletionSource<EngineStopped> _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public AutoClickEngineTests()
    {
        // The automation stub resolves every click without a window and reports whatever
        // PixelMatches is set to.
        _engine = new AutoClickEngine(_mouse, automation: _automation);
        _engine.Stopped += (_, stopped) => _stopped.TrySetResult(stopped);
    }

    /// <summary>
    /// A 5 ms interval is the smallest one Validate accepts; the "MinimumInterval" case below shows
    /// 4 ms is refused.
    /// </summary>
    private static ClickerProfile Profile(int repeatCount = 3) => new()
    {
        StartDelaySeconds = 0,
        Milliseconds = 5,
        RepeatUntilStopped = false,
        RepeatCount = repeatCount,
        PixelTimeoutSeconds = 1
    };

    private async Task<EngineStopped> RunAsync(ClickerProfile profile)
    {
        await _engine.StartAsync(profile);
        // The cap turns an engine that never stops into a failed test instead of a hung run.
        return await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Returns at the deadline even if the count was not reached, so callers must assert on the
    /// count themselves.
    /// </summary>
    private async Task WaitForClicksAsync(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (_mouse.Executions.Count < count && DateTime.UtcNow < deadline)
        {
            await Task.Delay(5);
        }
    }

    [Fact]
    public async Task FixedPointRunSendsRepeatCountClicksAtThePoint()
    {
        var profile = Profile();
        profile.FixedX = 40;
        profile.FixedY = 70;

        var stopped = await RunAsync(profile);

        Assert.Equal(EngineStopReason.Completed, stopped.Reason);
        Assert.Equal(3, stopped.ActionCount);
        Assert.All(_mouse.Executions, execution => Assert.Equal((40, 70), (execution.X, execution.Y)));
        Assert.Equal(3, _mouse.Executions.Count);
    }

    [Fact]
    public async Task SequenceRunVisitsEnabledPointsInOrderEachRepeatTimes()
    {
        var profile = Profile(repeatCount: 6);
        profile.LocationMode = LocationMode.Sequence;
        profile.Points =
        [
            new ClickPoint { X = 1, Y = 1, Repeat = 2, DwellMilliseconds = 5 },
            new ClickPoint { X = 2, Y = 2, Enabled = false, DwellMilliseconds = 5 },
            new ClickPoint { X = 3, Y = 3, DwellMilliseconds = 5 }
        ];

        var stopped = await RunAsync(profile);

        Assert.Equal(EngineStopReason.Completed, stopped.Reason);
        // RepeatCount counts clicks, not passes: point 1 repeats twice, point 2 is disabled and
        // skipped, and point 3 runs once. The cycle 1,1,3 therefore runs twice to reach six.
        Assert.Equal(new int?[] { 1, 1, 3, 1, 1, 3 }, _mouse.Executions.Select(execution => execution.X));
    }

    [Fact]
    public async Task SafetyClickLimitStopsBeforeABurstWouldPassIt()
    {
        var profile = Profile();
        profile.RepeatUntilStopped = true;
        profile.ClickKind = ClickKind.Double;
        profile.SafetyClickLimit = 5;

        var stopped = await RunAsync(profile);

        Assert.Equal(EngineStopReason.SafetyClickLimit, stopped.Reason);
        // Each double click is a burst of 2 physical clicks. After two bursts the count is 4, and
        // a third would make 6, which is past the limit of 5. The engine stops at 4 clicks from 2
        // executions.
        Assert.Equal(4, stopped.PhysicalClickCount);
        Assert.Equal(2, _mouse.Executions.Count);
    }

    [Fact]
    public async Task PauseHoldsClicksUntilResumeAndStopReportsUser()
    {
        var profile = Profile();
        profile.RepeatUntilStopped = true;
        // The returned task ends with the run, so it is not awaited here.
        _ = _engine.StartAsync(profile);
        await WaitForClicksAsync(1);

        Assert.True(_engine.Pause());
        // The first wait lets any click already under way land before the count is taken. The
        // longer wait then shows no new clicks arrive while paused.
        await Task.Delay(50);
        var held = _mouse.Executions.Count;
        await Task.Delay(150);
        Assert.Equal(held, _mouse.Executions.Count);

        Assert.True(_engine.Resume());
        await WaitForClicksAsync(held + 1);
        Assert.True(_mouse.Executions.Count > held);

        _engine.Stop();
        Assert.Equal(EngineStopReason.User, (await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(5))).Reason);
    }

    [Fact]
    public async Task EmergencyStopReportsEmergency()
    {
        var profile = Profile();
        profile.RepeatUntilStopped = true;
        // The returned task ends with the run, so it is not awaited here.
        _ = _engine.StartAsync(profile);
        await WaitForClicksAsync(1);

        _engine.Stop(EngineStopReason.Emergency);

        Assert.Equal(EngineStopReason.Emergency, (await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(5))).Reason);
        Assert.False(_engine.IsRunning);
    }

    [Fact]
    public async Task PixelConditionThatNeverMatchesEndsWithConditionTimeout()
    {
        var profile = Profile();
        profile.PixelConditionEnabled = true;
        _automation.PixelMatches = false;

        var stopped = await RunAsync(profile);

        Assert.Equal(EngineStopReason.ConditionTimeout, stopped.Reason);
        // No click is sent while the condition fails. The one-second PixelTimeoutSeconds from
        // Profile bounds how long this test waits.
        Assert.Empty(_mouse.Executions);
    }

    [Fact]
    public async Task PostActionRunsAfterEachClick()
    {
        var profile = Profile(repeatCount: 2);
        profile.PostAction = PostActionKind.Text;
        profile.PostActionValue = "hello";
        profile.PostActionDelayMilliseconds = 0;

        await RunAsync(profile);

        Assert.Equal(new[] { (PostActionKind.Text, "hello"), (PostActionKind.Text, "hello") }, _automation.PostActions);
    }

    [Fact]
    public async Task InputFailureCarriesTheError()
    {
        var engine = new AutoClickEngine(new FailingMouse(), automation: _automation);
        // A fresh engine needs its own completion source, since _stopped is wired to _engine only.
        var stopped = new TaskCompletionSource<EngineStopped>();
        engine.Stopped += (_, value) => stopped.TrySetResult(value);

        await engine.StartAsync(Profile());
        var result = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(EngineStopReason.InputFailure, result.Reason);
        Assert.Equal("MouseInputRejected", Assert.IsType<UserFacingException>(result.Error).ResourceKey);
        // The rejected click is not counted as an action.
        Assert.Equal(0, result.ActionCount);
    }

    private sealed class FailingMouse : IMouseInputService
    {
        public void Execute(ClickExecution execution, CancellationToken cancellationToken) =>
            throw new UserFacingException("MouseInputRejected", 5);
    }

    /// <summary>
    /// Each entry breaks exactly one rule of the base profile. Its key is the ResourceKey Validate
    /// must refuse with.
    /// </summary>
    private static readonly Dictionary<string, Action<ClickerProfile>> Refusals = new()
    {
        ["IntervalPositive"] = profile => profile.Milliseconds = 0,
        ["MinimumInterval"] = profile => profile.Milliseconds = 4,
        ["RepeatAtLeastOne"] = profile => profile.RepeatCount = 0,
        ["SequencePointRequired"] = profile =>
        {
            profile.LocationMode = LocationMode.Sequence;
            // A sequence whose only points are disabled counts as having no point.
            profile.Points = [new ClickPoint { Enabled = false }];
        },
        ["StartDelayRange"] = profile => profile.StartDelaySeconds = 3601,
        ["TimingVarianceRange"] = profile => profile.TimingVariancePercent = 51,
        ["PositionVarianceRange"] = profile => profile.PositionVariancePixels = -1,
        ["MouseActionInvalid"] = profile => profile.MouseAction = (MouseActionKind)9,
        ["HoldDurationRange"] = profile => profile.HoldMilliseconds = 4,
        ["HoldRequiresSingle"] = profile =>
        {
            profile.MouseAction = MouseActionKind.PressAndHold;
            profile.ClickKind = ClickKind.Triple;
        },
        ["SafetyRuntimeRange"] = profile => profile.SafetyRuntimeMinutes = 0,
        ["SafetyClickLimitRange"] = profile => profile.SafetyClickLimit = 0,
        ["AutomationOptionInvalid"] = profile => profile.PostAction = (PostActionKind)9,
        ["WindowBindingRequired"] = profile => profile.TargetBinding = TargetBindingKind.WindowRelative,
        ["InvalidColor"] = profile =>
        {
            profile.PixelConditionEnabled = true;
            profile.PixelColorHex = "#FFF";
        },
        ["PixelToleranceRange"] = profile =>
        {
            profile.PixelConditionEnabled = true;
            profile.PixelTolerance = 256;
        },
        ["PixelTimeoutRange"] = profile =>
        {
            profile.PixelConditionEnabled = true;
            profile.PixelTimeoutSeconds = 0;
        },
        ["KeyActionInvalid"] = profile => profile.PostAction = PostActionKind.KeyChord,
        ["TextActionInvalid"] = profile => profile.PostAction = PostActionKind.Text,
        ["PostActionDelayRange"] = profile => profile.PostActionDelayMilliseconds = 60_001,
        ["ScheduleRange"] = profile => profile.ScheduledStartMinute = 60
    };

    public static TheoryData<string> RefusalKeys => new(Refusals.Keys);

    [Theory]
    [MemberData(nameof(RefusalKeys))]
    public void ValidateRefusesWithItsKey(string key)
    {
        var profile = Profile();
        // Validating first proves the base profile passes, so the later throw comes from the one
        // change alone.
        AutoClickEngine.Validate(profile);
        Refusals[key](profile);

        Assert.Equal(key, Assert.Throws<UserFacingException>(() => AutoClickEngine.Validate(profile)).ResourceKey);
    }
}
