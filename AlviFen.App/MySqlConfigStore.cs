/*
 * Keeps the MySQL settings as JSON, encrypted with Windows DPAPI in current-user scope, so only
 * that Windows account can decrypt them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlviFen.App;

/// Credenciais do MySQL persistidas cifradas (DPAPI) em
/// %APPDATA%\AlviFen\mysql.dat.
public static class MySqlConfigStore
{
    private static string Path => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "AlviFen", "mysql.dat");

    public static MySqlConfig Load()
    {
        try
        {
            // A missing file, a blob that will not decrypt, or invalid JSON all end in a default
            // MySqlConfig instead of an exception.
            if (File.Exists(Path))
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(Path), null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<MySqlConfig>(Encoding.UTF8.GetString(plain)) ?? new MySqlConfig();
            }
        }
        catch { }
        return new MySqlConfig();
    }

    public static void Save(MySqlConfig cfg)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cfg));
            // Any failure here is swallowed, so the caller gets no sign that nothing was saved.
            File.WriteAllBytes(Path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }
        catch { }
    }
}
