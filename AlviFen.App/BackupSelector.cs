/*
 * Picks the newest backup archive from a file listing, counting only .rar, .zip and .7z names.
 * Each file is dated by the later of its modification time and a date embedded in its name. Ties
 * on that date are broken by name, descending and case-insensitive.
 */
using System.Text.RegularExpressions;

namespace AlviFen.App;

public static class BackupSelector
{
    public static BackupFile? SelectLatest(IEnumerable<BackupFile> files)
    {
        var archives = files.Where(f => IsArchive(f.Name)).ToList();
        // An empty or archive-free listing yields null.
        if (archives.Count == 0) return null;

        return archives
            .OrderByDescending(EffectiveDate)
            .ThenByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    public static DateTime EffectiveDate(BackupFile f)
    {
        // A name without a usable date maps to MinValue, so Modified always wins.
        var embeddedDate = ParseEmbeddedDate(f.Name) ?? DateTime.MinValue;
        return f.Modified > embeddedDate ? f.Modified : embeddedDate;
    }

    public static DateTime? ParseEmbeddedDate(string name)
    {
        // Expects day-month-year and hour h minute inside square brackets.
        var match = Regex.Match(name, @"\[(\d{2})-(\d{2})-(\d{4})_(\d{2})h(\d{2})\]");
        if (!match.Success)
            return null;

        try
        {
            // Out-of-range values such as month 13 make the constructor throw, which returns null
            // instead.
            return new DateTime(
                int.Parse(match.Groups[3].Value),
                int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[1].Value),
                int.Parse(match.Groups[4].Value),
                int.Parse(match.Groups[5].Value),
                0);
        }
        catch { return null; }
    }

    public static bool IsArchive(string name) =>
        name.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);
}
