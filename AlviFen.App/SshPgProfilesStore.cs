using System.IO;
using System.Text.Json;

namespace AlviFen.App;

/// <summary>Um PostgreSQL alcançável por um host SSH (alias do ~/.ssh/config).</summary>
public sealed class SshPgProfile
{
    public string SshAlias { get; set; } = "";
    public string Label { get; set; } = "";
    public string PgHost { get; set; } = "localhost";
    public int PgPort { get; set; } = 5432;
    public string PgUser { get; set; } = "postgres";
    public string PgPassword { get; set; } = "";
    public string DefaultDb { get; set; } = "postgres";
}

/// <summary>Perfis PostgreSQL-via-SSH salvos em %APPDATA%\AlviFen\ssh-pg.json.</summary>
public static class SshPgProfilesStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "ssh-pg.json");

    public static IEnumerable<SshPgProfile> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<SshPgProfile>>(File.ReadAllText(FilePath)) ?? new List<SshPgProfile>();
        }
        catch { /* arquivo corrompido: sem perfis */ }
        return new List<SshPgProfile>();
    }

    /// <summary>Aliases SSH que têm perfil salvo.</summary>
    public static IEnumerable<string> Hosts() =>
        Load().Select(p => p.SshAlias).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase);
}
