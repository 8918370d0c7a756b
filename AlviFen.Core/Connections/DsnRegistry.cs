using Microsoft.Win32;

namespace AlviFen.Core.Connections;

/// <summary>
/// Reads an ODBC DSN's saved attributes from the Windows registry: the registered driver
/// name from ...\ODBC\ODBC.INI\ODBC Data Sources and the DSN key's value pairs. Probes
/// LocalMachine first, then CurrentUser, in the calling process's registry view.
/// </summary>
public static class DsnRegistry
{
    /// <param name="DriverName">Driver value from ODBC Data Sources, or null when missing.</param>
    /// <param name="Values">The DSN key's raw value pairs; empty when the DSN is unregistered.</param>
    public sealed record DsnAttributes(string? DriverName, IReadOnlyDictionary<string, string> Values);

    public static DsnAttributes Read(string dsnName)
    {
        // The first hive holding a key for the DSN wins.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            // The driver is looked up in the same hive as the values, so it can be null even when
            // the values are found.
            string? driver = LookupDriverName(root, dsnName);
            IReadOnlyDictionary<string, string>? values = LookupValues(root, dsnName);
            // A hive listing the DSN only under ODBC Data Sources, without its own key, is skipped
            // and the next hive is tried.
            if (values is not null)
                return new DsnAttributes(driver, values);
        }

        // Unregistered in both hives gives a null driver and an empty, case-sensitive dictionary.
        return new DsnAttributes(null, new Dictionary<string, string>());
    }

    private static string? LookupDriverName(RegistryKey root, string dsnName)
    {
        try
        {
            using RegistryKey? sources = root.OpenSubKey(
                @"Software\ODBC\ODBC.INI\ODBC Data Sources");
            return sources?.GetValue(dsnName)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static IReadOnlyDictionary<string, string>? LookupValues(RegistryKey root, string dsnName)
    {
        try
        {
            using RegistryKey? key = root.OpenSubKey(@"Software\ODBC\ODBC.INI\" + dsnName);
            if (key is null) return null;

            // Case-insensitive so callers can look up attributes in any casing.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in key.GetValueNames())
                dict[name] = key.GetValue(name)?.ToString() ?? "";
            return dict;
        }
        catch
        {
            // Any read failure, such as denied access, counts as absent, so the next hive still
            // gets probed.
            return null;
        }
    }
}
