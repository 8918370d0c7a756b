using Microsoft.Win32;

namespace AlviFen.Core.Connections;

/// <summary>
/// Reads DSNs from the ODBC registry hives (Windows only). ODBC keeps them under
/// Software\ODBC\ODBC.INI\ODBC Data Sources, one value per DSN (name → driver). On x64,
/// {HKLM,HKCU}\Software\ODBC holds the 64-bit DSNs and the WOW6432Node key sibling holds
/// the 32-bit DSNs, so the two views are probed separately.
/// </summary>
public sealed class RegistryReader : IRegistryReader
{
    private const string DataSourcesPath = @"Software\ODBC\ODBC.INI\ODBC Data Sources";

    public IReadOnlyList<(string Name, string Driver)> ReadDataSources(RegistryHive hive, RegistryView view)
    {
        var result = new List<(string Name, string Driver)>();
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = baseKey.OpenSubKey(DataSourcesPath);
            if (key is null) return result;

            foreach (string? name in key.GetValueNames())
            {
                // The key's unnamed default value has an empty name and is not a DSN.
                if (string.IsNullOrEmpty(name)) continue;
                // Non-string values go through ToString and a null becomes "".
                string driver = key.GetValue(name)?.ToString() ?? "";
                result.Add((name, driver));
            }
        }
        catch (Exception)
        {
            // A missing/denied hive or view is not fatal — the other view/scope may still hold
            // DSNs, so partial results are fine.
        }
        // After a failure part-way through the loop, the entries already read are still returned.
        return result;
    }
}
