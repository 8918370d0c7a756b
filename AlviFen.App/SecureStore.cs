using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlviFen.App;

/// <summary>
/// Persiste a sessão logada (e-mail + senha) no <c>%APPDATA%\AlviFen\session.dat</c>, protegida
/// com DPAPI (CurrentUser). Se o arquivo estiver corrompido, ele é ignorado.
/// </summary>
public static class SecureStore
{
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "session.dat");

    public sealed record Credentials(string Email, string Password);

    public static void Save(Credentials c)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var json = JsonSerializer.Serialize(c);
            // CurrentUser scope means only the same Windows user can decrypt the file.
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Path, enc);
        }
        catch { /* best-effort: se o disco estiver protegido, segue só na sessão */ }
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be decrypted (for example, under another user)
    /// or does not hold valid JSON.
    /// </summary>
    public static Credentials? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var enc = File.ReadAllBytes(Path);
            var dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Credentials>(Encoding.UTF8.GetString(dec));
        }
        catch { return null; }
    }

    /// <summary>
    /// Delete failures are swallowed, so the saved session may still be there afterwards.
    /// </summary>
    public static void Clear()
    {
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
    }
}
