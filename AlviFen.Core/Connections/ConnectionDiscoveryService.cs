namespace AlviFen.Core.Connections;

/// <summary>
/// Enumerates ODBC DSNs from both registry views / scopes and returns them sorted.
/// Stateless — the registry reader is injected for testability.
/// </summary>
public sealed class ConnectionDiscoveryService
{
    private readonly IRegistryReader _reader;
    public ConnectionDiscoveryService(IRegistryReader reader) => _reader = reader;

    /// <summary>
    /// Up to four passes (System/User × 64/32-bit). There is no de-duplication, so a DSN registered
    /// in both views appears once per platform, and in both scopes once per scope.
    /// </summary>
    public IReadOnlyList<DsnInfo> Discover()
    {
        (Microsoft.Win32.RegistryHive Hive, DsnScope Scope)[] scopes =
            { (Microsoft.Win32.RegistryHive.LocalMachine, DsnScope.System),
              (Microsoft.Win32.RegistryHive.CurrentUser, DsnScope.User) };
        (Microsoft.Win32.RegistryView View, OdbcPlatform Platform)[] views =
            { (Microsoft.Win32.RegistryView.Registry64, OdbcPlatform.X64),
              (Microsoft.Win32.RegistryView.Registry32, OdbcPlatform.X86) };

        var found = new List<DsnInfo>();
        foreach (var (hive, scope) in scopes)
        {
            foreach (var (view, platform) in views)
            {
                // A missing key yields an empty sequence here, so an absent hive or view simply
                // adds nothing.
                foreach (var (name, driver) in _reader.ReadDataSources(hive, view))
                    found.Add(new DsnInfo(name, scope, platform, driver));
            }
        }

        // Sorted by name (case-insensitive), then by platform.
        return found
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Platform)
            .ToList();
    }
}
