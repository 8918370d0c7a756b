/*
 * Keeps one PostgresConfig in a per-user application-data file, stored as UTF-8 JSON and encrypted
 * with DPAPI for the current user. Load and Save swallow every exception, so callers never see a
 * read or write failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlviFen.App;

/// <summary>Configuração de uma conexão PostgreSQL.</summary>
public sealed class PostgresConfig
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5433;
    public string User { get; set; } = "alfasnippets";
    public string Password { get; set; } = "<password>";
    public string Database { get; set; } = "alfasnippets";
    public bool Enabled { get; set; } = true;
}

/// <summary>Persiste a configuração PostgreSQL em %APPDATA%\AlviFen\pg.dat cifrada com o DPAPI do Windows.</summary>
public static class PostgresConfigStore
{
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "pg.dat");

    public static PostgresConfig Load()
    {
        try
        {
            // A missing file, a JSON null, or any failure to read, decrypt or parse yields a new
            // config with the default values.
            if (!File.Exists(Path)) return new PostgresConfig();
            var protectedBytes = File.ReadAllBytes(Path);
            var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return System.Text.Json.JsonSerializer.Deserialize<PostgresConfig>(Encoding.UTF8.GetString(raw)) ?? new PostgresConfig();
        }
        catch { return new PostgresConfig(); }
    }

    public static void Save(PostgresConfig cfg)
    {
        try
        {
            // The folder must exist before WriteAllBytes, and CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var raw = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(cfg));
            // CurrentUser scope means Load can decrypt the file only under the same Windows
            // account.
            var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Path, protectedBytes);
        }
        catch { /* ignora falha de persistência */ }
    }
}
