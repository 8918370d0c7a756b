using System;

namespace AlviFen.App;

/// <summary>
/// Display timezone helper. Resolves the Cuiabá time zone so every DateTime
/// we show is converted consistently on any platform.
/// </summary>
public static class Tz
{
    // Resolution order:
    //   1) "Central Brazilian Standard Time" — Windows id.
    //   2) "America/Cuiaba" — IANA id.
    //   3) Last resort: synthesize a fixed UTC-4 zone. Same offset, but no DST
    //      history.
    private static readonly TimeZoneInfo Cuiaba = Resolve();

    private static TimeZoneInfo Resolve()
    {
        string[] candidates = { "Central Brazilian Standard Time", "America/Cuiaba" };
        foreach (var id in candidates)
        {
            // An id unknown on this OS throws, so the next candidate is tried.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { }
        }
        return TimeZoneInfo.CreateCustomTimeZone("Cuiaba", TimeSpan.FromHours(-4), "Cuiabá (UTC-4)", "Cuiabá");
    }

    /// <summary>
    /// A UTC DateTime converts from UTC, and any other Kind converts from the machine's local zone.
    /// For example, 15:00 UTC shows as 11:00.
    /// </summary>
    public static DateTime ToCuiaba(DateTime dt) => TimeZoneInfo.ConvertTime(dt, Cuiaba);
    /// <summary>
    /// The "/" and ":" in the format take the current culture's separators.
    /// </summary>
    public static string Format(DateTime dt) => ToCuiaba(dt).ToString("dd/MM/yyyy HH:mm:ss");
}
