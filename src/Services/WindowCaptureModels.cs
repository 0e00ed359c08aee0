/*
 * Immutable records that nest a window identity inside its geometry and a client-area point inside
 * a capture, and pair a click execution with an optional target window.
 */
using System;
using FreeAutoClicker.App.Models;

namespace FreeAutoClicker.App.Services;

/// <summary>
/// Record equality compares all five values, so a same handle and process id with a different start
/// time compares unequal.
/// </summary>
public sealed record WindowIdentity(
    IntPtr Handle,
    uint ProcessId,
    long ProcessStartTimeUtcTicks,
    string ProcessName,
    string WindowTitle);

public sealed record WindowGeometry(
    WindowIdentity Identity,
    int OriginX,
    int OriginY,
    int ClientWidth,
    int ClientHeight);

public sealed record WindowCapture(
    WindowGeometry Geometry,
    int ClientX,
    int ClientY);

public sealed record ResolvedClickExecution(
    ClickExecution Execution,
    WindowIdentity? TargetIdentity);
