using System.IO;
using AlviFen.Core.Data;

namespace AlviFen.App;

/// <summary>Lê os hosts do ~/.ssh/config (blocos Host sem curingas).</summary>
public static class SshConfig
{
    public static IEnumerable<SshHostEntry> LoadHosts()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");
        var result = new List<SshHostEntry>();
        string[] lines;
        try { if (!File.Exists(path)) return result; lines = File.ReadAllLines(path); }
        catch { return result; }

        List<string> aliases = new();
        string? hostName = null, user = null;
        bool hasKey = false;
        void Flush()
        {
            foreach (var a in aliases) result.Add(new SshHostEntry(a, hostName, user, hasKey));
            aliases = new(); hostName = null; user = null; hasKey = false;
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int sep = line.IndexOfAny(new[] { ' ', '\t', '=' });
            var key = sep < 0 ? line : line.Substring(0, sep);
            var value = sep < 0 ? "" : line.Substring(sep + 1).Trim().TrimStart('=').Trim().Trim('"');
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase) || key.Equals("Match", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                if (key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    aliases = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(a => a.IndexOfAny(new[] { '*', '?', '!' }) < 0).ToList();
            }
            else if (key.Equals("HostName", StringComparison.OrdinalIgnoreCase)) hostName = value;
            else if (key.Equals("User", StringComparison.OrdinalIgnoreCase)) user = value;
            else if (key.Equals("IdentityFile", StringComparison.OrdinalIgnoreCase)) hasKey = value.Length > 0;
        }
        Flush();
        return result;
    }
}
