using FreeAutoClicker.App.Models;
using FreeAutoClicker.App.Services;
using Xunit;

namespace FreeAutoClicker.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("fac-data-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    private string FileIn(string name, string? text = null)
    {
        var path = Path.Combine(_directory, name);
        if (text is not null)
        {
            File.WriteAllText(path, text);
        }

        return path;
    }

    [Fact]
    public void ProfilesSavedAndLoadedAgainAreTheSame()
    {
        var store = new ProfileStore(_directory);
        var profiles = store.Load();
        // An empty data directory loads as a single built-in default profile.
        Assert.True(Assert.Single(profiles).IsBuiltInDefault);
        var custom = new ClickerProfile { Name = "Farm", LocationMode = LocationMode.Sequence, ClickKind = ClickKind.Triple };
        custom.Points.Add(new ClickPoint { Name = "A", X = 5, Y = 6, DwellMilliseconds = 80, Repeat = 3, Enabled = false });
        profiles.Add(custom);

        store.Save(profiles);
        // A new store reads from disk, so nothing comes from the first store's memory.
        var loaded = new ProfileStore(_directory).Load();

        Assert.Equal(["Default", "Farm"], loaded.Select(profile => profile.Name));
        Assert.True(loaded[0].IsBuiltInDefault);
        Assert.Equal((LocationMode.Sequence, ClickKind.Triple), (loaded[1].LocationMode, loaded[1].ClickKind));
        var point = Assert.Single(loaded[1].Points);
        Assert.Equal((custom.Points[0].Id, "A", 5, 6, 80, 3, false), (point.Id, point.Name, point.X, point.Y, point.DwellMilliseconds, point.Repeat, point.Enabled));
    }

    [Fact]
    public void SavesKeepFiveBackups()
    {
        var store = new ProfileStore(_directory);
        for (var save = 0; save < 7; save++)
        {
            store.Save([new ClickerProfile { Name = $"Save {save}" }]);
        }

        // Seven saves leave exactly five backups, and the one holding "Save 0" is among those
        // pruned.
        var backups = Directory.GetFiles(_directory, "profiles.json.save-*.bak");
        Assert.Equal(5, backups.Length);
        Assert.DoesNotContain(backups, path => File.ReadAllText(path).Contains("Save 0"));
    }

    [Fact]
    public void ImportTakesBackWhatExportWrote()
    {
        var store = new ProfileStore(_directory);
        var path = FileIn("export.json");
        store.Export(new ClickerProfile { Name = "Shared", IsBuiltInDefault = true, FixedX = 12 }, path);

        var imported = store.Import(path);

        // IsBuiltInDefault is not taken back on import, so a shared profile cannot pose as the
        // built-in one.
        Assert.Equal(("Shared", 12, false), (imported.Name, imported.FixedX, imported.IsBuiltInDefault));
        // A schema version 1 file is brought up to the current version on import.
        Assert.Equal(ClickerProfile.CurrentSchemaVersion, store.Import(FileIn("old.json", "{\"SchemaVersion\":1}")).SchemaVersion);
    }

    [Theory]
    [InlineData("{\"SchemaVersion\":3}", "ProfileInvalid")]
    [InlineData("{\"Name\":\"x\"}", "ProfileInvalid")]
    [InlineData("[1,2]", "ProfileInvalid")]
    [InlineData("not json", "ProfileInvalid")]
    [InlineData("{\"SchemaVersion\":2,\"Milliseconds\":0}", "IntervalPositive")]
    public void ImportRefusesWhatIsNotAValidProfile(string text, string key)
    {
        var path = FileIn("import.json", text);

        Assert.Equal(key, Assert.Throws<UserFacingException>(() => new ProfileStore(_directory).Import(path)).ResourceKey);
    }

    private static RunHistoryEntry Run(string profile, int day) =>
        new(new DateTime(2026, 1, day, 8, 0, 0, DateTimeKind.Utc), profile, LocationMode.FixedPoint, EngineStopReason.Completed, 3, 6, 1500);

    [Fact]
    public void HistoryLoadsNewestFirstAndClears()
    {
        var history = new RunHistoryService(_directory);
        history.Append(Run("first", 1));
        history.Append(Run("third", 3));
        history.Append(Run("second", 2));

        // Entries come back ordered by start time, not by the order they were appended.
        Assert.Equal(["third", "second", "first"], new RunHistoryService(_directory).Load().Select(entry => entry.ProfileName));
        history.Clear();
        Assert.Empty(history.Load());
    }

    [Fact]
    public void CsvQuotesFieldsThatNeedIt()
    {
        var history = new RunHistoryService(_directory);
        history.Append(Run("plain", 1));
        history.Append(Run("say \"hi\", twice", 2));
        history.Append(Run("two\nlines", 3));
        var path = FileIn("history.csv");

        history.ExportCsv(path);

        // Rows end in CRLF and run newest first. Fields holding a quote, comma or newline are
        // wrapped in quotes, with inner quotes doubled and the newline kept as is.
        Assert.Equal(
            "Started (UTC),Profile,Mode,Result,Actions,Clicks,Elapsed (ms)\r\n" +
            "2026-01-03 08:00:00Z,\"two\nlines\",FixedPoint,Completed,3,6,1500\r\n" +
            "2026-01-02 08:00:00Z,\"say \"\"hi\"\", twice\",FixedPoint,Completed,3,6,1500\r\n" +
            "2026-01-01 08:00:00Z,plain,FixedPoint,Completed,3,6,1500\r\n",
            File.ReadAllText(path));
    }
}
