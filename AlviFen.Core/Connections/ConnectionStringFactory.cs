using System.Text;

namespace AlviFen.Core.Connections;

/// <summary>
/// Builds and parses ODBC connection strings. A DSN-based connection uses
/// <c>DSN=&lt;name&gt;;</c>.
/// </summary>
public static class ConnectionStringFactory
{
    /// <summary>Connection string for a discovered DSN.</summary>
    public static string ForDsn(DsnInfo dsn) => ForDsn(dsn.Name);

    /// <summary>Connection string for a DSN by its (case-insensitive) name.</summary>
    public static string ForDsn(string dsnName)
    {
        if (string.IsNullOrWhiteSpace(dsnName)) throw new ArgumentException("DSN name is required.", nameof(dsnName));
        // Example: "MyDsn" gives "DSN=MyDsn;".
        return "DSN=" + dsnName + ";";
    }

    /// <summary>
    /// Extracts the DSN name from a connection string, or null if it isn't DSN-based.
    /// Used to preserve/display the DSN behind an existing session.
    /// </summary>
    public static string? ExtractDsnName(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return null;
        // ODBC keywords (e.g. DSN) are case-insensitive, so match DSN without regard to case.
        foreach (string entry in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string part = entry.Trim();
            int eq = part.IndexOf('=');
            // Skips entries with no '=' and entries that start with '=' (empty key).
            if (eq <= 0) continue;
            // The first DSN entry wins. Example: "Driver=x; dsn = Prod ;UID=a" gives "Prod".
            if (part[..eq].Trim().Equals("DSN", StringComparison.OrdinalIgnoreCase))
                return part[(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Builds a connection string from a DSN's driver + attributes (the "configured" path, for
    /// Test connection before the DSN is registered):
    /// Driver={..};key=value;... — the Driver attribute and empty values are omitted and the
    /// result always ends with ';'.
    /// </summary>
    public static string FromDsnAttributes(string driverName, IReadOnlyDictionary<string, string> attributes)
    {
        if (string.IsNullOrWhiteSpace(driverName)) throw new ArgumentException("Driver name is required.", nameof(driverName));

        var sb = new StringBuilder();
        sb.Append("Driver={").Append(driverName).Append("};");
        foreach (var (key, value) in attributes)
        {
            // Driver is skipped because Driver={..} is already written first. Empty values are
            // skipped. Example of escaping: the value a}b;c is written as {a}}b;c}.
            if (key.Equals("Driver", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(value)) continue;
            // Valor com ; { ou } vai entre chaves (e } dobrada), senão partiria a connection string.
            sb.Append(key).Append('=').Append(value.IndexOfAny([';', '{', '}']) >= 0 ? "{" + value.Replace("}", "}}") + "}" : value).Append(';');
        }
        return sb.ToString();
    }
}
