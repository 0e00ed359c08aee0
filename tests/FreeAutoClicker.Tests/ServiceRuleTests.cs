using FreeAutoClicker.App.Services;
using Xunit;

namespace FreeAutoClicker.Tests;

public sealed class AutomationServiceRuleTests
{
    /// <summary>
    /// A leading '#', mixed case and surrounding whitespace are all accepted.
    /// </summary>
    [Theory]
    [InlineData("#00ff7F", 0x00FF7Fu)]
    [InlineData("  123456 ", 0x123456u)]
    public void ParseColorReadsSixHexDigits(string value, uint expected) =>
        Assert.Equal(expected, AutomationService.ParseColor(value));

    /// <summary>
    /// Exactly six hex digits are required: three, seven, non-hex or none are refused.
    /// </summary>
    [Theory]
    [InlineData("#FFF")]
    [InlineData("GGGGGG")]
    [InlineData("#1234567")]
    [InlineData("")]
    public void ParseColorRefusesOtherForms(string value) =>
        Assert.Equal("InvalidColor", Assert.Throws<UserFacingException>(() => AutomationService.ParseColor(value)).ResourceKey);

    /// <summary>
    /// Modifier names ignore case and may have spaces around '+'. A single key with no modifier is
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+S")]
    [InlineData("win + f12")]
    [InlineData("Enter")]
    public void ValidateKeyChordTakesModifiersAndOneKey(string chord) => AutomationService.ValidateKeyChord(chord);

    /// <summary>
    /// Refused: modifiers with no key, a repeated modifier, two non-modifier keys, all four
    /// modifiers with a key, F25, and an unknown modifier name.
    /// </summary>
    [Theory]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+Ctrl+A")]
    [InlineData("A+B")]
    [InlineData("Ctrl+Alt+Shift+Win+A")]
    [InlineData("F25")]
    [InlineData("Hyper+A")]
    [InlineData("")]
    public void ValidateKeyChordRefusesOtherForms(string chord) =>
        Assert.Equal("KeyActionInvalid", Assert.Throws<UserFacingException>(() => AutomationService.ValidateKeyChord(chord)).ResourceKey);

    /// <summary>
    /// Screen origin (100, 50) with an 800 x 600 client area. For example, client (30, 20) is
    /// screen (130, 70).
    /// </summary>
    private static readonly WindowGeometry Window = new(new WindowIdentity(1, 2, 3, "notepad", "Untitled"), 100, 50, 800, 600);

    [Fact]
    public void ClientAndScreenCoordinatesConvertBothWays()
    {
        Assert.Equal((30, 20), AutomationService.ScreenToClient(Window, 130, 70));
        Assert.Equal((130, 70), AutomationService.ClientToScreen(Window, 30, 20));
        // The last client pixel is width - 1 and height - 1, so (799, 599) maps to (899, 649).
        Assert.Equal((899, 649), AutomationService.ClientToScreen(Window, 799, 599));
    }

    [Theory]
    [InlineData(800, 0)]
    [InlineData(0, 600)]
    [InlineData(-1, 0)]
    public void PointsOutsideTheClientAreaAreRefused(int clientX, int clientY)
    {
        Assert.Equal("WindowPointOutside", Assert.Throws<UserFacingException>(() => AutomationService.ClientToScreen(Window, clientX, clientY)).ResourceKey);
        // The same points moved by the window origin are refused in screen form as well.
        Assert.Equal("WindowPointOutside", Assert.Throws<UserFacingException>(() => AutomationService.ScreenToClient(Window, clientX + 100, clientY + 50)).ResourceKey);
    }
}

public sealed class ClickRecordingSessionTests
{
    [Fact]
    public void OnlyPressEdgesRecordAndGapsBecomeDwell()
    {
        var session = new ClickRecordingSession();

        Assert.NotNull(session.Observe(true, 10, 20, TimeSpan.FromSeconds(1)));
        Assert.Null(session.Observe(true, 11, 21, TimeSpan.FromSeconds(1.2)));
        Assert.Null(session.Observe(false, 11, 21, TimeSpan.FromSeconds(1.3)));
        Assert.NotNull(session.Observe(true, 30, 40, TimeSpan.FromSeconds(1.4)));
        session.Observe(false, 30, 40, TimeSpan.FromSeconds(1.4005));
        Assert.NotNull(session.Observe(true, 50, 60, TimeSpan.FromSeconds(1.401)));

        Assert.Equal(new[] { (10, 20), (30, 40), (50, 60) }, session.Points.Select(point => (point.X, point.Y)));
        Assert.Equal(new[] { 400, 5, 250 }, session.Points.Select(point => point.DwellMilliseconds));
        // Names count from 1, so the second point is "Recorded 2".
        Assert.Equal("Recorded 2", session.Points[1].Name);
    }

    [Fact]
    public void FullSessionIgnoresPressesAndSnapshotIsIndependent()
    {
        // Even with maximumPoints 0, one point is still recorded before IsFull turns true.
        var session = new ClickRecordingSession(maximumPoints: 0);
        session.Observe(true, 1, 1, TimeSpan.Zero);
        session.Observe(false, 1, 1, TimeSpan.FromSeconds(1));

        Assert.True(session.IsFull);
        Assert.Null(session.Observe(true, 2, 2, TimeSpan.FromSeconds(2)));
        var snapshot = session.Snapshot();
        // Changing the snapshot must leave the session's points as they were.
        snapshot[0].X = 99;
        Assert.Equal(1, session.Points[0].X);
        Assert.Equal(250, session.Points[0].DwellMilliseconds);
    }
}

public sealed class BackupRetentionServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, removed in
    /// Dispose.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("fac-backups-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    private string Backup(string name, int minutesAgo, long length = 10)
    {
        var path = Path.Combine(_directory, name);
        using (var stream = File.Create(path))
        {
            stream.SetLength(length);
        }

        // Age is taken from the last write time, so backup i is i minutes old and ages 0 to 4 are
        // the five kept.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        return path;
    }

    [Fact]
    public void KeepsTheFiveNewestOrdinaryBackupsAndNothingElseIsTouched()
    {
        var primary = Path.Combine(_directory, "profiles.json");
        var backups = Enumerable.Range(0, 7).Select(age => Backup($"profiles.json.save-{age}.bak", age)).ToList();
        // Only names matching the primary file's "save-*.bak" form are pruned; other backups and
        // other files' backups stay.
        var other = Backup("profiles.json.preserved.bak", 60);
        var unrelated = Backup("history.json.save-1.bak", 60);

        BackupRetentionService.PruneOrdinarySaveBackups(primary);

        Assert.All(backups.Take(5), path => Assert.True(File.Exists(path)));
        Assert.All(backups.Skip(5), path => Assert.False(File.Exists(path)));
        Assert.True(File.Exists(other));
        Assert.True(File.Exists(unrelated));
    }

    [Fact]
    public void KeepsBackupsWithinSixteenMebibytes()
    {
        // Two 10 MiB backups make 20 MiB, more than 16, so the older one goes. The newest stays
        // even though it alone is 10 MiB.
        var newest = Backup("profiles.json.save-a.bak", 1, 10L * 1024 * 1024);
        var older = Backup("profiles.json.save-b.bak", 2, 10L * 1024 * 1024);

        BackupRetentionService.PruneOrdinarySaveBackups(Path.Combine(_directory, "profiles.json"));

        Assert.True(File.Exists(newest));
        Assert.False(File.Exists(older));
    }
}
