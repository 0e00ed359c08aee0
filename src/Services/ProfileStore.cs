using System.Text.Json;
using System.Text.Json.Nodes;
using FreeAutoClicker.App.Models;

namespace FreeAutoClicker.App.Services;

/// <summary>
/// Keeps every profile in profiles.json in the data directory. Enums are written as numbers,
/// which is why the model fixes their values.
/// </summary>
public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public ProfileStore(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "profiles.json");
    }

    /// <summary>
    /// The saved profiles, or the built-in Default alone before the first save.
    /// </summary>
    public List<ClickerProfile> Load()
    {
        if (!File.Exists(_path))
        {
            return [new ClickerProfile { IsBuiltInDefault = true }];
        }

        return JsonSerializer.Deserialize<List<ClickerProfile>>(File.ReadAllText(_path), JsonOptions) ?? [];
    }

    /// <summary>
    /// Keeps the previous file as an ordinary-save backup before writing, then prunes the
    /// backups.
    /// </summary>
    public void Save(IEnumerable<ClickerProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        if (File.Exists(_path))
        {
            File.Copy(_path, $"{_path}.save-{DateTime.UtcNow:yyyyMMddTHHmmssfffffffZ}.bak");
        }

        File.WriteAllText(_path, JsonSerializer.Serialize(profiles, JsonOptions));
        BackupRetentionService.PruneOrdinarySaveBackups(_path);
    }

    /// <summary>
    /// Reads one exported profile. A file counts as a profile only when it is a JSON object with
    /// a SchemaVersion; an older version is raised to the current one.
    /// </summary>
    public ClickerProfile Import(string path)
    {
        ClickerProfile? profile = null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject node &&
                node["SchemaVersion"] is JsonValue version &&
                version.TryGetValue<int>(out var schemaVersion) &&
                schemaVersion <= ClickerProfile.CurrentSchemaVersion)
            {
                profile = node.Deserialize<ClickerProfile>(JsonOptions);
            }
        }
        catch (JsonException)
        {
        }

        if (profile is null)
        {
            throw new UserFacingException("ProfileInvalid");
        }

        profile.SchemaVersion = ClickerProfile.CurrentSchemaVersion;
        profile.IsBuiltInDefault = false;
        AutoClickEngine.Validate(profile);
        return profile;
    }

    public void Export(ClickerProfile profile, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(profile, JsonOptions));
    }
}
