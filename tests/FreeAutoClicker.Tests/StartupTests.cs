using FreeAutoClicker.App.Services;
using Xunit;

namespace FreeAutoClicker.Tests;

public sealed class CommandLineOptionsTests
{
    [Fact]
    public void OptionsAndModesAreRead()
    {
        // Option names ignore case, and a value containing a space is kept whole.
        var options = CommandLineOptions.Parse(["--data-dir", "data", "--IMPORT", "a b.json"]);
        Assert.Equal((CommandLineMode.Normal, "data", "a b.json"), (options.Mode, options.DataDirectory, options.ImportProfile));

        Assert.Equal(CommandLineMode.Normal, CommandLineOptions.Parse([]).Mode);
        Assert.Equal(CommandLineMode.Help, CommandLineOptions.Parse(["/?"]).Mode);
        // A help flag wins even after other valid options.
        Assert.Equal(CommandLineMode.Help, CommandLineOptions.Parse(["--data-dir", "x", "-h"]).Mode);
        Assert.Equal(CommandLineMode.Version, CommandLineOptions.Parse(["--version"]).Mode);
    }

    /// <summary>
    /// Refused: unknown options, an option missing its value, and a value that is itself an option.
    /// </summary>
    [Theory]
    [InlineData("--unknown")]
    [InlineData("--data-dir")]
    [InlineData("--import")]
    [InlineData("--import", "--help")]
    public void InvalidFormsAreRefused(params string[] args) =>
        Assert.Equal(CommandLineMode.Invalid, CommandLineOptions.Parse(args).Mode);
}

public sealed class SingleInstanceCoordinatorTests
{
    /// <summary>
    /// A unique id keeps parallel tests and other runs from sharing one coordinator.
    /// </summary>
    private static string NewProductId() => "FreeAutoClicker.Tests." + Guid.NewGuid().ToString("N");

    [Fact]
    public void SecondInstanceSignalsTheFirstListener()
    {
        var productId = NewProductId();
        using var primary = new SingleInstanceCoordinator(productId);
        using var activated = new SemaphoreSlim(0);
        primary.StartListening(() => activated.Release());
        using var second = new SingleInstanceCoordinator(productId);

        Assert.True(primary.IsPrimary);
        Assert.False(second.IsPrimary);
        Assert.True(second.SignalPrimary());
        Assert.True(activated.Wait(TimeSpan.FromSeconds(5)));
        // A second signal also arrives, so the primary keeps listening after the first activation.
        Assert.True(second.SignalPrimary());
        Assert.True(activated.Wait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void SignalWithoutAListeningPrimaryFails()
    {
        using var coordinator = new SingleInstanceCoordinator(NewProductId());

        Assert.False(coordinator.SignalPrimary());
    }
}
