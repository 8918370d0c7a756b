using System.IO;
using AlviFen.Core.Connections;

namespace AlviFen.App;

/// <summary>
/// Localiza o executável do worker de acordo com a plataforma ODBC (x86/x64).
/// </summary>
public static class WorkerLocator
{
    /// <summary>
    /// Any platform other than X64 is treated as 32-bit and resolves to the x86 worker.
    /// </summary>
    public static string Resolve(OdbcPlatform platform)
    {
        var suffix = platform == OdbcPlatform.X64 ? "64" : "32";

        // The first existing path wins, so published layouts take precedence over repository build
        // artifacts.
        foreach (var candidate in Candidates(suffix))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        throw new FileNotFoundException(
            $"Worker de {(platform == OdbcPlatform.X64 ? "64" : "32")} bits não encontrado " +
            $"(Worker{suffix}.exe). Rode build.ps1 para publicar os workers.");
    }

    private static IEnumerable<string> Candidates(string suffix)
    {
        var baseDir = AppContext.BaseDirectory;
        var platformDir = suffix == "64" ? "x64" : "x86";

        // Publicado (layout canônico): workers/<x64|x86>/Worker<suffix>.exe
        yield return Path.Combine(baseDir, "workers", platformDir, $"Worker{suffix}.exe");
        yield return Path.Combine(baseDir, "workers", $"Worker{suffix}.exe");

        // Layout legado / DLL-side-by-side: ao lado do executável do App
        yield return Path.Combine(baseDir, $"AlviFen.Worker{suffix}.exe");

        // Desenvolvimento: debug/release a partir da raiz do repositório
        var repoRoot = FindRepoRoot(baseDir);
        // Candidates is a lazy iterator, so the repository search only runs after every earlier
        // path was missing.
        if (repoRoot is not null)
            yield return Path.Combine(repoRoot, "artifacts", "workers", $"Worker{suffix}.exe");
    }

    /// <summary>
    /// Walks up parent directories until one holds AlviFen.sln, returning null once past the
    /// filesystem root.
    /// </summary>
    private static string? FindRepoRoot(string start)
    {
        var dir = new DirectoryInfo(start);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "AlviFen.sln")))
                return dir.FullName;
            dir = dir.Parent;
        }

        return null;
    }
}
