namespace FreeAutoClicker.App.Services;

/// <summary>
/// Removes only app-generated ordinary-save backups that this pruning pass can
/// freshly identify. Preserved-source and checksum artifacts are intentionally
/// outside this bounded recovery tier.
/// </summary>
internal static class BackupRetentionService
{
    internal const int MaximumOrdinaryBackups = 5;
    private const long MaximumOrdinaryBackupBytes = 16L * 1024L * 1024L;

    public static void PruneOrdinarySaveBackups(string primaryPath)
    {
        var fullPath = Path.GetFullPath(primaryPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        try
        {
            var prefix = Path.GetFileName(fullPath) + ".save-";
            // The Where clause re-checks the prefix and suffix with ordinal, case-sensitive
            // comparison. Ties on write time fall back to descending name order, so the sort is
            // repeatable.
            var backups = new DirectoryInfo(directory)
                .EnumerateFiles(prefix + "*.bak", SearchOption.TopDirectoryOnly)
                .Where(file => file.Name.StartsWith(prefix, StringComparison.Ordinal) &&
                               file.Name.EndsWith(".bak", StringComparison.Ordinal))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.Ordinal)
                .ToList();
            long retainedBytes = 0;
            for (var index = 0; index < backups.Count; index++)
            {
                var file = backups[index];
                // The index counts every backup in newest-first order, including ones deleted for
                // size, so only the five newest can be kept. The subtraction form cannot overflow.
                // Example: with 10 MiB kept, a 7 MiB file fails (10 > 16-7) and is deleted, but a
                // later 5 MiB file is still kept.
                if (index < MaximumOrdinaryBackups &&
                    retainedBytes <= MaximumOrdinaryBackupBytes - Math.Min(file.Length, MaximumOrdinaryBackupBytes))
                {
                    retainedBytes += file.Length;
                    continue;
                }

                try
                {
                    file.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
