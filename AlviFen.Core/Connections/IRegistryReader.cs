using Microsoft.Win32;

namespace AlviFen.Core.Connections;

/// <summary>
/// Abstraction over the ODBC DSN registry store so discovery is testable and portable.
/// Real implementation (Windows registry) lives in RegistryReader.cs.
/// </summary>
public interface IRegistryReader
{
    /// <summary>
    /// DSNs (name → driver) registered under the given hive/view. Returns an empty list if
    /// the key is absent; never throws for a missing key.
    /// </summary>
    IReadOnlyList<(string Name, string Driver)> ReadDataSources(RegistryHive hive, RegistryView view);
}
