namespace FreeAutoClicker.App.Services;

public enum CommandLineMode
{
    Normal,
    Help,
    Version,
    Invalid
}

/// <summary>
/// The parsed command line: --help, --version, --data-dir DIR and --import FILE. Anything else,
/// or an option without its value, makes the whole command line Invalid.
/// </summary>
public sealed class CommandLineOptions
{
    public CommandLineMode Mode { get; private init; }

    public string? DataDirectory { get; private init; }

    public string? ImportProfile { get; private init; }

    public static CommandLineOptions Parse(string[] args)
    {
        var mode = CommandLineMode.Normal;
        string? dataDirectory = null;
        string? importProfile = null;
        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index].ToLowerInvariant())
            {
                case "--help" or "-h" or "/?":
                    mode = CommandLineMode.Help;
                    break;
                case "--version":
                    mode = CommandLineMode.Version;
                    break;
                // A value that is missing, or that is itself an option, leaves the option unusable.
                case "--data-dir" when index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal):
                    dataDirectory = args[++index];
                    break;
                case "--import" when index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal):
                    importProfile = args[++index];
                    break;
                default:
                    return new CommandLineOptions { Mode = CommandLineMode.Invalid };
            }
        }

        return new CommandLineOptions { Mode = mode, DataDirectory = dataDirectory, ImportProfile = importProfile };
    }
}
