using System.Diagnostics;
using System.IO;
using System.Text;

namespace AlviFen.App;

/// <summary>Um CLI de IA encontrado na máquina.</summary>
public sealed record AiAgentInfo(string Display, AiKind Kind, string Command);

/// <summary>
/// Localiza os CLIs de IA (claude, codex, antigravity) e conversa com eles em modo não interativo.
/// O prompt vai pela entrada padrão (sem limite de tamanho da linha de comando) e a resposta é a saída padrão:
/// <c>claude -p</c>, <c>codex exec -</c>, <c>antigravity -p</c>.
/// </summary>
public static class AiAgents
{
    /// <summary>
    /// This order is the order Detect returns, and AssistantPanel selects the first one found by
    /// default.
    /// </summary>
    private static readonly (AiKind Kind, string Display, string Name)[] Known =
    {
        (AiKind.Claude, "Claude", "claude"),
        (AiKind.Codex, "Codex", "codex"),
        (AiKind.Antigravity, "Antigravity", "antigravity"),
    };

    /// <summary>Os agentes cujo comando existe no PATH.</summary>
    public static List<AiAgentInfo> Detect()
    {
        var list = new List<AiAgentInfo>();
        foreach (var (kind, display, name) in Known)
            if (FindCommand(name) is { } path) list.Add(new AiAgentInfo(display, kind, path));
        return list;
    }

    private static string? FindCommand(string name)
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // A missing PATH gives one empty entry, which the filter below drops, so nothing is found.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        // On Windows only these extensions are tried, never the bare name. Directories are
        // searched in PATH order, and within each directory the first extension that exists wins.
        var exts = windows ? new[] { ".exe", ".cmd", ".bat" } : new[] { "" };
        foreach (var dir in dirs.Where(d => d.Trim().Length > 0))
            foreach (var ext in exts)
            {
                try
                {
                    // Quotes around PATH entries are stripped. An entry with invalid path
                    // characters throws here and is skipped.
                    var p = Path.Combine(dir.Trim().Trim('"'), name + ext);
                    if (File.Exists(p)) return p;
                }
                catch { /* entrada inválida no PATH */ }
            }
        return null;
    }

    /// <summary>Roda o CLI do agente com o prompt e devolve a resposta. Cancelar mata o processo.</summary>
    public static async Task<string> AskAsync(AiAgentInfo agent, string prompt, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(agent.Command)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (agent.Kind == AiKind.Codex) { psi.ArgumentList.Add("exec"); psi.ArgumentList.Add("-"); }
        else psi.ArgumentList.Add("-p");

        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"Não foi possível iniciar {agent.Display}.");
        // Both outputs are drained before the prompt is written, so a child that fills a pipe
        // cannot block while we are still writing.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // Kill(true) ends the whole process tree. A process that has already exited makes Kill
        // throw, which is ignored.
        using (ct.Register(() => { try { p.Kill(true); } catch { } }))
        {
            try
            {
                // No BOM, so the CLI does not receive it as the first characters of the prompt.
                var bytes = new UTF8Encoding(false).GetBytes(prompt);
                await p.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
                // Closing stdin is the end-of-prompt signal, because the CLIs read until EOF.
                p.StandardInput.Close();
            }
            catch (IOException) { /* o processo saiu antes de ler tudo: o erro vem abaixo */ }
            await p.WaitForExitAsync();
            var output = await stdout;
            var error = await stderr;
            // A killed process exits non-zero, so cancellation is checked first and reported as
            // cancellation, not as a failure.
            ct.ThrowIfCancellationRequested();
            if (p.ExitCode != 0)
                throw new InvalidOperationException($"{agent.Display} terminou com código {p.ExitCode}: {(error.Trim().Length > 0 ? error.Trim() : output.Trim())}");
            if (output.Trim().Length == 0)
                throw new InvalidOperationException($"{agent.Display} não respondeu nada. {error.Trim()}");
            return output.Trim();
        }
    }
}
