namespace AlviFen.Core.Connections;

/// <summary>
/// Identifies Sybase SQL Anywhere / Adaptive Server Anywhere driver names and filters DSNs to
/// them by name matching.
/// </summary>
public static class SybaseDrivers
{
    // Driver names confirmed on this machine contain "Sybase SQL Anywhere", "Adaptive Server
    // Anywhere", "iAnywhere" and "Anywhere" — all contain one of these tokens case-insensitively.
    private static readonly string[] Tokens = { "anywhere", "sybase", "ianywhere", "adaptive server" };

    public static bool IsSybase(string? driver)
    {
        // Reader DSNs with a missing driver arrive as "" and are never matched.
        if (string.IsNullOrWhiteSpace(driver)) return false;
        // Invariant lowering keeps matching culture-independent. "anywhere" already covers
        // "ianywhere", so token order never changes the result.
        string d = driver.ToLowerInvariant();
        foreach (string t in Tokens)
            if (d.Contains(t)) return true;
        return false;
    }

    public static IEnumerable<DsnInfo> OnlySybase(IEnumerable<DsnInfo> dsns) =>
        dsns.Where(d => IsSybase(d.Driver));
}
