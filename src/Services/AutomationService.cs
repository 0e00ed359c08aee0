/*
 * Finds a single target top-level window, converts points between its client area and the screen,
 * reads screen pixels and sends keyboard input through Win32 calls. FindTargetWindow picks the
 * window by exact title and process name. CaptureGeometry takes a snapshot of the window's
 * identity together with its client origin and size. Window-relative clicks and pixel checks
 * resolve that snapshot, bring the window to the front with ActivateAndVerify, then capture it
 * again before converting client points to screen points. Post-actions reuse the captured
 * WindowIdentity, so they throw TargetWindowChanged if the handle now belongs to a different
 * process or title.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using FreeAutoClicker.App.Models;

namespace FreeAutoClicker.App.Services;

public sealed class AutomationService : IAutomationService
{
    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint handle, uint flags);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint handle);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint handle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint handle);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint handle, StringBuilder value, int count);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetClientRect(nint handle, out RECT rect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ClientToScreen(nint handle, ref POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint handle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint handle, nint dc);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(nint dc, int x, int y);

    /// <summary>
    /// SendInput is internal, so it can be called from elsewhere in the assembly with the INPUT
    /// structs declared below.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>
    /// Takes the window under a screen point, climbs to its root window with GaRoot, and returns
    /// that window's geometry with the point converted to client coordinates. Example: a point at
    /// screen (500, 300) over a client area at origin (420, 180), sized 800x600, gives client (80,
    /// 120). A point on the title bar gives a negative clientY and throws WindowPointOutside.
    /// </summary>
    public WindowCapture CaptureWindowAt(int screenX, int screenY)
    {
        var handle = GetAncestor(WindowFromPoint(new POINT(screenX, screenY)), GaRoot);
        // A zero handle means there is no window under the point.
        if (handle == nint.Zero)
        {
            throw new UserFacingException("TargetWindowNotFound");
        }

        var geometry = CaptureGeometry(handle);
        var clientX = screenX - geometry.OriginX;
        var clientY = screenY - geometry.OriginY;
        if (clientX < 0 || clientY < 0 ||
            clientX >= geometry.ClientWidth || clientY >= geometry.ClientHeight)
        {
            throw new UserFacingException("WindowPointOutside");
        }

        return new WindowCapture(geometry, clientX, clientY);
    }

    /// <summary>
    /// Throws unless exactly one visible window matches; see FindTargetWindow.
    /// </summary>
    public WindowGeometry ResolveUniqueGeometry(string processName, string windowTitle)
    {
        return CaptureGeometry(FindTargetWindow(processName, windowTitle));
    }

    /// <summary>
    /// This is plain arithmetic on a geometry captured earlier, with no window calls, so the result
    /// is only as current as that capture. The range is half-open: for a width of 800, x must be
    /// from OriginX to OriginX+799.
    /// </summary>
    public static (int X, int Y) ScreenToClient(WindowGeometry geometry, int screenX, int screenY)
    {
        var clientX = screenX - geometry.OriginX;
        var clientY = screenY - geometry.OriginY;
        if (clientX < 0 || clientY < 0 ||
            clientX >= geometry.ClientWidth || clientY >= geometry.ClientHeight)
        {
            throw new UserFacingException("WindowPointOutside");
        }

        return (clientX, clientY);
    }

    /// <summary>
    /// This static overload sits beside the native ClientToScreen(handle, ref POINT), and the
    /// argument types choose between them. It applies the same half-open bounds check to the client
    /// point before adding the origin. Example: origin (420, 180) and client (80, 120) give screen
    /// (500, 300).
    /// </summary>
    public static (int X, int Y) ClientToScreen(WindowGeometry geometry, int clientX, int clientY)
    {
        if (clientX < 0 || clientY < 0 ||
            clientX >= geometry.ClientWidth || clientY >= geometry.ClientHeight)
        {
            throw new UserFacingException("WindowPointOutside");
        }
        return (geometry.OriginX + clientX, geometry.OriginY + clientY);
    }

    /// <summary>
    /// Captures the geometry again from the stored handle and compares it with the stored value, so
    /// this check relies on WindowGeometry equality covering identity, origin and size. A closed or
    /// hidden window throws TargetWindowNotFound from CaptureGeometry instead.
    /// </summary>
    public void VerifyGeometryUnchanged(WindowGeometry geometry)
    {
        var current = CaptureGeometry(geometry.Identity.Handle);
        if (current != geometry)
        {
            throw new UserFacingException("TargetWindowChanged");
        }
    }

    /// <summary>
    /// Returns the execution unchanged unless the profile is bound to a window and both coordinates
    /// are set. In that case X and Y are read as client coordinates and replaced with screen
    /// coordinates.
    /// </summary>
    public ResolvedClickExecution ResolveExecution(ClickExecution execution, ClickerProfile profile)
    {
        if (profile.TargetBinding != TargetBindingKind.WindowRelative ||
            execution.X is null || execution.Y is null)
        {
            // A null identity makes ExecutePostAction skip activation and the identity check.
            return new ResolvedClickExecution(execution, null);
        }

        var geometry = ResolveUniqueGeometry(profile.TargetProcessName, profile.TargetWindowTitle);
        // Activation comes before the conversion so that the click lands on a foreground window.
        // The geometry is read again after it, because restoring a minimized window moves its
        // client area. The returned identity lets later post-actions check that the same window is
        // still the target.
        ActivateAndVerify(geometry.Identity);
        geometry = CaptureGeometry(geometry.Identity.Handle);
        // The client point is bounds-checked against the fresh capture, so it must fit the
        // restored client size.
        var (screenX, screenY) = ClientToScreen(geometry, execution.X.Value, execution.Y.Value);
        return new ResolvedClickExecution(execution with { X = screenX, Y = screenY }, geometry.Identity);
    }

    /// <summary>
    /// Reads one screen pixel and checks each RGB channel against the profile's hex colour, within
    /// a per-channel tolerance. For window-bound profiles, PixelX and PixelY are client
    /// coordinates, and the window is brought to the front first so the sampled pixel belongs to
    /// the target. Otherwise they are used directly as screen coordinates.
    /// </summary>
    public bool PixelConditionMatches(ClickerProfile profile)
    {
        int x;
        int y;
        if (profile.TargetBinding == TargetBindingKind.WindowRelative)
        {
            (x, y) = ResolveWindowPoint(profile, profile.PixelX, profile.PixelY, true);
        }
        else
        {
            x = profile.PixelX;
            y = profile.PixelY;
        }

        var color = ReadScreenPixel(x, y);
        var target = ParseColor(profile.PixelColorHex);
        // A negative tolerance becomes 0, which means an exact match. A tolerance of 255 accepts
        // every colour.
        var tolerance = Math.Clamp(profile.PixelTolerance, 0, 255);
        // Both values are 0xRRGGBB, so shifts of 16, 8 and 0 pick red, green and blue. Example: a
        // screen colour of 0x112233 against #142030 differs by 3, 2 and 3, so a tolerance of 5
        // matches, while a tolerance of 2 fails on red and blue.
        var matches =
            Math.Abs((int)((color >> 16) & 0xFF) - (int)((target >> 16) & 0xFF)) <= tolerance &&
            Math.Abs((int)((color >> 8) & 0xFF) - (int)((target >> 8) & 0xFF)) <= tolerance &&
            Math.Abs((int)(color & 0xFF) - (int)(target & 0xFF)) <= tolerance;
        // RgbMismatch inverts the whole tolerance match, so it is true as soon as any channel
        // differs by more than the tolerance.
        return profile.PixelCondition == PixelConditionKind.RgbMismatch ? !matches : matches;
    }

    /// <summary>
    /// Window-bound coordinates are client coordinates and bring the target to the front, as in
    /// PixelConditionMatches.
    /// </summary>
    public string SampleColorHex(ClickerProfile profile, int x, int y)
    {
        if (profile.TargetBinding == TargetBindingKind.WindowRelative)
        {
            (x, y) = ResolveWindowPoint(profile, x, y, true);
        }
        // X6 pads to six uppercase hex digits, for example green gives #00FF00, which is the same
        // form ParseColor accepts.
        return $"#{ReadScreenPixel(x, y):X6}";
    }

    /// <summary>
    /// Checks cancellation once. When a target identity is given, it brings that window back to the
    /// front and confirms it is the same window before typing. None still performs that activation
    /// and then does nothing; unknown kinds throw KeyActionInvalid.
    /// </summary>
    public void ExecutePostAction(
        PostActionKind action,
        string value,
        WindowIdentity? expectedTarget,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expectedTarget is not null)
        {
            ActivateAndVerify(expectedTarget);
        }

        switch (action)
        {
            case PostActionKind.None:
                return;
            case PostActionKind.Text:
                SendText(value, cancellationToken);
                return;
            case PostActionKind.KeyChord:
                SendKeyChord(value, cancellationToken);
                return;
            default:
                throw new UserFacingException("KeyActionInvalid");
        }
    }

    /// <summary>
    /// Accepts exactly six hex digits after trimming whitespace and leading '#' characters, and
    /// treats null as empty, which is rejected. Example: " #1a2B3c " gives 0x1A2B3C, while "#FFF"
    /// or "#GG0000" throw InvalidColor.
    /// </summary>
    public static uint ParseColor(string value)
    {
        var normalized = (value ?? string.Empty).Trim().TrimStart('#');
        if (normalized.Length != 6 || !uint.TryParse(
                normalized,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var color))
        {
            throw new UserFacingException("InvalidColor");
        }

        return color;
    }

    /// <summary>
    /// Parses the chord and discards the result, so it rejects exactly the inputs SendKeyChord
    /// would reject before any key is sent.
    /// </summary>
    public static void ValidateKeyChord(string value)
    {
        _ = ParseKeyChord(value);
    }

    /// <summary>
    /// Both the process name and the title must be set. The point is then resolved against the
    /// single matching window and mapped to screen coordinates.
    /// </summary>
    private (int X, int Y) ResolveWindowPoint(
        ClickerProfile profile,
        int clientX,
        int clientY,
        bool activate)
    {
        if (string.IsNullOrWhiteSpace(profile.TargetProcessName) ||
            string.IsNullOrWhiteSpace(profile.TargetWindowTitle))
        {
            throw new UserFacingException("WindowBindingRequired");
        }

        var geometry = ResolveUniqueGeometry(profile.TargetProcessName, profile.TargetWindowTitle);
        if (activate)
        {
            ActivateAndVerify(geometry.Identity);
            // Restoring a minimized window moves its client area, so the geometry is read again.
            geometry = CaptureGeometry(geometry.Identity.Handle);
        }
        return ClientToScreen(geometry, clientX, clientY);
    }

    /// <summary>
    /// Collects every top-level window that is visible, has a non-empty title equal to windowTitle
    /// by ordinal case-sensitive comparison, and belongs to a process whose name matches
    /// processName ignoring case. Two windows with the same title in the same application throw
    /// TargetWindowAmbiguous instead of either one being picked.
    /// </summary>
    private static nint FindTargetWindow(string processName, string windowTitle)
    {
        var matches = new List<nint>();
        EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle) ||
                ReadWindowTitle(handle) is not { Length: > 0 } title ||
                !title.Equals(windowTitle, StringComparison.Ordinal))
            {
                // Returning true keeps EnumWindows going, and the callback never stops early, so
                // every duplicate is counted.
                return true;
            }

            GetWindowThreadProcessId(handle, out var processId);
            try
            {
                // The Process object is disposed once its name has been read.
                using var process = Process.GetProcessById((int)processId);
                if (process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(handle);
                }
            }
            catch
            {
                // Process exited while enumerating windows.
            }

            return true;
        }, nint.Zero);

        return matches.Count switch
        {
            0 => throw new UserFacingException("TargetWindowNotFound"),
            1 => matches[0],
            _ => throw new UserFacingException("TargetWindowAmbiguous")
        };
    }

    /// <summary>
    /// Checks the identity first, restores a minimized window, asks for the foreground only when
    /// the window is not already in front, then polls. The identity is checked again at the end
    /// because the handle could be reused or the window retitled while waiting.
    /// </summary>
    private static void ActivateAndVerify(WindowIdentity identity)
    {
        VerifyIdentity(identity);
        var handle = identity.Handle;
        if (IsIconic(handle))
        {
            // ShowWindowAsync returns without waiting for the restore to finish; the poll below
            // covers that delay.
            _ = ShowWindowAsync(handle, SwRestore);
        }

        // The system can refuse SetForegroundWindow, and a refusal is reported straight away as
        // TargetWindowActivationFailed.
        if (GetForegroundWindow() != handle && !SetForegroundWindow(handle))
        {
            throw new UserFacingException("TargetWindowActivationFailed");
        }

        var deadline = Stopwatch.StartNew();
        // Foreground changes and the restore can lag behind the calls, so this polls every 10 ms
        // for up to 500 ms before giving up.
        while ((GetForegroundWindow() != handle || IsIconic(handle)) && deadline.Elapsed < TimeSpan.FromMilliseconds(500))
        {
            Thread.Sleep(10);
        }

        if (GetForegroundWindow() != handle)
        {
            throw new UserFacingException("TargetWindowActivationFailed");
        }
        VerifyIdentity(identity);
    }

    /// <summary>
    /// Builds a WindowGeometry from the live window. The identity is the handle, process id,
    /// process start time in UTC ticks, process name and title. The geometry adds the client area's
    /// screen origin and size. Any failed step, such as a hidden window, an exited process or an
    /// empty title, throws TargetWindowNotFound. The start time gives a new process that reuses an
    /// old id and name a different identity.
    /// </summary>
    private static WindowGeometry CaptureGeometry(nint handle)
    {
        if (!IsWindow(handle) || !IsWindowVisible(handle))
        {
            throw new UserFacingException("TargetWindowNotFound");
        }
        GetWindowThreadProcessId(handle, out var processId);
        if (processId == 0)
        {
            throw new UserFacingException("TargetWindowNotFound");
        }

        string processName;
        long startTimeUtcTicks;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            processName = process.ProcessName;
            startTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks;
        }
        catch
        {
            throw new UserFacingException("TargetWindowNotFound");
        }

        var title = ReadWindowTitle(handle);
        if (string.IsNullOrWhiteSpace(processName) || string.IsNullOrWhiteSpace(title))
        {
            throw new UserFacingException("TargetWindowNotFound");
        }

        // GetClientRect reports the client area with Left and Top at 0, so the size is Right-Left
        // by Bottom-Top. Mapping (0, 0) to the screen gives the client area's top-left corner,
        // excluding the title bar and borders.
        if (!GetClientRect(handle, out var rect))
        {
            throw new UserFacingException("TargetWindowNotFound");
        }
        var origin = new POINT(0, 0);
        if (!ClientToScreen(handle, ref origin))
        {
            throw new UserFacingException("TargetWindowNotFound");
        }

        return new WindowGeometry(
            new WindowIdentity(handle, processId, startTimeUtcTicks, processName, title),
            origin.X,
            origin.Y,
            rect.Right - rect.Left,
            rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Compares identity only, so unlike VerifyGeometryUnchanged, a window that was moved or
    /// resized still passes.
    /// </summary>
    private static void VerifyIdentity(WindowIdentity expected)
    {
        var current = CaptureGeometry(expected.Handle).Identity;
        if (current != expected)
        {
            throw new UserFacingException("TargetWindowChanged");
        }
    }

    /// <summary>
    /// Windows with no title return an empty string. The buffer holds the reported length plus the
    /// terminator, capped at 4096 characters, so titles longer than 4095 characters come back
    /// shortened.
    /// </summary>
    private static string ReadWindowTitle(nint handle)
    {
        var length = GetWindowTextLength(handle);
        if (length <= 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(length + 1, 4096));
        _ = GetWindowText(handle, builder, builder.Capacity);
        return builder.ToString();
    }

    /// <summary>
    /// Reads from the screen DC (GetDC with a null handle), so it sees whatever is drawn at that
    /// screen point, whichever window is on top.
    /// </summary>
    private static uint ReadScreenPixel(int x, int y)
    {
        var dc = GetDC(nint.Zero);
        if (dc == nint.Zero)
        {
            throw new UserFacingException("PixelReadFailed");
        }

        try
        {
            var color = GetPixel(dc, x, y);
            // GetPixel uses this value to report failure, for example for a point outside the
            // screen.
            if (color == 0xFFFFFFFF)
            {
                throw new UserFacingException("PixelReadFailed");
            }

            // GetPixel returns 0x00BBGGRR, so the bytes are swapped into the 0xRRGGBB form used
            // elsewhere in this class. Example: 0x00332211 becomes 0x112233.
            var red = color & 0xFF;
            var green = (color >> 8) & 0xFF;
            var blue = (color >> 16) & 0xFF;
            return (red << 16) | (green << 8) | blue;
        }
        finally
        {
            // The release sits in finally so the DC is returned even when the read throws.
            _ = ReleaseDC(nint.Zero, dc);
        }
    }

    /// <summary>
    /// Sends each UTF-16 code unit as a Unicode key-down followed by a key-up, so the typed text
    /// does not depend on keyboard layout or modifier state. Empty text, or text over 512 code
    /// units, throws TextActionInvalid before anything is typed. Cancellation is checked between
    /// characters, so a cancelled run can leave text partly typed.
    /// </summary>
    private static void SendText(string value, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 512)
        {
            throw new UserFacingException("TextActionInvalid");
        }

        foreach (var character in value)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SendKeyboardInput(character, KeyeventfUnicode);
            SendKeyboardInput(character, KeyeventfUnicode | KeyeventfKeyup);
        }
    }

    /// <summary>
    /// Presses the keys in parsed order, modifiers first, and releases the pressed ones in reverse
    /// order inside finally. A cancellation or a rejected press therefore does not leave a modifier
    /// held down. Example: Ctrl+Shift+T presses Ctrl, Shift, T and releases T, Shift, Ctrl.
    /// </summary>
    private static void SendKeyChord(string value, CancellationToken cancellationToken)
    {
        var keys = ParseKeyChord(value);
        var pressed = new List<ushort>();
        try
        {
            foreach (var key in keys)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SendKeyboardInput(key, 0);
                // A key is added here only after SendInput accepted its press, so only keys that
                // actually went down get released.
                pressed.Add(key);
            }
        }
        finally
        {
            // Every release is attempted even after an earlier one fails. The first failure is
            // kept and rethrown only when cancellation was not requested.
            Exception? releaseFailure = null;
            for (var index = pressed.Count - 1; index >= 0; index--)
            {
                try
                {
                    SendKeyboardInput(pressed[index], KeyeventfKeyup);
                }
                catch (Exception exception)
                {
                    releaseFailure ??= exception;
                }
            }

            if (releaseFailure is not null && !cancellationToken.IsCancellationRequested)
            {
                throw releaseFailure;
            }
        }
    }

    /// <summary>
    /// Splits on '+', trims entries and drops empty ones, accepting one to four names. These must
    /// be distinct modifiers (Ctrl, Shift, Alt, Windows) plus exactly one other key, with names
    /// matched case-insensitively. The result lists the modifiers in typed order, then the main
    /// key. Example: "shift + ctrl + f5" gives 0x10, 0x11, 0x74. "Ctrl+A+B", "Ctrl+Ctrl+A" and
    /// "Ctrl+Shift" all throw KeyActionInvalid.
    /// </summary>
    private static IReadOnlyList<ushort> ParseKeyChord(string value)
    {
        var names = (value ?? string.Empty)
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (names.Length is < 1 or > 4)
        {
            throw new UserFacingException("KeyActionInvalid");
        }

        var modifiers = new List<ushort>();
        ushort? terminal = null;
        foreach (var name in names)
        {
            // A single letter or digit maps to its uppercase character code, which for A-Z and 0-9
            // equals the virtual-key code. F1 to F24 count up from 0x70, so F5 is 0x70+5-1 = 0x74.
            // "F" alone is the letter F, while F0 and F25 reach the throw.
            var virtualKey = name.ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => (ushort)0x11,
                "SHIFT" => (ushort)0x10,
                "ALT" => (ushort)0x12,
                "WINDOWS" or "WIN" => (ushort)0x5B,
                "ENTER" => (ushort)0x0D,
                "TAB" => (ushort)0x09,
                "ESC" or "ESCAPE" => (ushort)0x1B,
                "SPACE" => (ushort)0x20,
                "BACKSPACE" => (ushort)0x08,
                "DEL" or "DELETE" => (ushort)0x2E,
                "HOME" => (ushort)0x24,
                "END" => (ushort)0x23,
                "PAGEUP" => (ushort)0x21,
                "PAGEDOWN" => (ushort)0x22,
                "LEFT" => (ushort)0x25,
                "UP" => (ushort)0x26,
                "RIGHT" => (ushort)0x27,
                "DOWN" => (ushort)0x28,
                var upper when upper.Length == 1 && char.IsLetterOrDigit(upper[0]) => upper[0],
                var upper when upper.Length is >= 2 and <= 3 && upper[0] == 'F' &&
                    int.TryParse(upper[1..], out var function) && function is >= 1 and <= 24
                    => (ushort)(0x70 + function - 1),
                _ => throw new UserFacingException("KeyActionInvalid")
            };

            // These are the four modifier codes from the switch; naming the same modifier twice is
            // rejected.
            if (virtualKey is 0x11 or 0x10 or 0x12 or 0x5B)
            {
                if (modifiers.Contains(virtualKey))
                {
                    throw new UserFacingException("KeyActionInvalid");
                }
                modifiers.Add(virtualKey);
            }
            else if (terminal is not null)
            {
                throw new UserFacingException("KeyActionInvalid");
            }
            else
            {
                terminal = virtualKey;
            }
        }

        if (terminal is null)
        {
            throw new UserFacingException("KeyActionInvalid");
        }
        // Putting the main key last makes SendKeyChord press it after all modifiers are down.
        modifiers.Add(terminal.Value);
        return modifiers;
    }

    /// <summary>
    /// In Unicode mode the character is carried in ScanCode with VirtualKey set to zero; otherwise
    /// key is a virtual-key code and ScanCode is zero. SendInput returns how many events it
    /// inserted, so any result other than 1 throws KeyboardInputRejected with the last Win32 error,
    /// which SetLastError on the import keeps available.
    /// </summary>
    private static void SendKeyboardInput(ushort key, uint flags)
    {
        var unicode = (flags & KeyeventfUnicode) != 0;
        var input = new INPUT
        {
            Type = InputKeyboard,
            Union = new InputUnion
            {
                Keyboard = new KEYBDINPUT
                {
                    VirtualKey = unicode ? (ushort)0 : key,
                    ScanCode = unicode ? key : (ushort)0,
                    Flags = flags
                }
            }
        };
        var sent = SendInput(1, [input], Marshal.SizeOf<INPUT>());
        if (sent != 1)
        {
            throw new UserFacingException(
                "KeyboardInputRejected",
                Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Field order matches the native POINT, which a sequential C# struct keeps by default.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    internal struct INPUT
    {
        public uint Type;
        public InputUnion Union;
    }

    /// <summary>
    /// Places the three input kinds at offset 0 like the native union, so the size of INPUT
    /// includes the largest member even when only Keyboard is filled. SendInput rejects a size that
    /// does not match.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        [FieldOffset(0)]
        public MOUSEINPUT Mouse;

        [FieldOffset(0)]
        public KEYBDINPUT Keyboard;

        [FieldOffset(0)]
        public HARDWAREINPUT Hardware;
    }

    internal struct MOUSEINPUT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    internal struct KEYBDINPUT
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    internal struct HARDWAREINPUT
    {
        public uint Message;
        public ushort ParameterLow;
        public ushort ParameterHigh;
    }

    /// <summary>
    /// These are the Win32 values GA_ROOT, SW_RESTORE, KEYEVENTF_KEYUP, KEYEVENTF_UNICODE and
    /// INPUT_KEYBOARD that the calls above pass.
    /// </summary>
    private const uint GaRoot = 2;
    private const int SwRestore = 9;
    private const uint KeyeventfKeyup = 2;
    private const uint KeyeventfUnicode = 4;
    private const uint InputKeyboard = 1;

    /// <summary>
    /// This is the callback EnumWindows calls for each top-level window; returning false stops the
    /// enumeration.
    /// </summary>
    private delegate bool EnumWindowsCallback(nint handle, nint parameter);
}
