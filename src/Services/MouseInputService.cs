using System.Runtime.InteropServices;
using FreeAutoClicker.App.Models;

namespace FreeAutoClicker.App.Services;

public interface IMouseInputService
{
    void Execute(ClickExecution execution, CancellationToken cancellationToken);
}

/// <summary>
/// Sends the clicks of one action through SendInput, after moving the cursor to the target point.
/// </summary>
public sealed class MouseInputService : IMouseInputService
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);

    public void Execute(ClickExecution execution, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (execution.X is int x && execution.Y is int y)
        {
            // The jitter is drawn per axis from -variance to +variance inclusive.
            var variance = Math.Max(0, execution.PositionVariancePixels);
            if (!SetCursorPos(
                    x + Random.Shared.Next(-variance, variance + 1),
                    y + Random.Shared.Next(-variance, variance + 1)))
            {
                throw new UserFacingException("MouseInputRejected", Marshal.GetLastWin32Error());
            }
        }

        var (down, up) = execution.Button switch
        {
            MouseButtonKind.Right => (MouseeventfRightdown, MouseeventfRightup),
            MouseButtonKind.Middle => (MouseeventfMiddledown, MouseeventfMiddleup),
            _ => (MouseeventfLeftdown, MouseeventfLeftup)
        };

        if (execution.Action == MouseActionKind.PressAndHold)
        {
            Send([Input(down)]);
            try
            {
                // The wait ends early when the run is cancelled; the button is released either way.
                cancellationToken.WaitHandle.WaitOne(execution.HoldMilliseconds);
            }
            finally
            {
                Send([Input(up)]);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return;
        }

        var clicks = execution.Kind switch
        {
            ClickKind.Double => 2,
            ClickKind.Triple => 3,
            _ => 1
        };
        // One batch keeps the clicks together, so Windows sees them as one double or triple click.
        Send(Enumerable.Range(0, clicks).SelectMany(_ => new[] { Input(down), Input(up) }).ToArray());
    }

    /// <summary>
    /// Uses AutomationService's INPUT layout, which its keyboard input sends through the same call.
    /// </summary>
    private static AutomationService.INPUT Input(uint flags) => new()
    {
        Type = InputMouse,
        Union = new AutomationService.InputUnion { Mouse = new AutomationService.MOUSEINPUT { Flags = flags } }
    };

    private static void Send(AutomationService.INPUT[] inputs)
    {
        var sent = AutomationService.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<AutomationService.INPUT>());
        if (sent != inputs.Length)
        {
            throw new UserFacingException("MouseInputRejected", Marshal.GetLastWin32Error());
        }
    }

    private const uint InputMouse = 0;
    private const uint MouseeventfLeftdown = 0x0002;
    private const uint MouseeventfLeftup = 0x0004;
    private const uint MouseeventfRightdown = 0x0008;
    private const uint MouseeventfRightup = 0x0010;
    private const uint MouseeventfMiddledown = 0x0020;
    private const uint MouseeventfMiddleup = 0x0040;
}
