using System.Diagnostics;
using System.IO;
using System.Text;

namespace AlviFen.App;

/// <summary>
/// Restaura a base de um cliente: pega o backup mais recente da pasta de rede, copia para a pasta local,
/// para o serviço, extrai, sobe o serviço com o .db restaurado e roda o dicionário.
/// Os comandos vêm de <see cref="RestoreSettings"/>, com {archive}, {outdir}, {service}, {db} e {dictionary}.
/// Cada passo é relatado em uma linha; um passo que falha interrompe com exceção.
/// </summary>
public static class ClientRestoreService
{
    /// <summary>
    /// The order matters: the service is stopped before extraction, and the .db is resolved again
    /// afterwards. The checks below run before anything is touched.
    /// </summary>
    public static async Task RestoreAsync(ClientProfile client, RestoreSettings settings, IProgress<string> progress)
    {
        if (string.IsNullOrWhiteSpace(client.NetworkBackupPath) || !Directory.Exists(client.NetworkBackupPath))
            throw new InvalidOperationException($"Pasta de backups não encontrada: {client.NetworkBackupPath}");
        if (string.IsNullOrWhiteSpace(client.LocalRestoreFolder))
            throw new InvalidOperationException("Informe a pasta local para restaurar.");
        if (string.IsNullOrWhiteSpace(client.ServiceName))
            throw new InvalidOperationException("Informe o nome do serviço (dbsrv -n).");

        // 1. backup mais recente na rede
        progress.Report($"Procurando backups em {client.NetworkBackupPath}...");
        // Only top-level files are listed. BackupSelector picks which ones count as backups.
        var files = new DirectoryInfo(client.NetworkBackupPath).GetFiles()
            .Select(f => new BackupFile(f.Name, f.FullName, f.LastWriteTime));
        var latest = BackupSelector.SelectLatest(files)
            ?? throw new InvalidOperationException("Nenhum backup (.rar/.zip/.7z) na pasta de rede.");
        progress.Report($"Backup mais recente: {latest.Name} ({BackupSelector.EffectiveDate(latest):dd/MM/yyyy HH:mm}).");

        // 2. cópia local (reaproveitada se já é a mesma)
        var outdir = client.LocalRestoreFolder;
        Directory.CreateDirectory(outdir);
        var archive = Path.Combine(outdir, latest.Name);
        var src = new FileInfo(latest.FullPath);
        var local = new FileInfo(archive);
        // The copy is reused only when both size and modification time match.
        if (local.Exists && local.Length == src.Length && local.LastWriteTime == src.LastWriteTime)
            progress.Report("Cópia local já existe: " + archive);
        else
        {
            progress.Report($"Copiando para {outdir} ({src.Length / 1024.0 / 1024.0:0.0} MB)...");
            await Task.Run(() => File.Copy(src.FullName, archive, true));
            // The source timestamp is set explicitly so the check above recognises this copy on
            // the next run.
            File.SetLastWriteTime(archive, src.LastWriteTime);
        }

        // Before extraction this may be an older .db or null. It is used only to fill the stop and
        // extract templates, with "" when null.
        var dbPath = DatabasePath(client, outdir);
        // Plain text substitution, with no quoting added. Paths containing spaces need quotes in
        // the template itself.
        string Fill(string template, string db) => template
            .Replace("{archive}", archive).Replace("{outdir}", outdir).Replace("{service}", client.ServiceName)
            .Replace("{db}", db).Replace("{dictionary}", DictionaryPath(client, outdir));

        // 3. para o serviço (se não estava rodando, segue)
        if (!string.IsNullOrWhiteSpace(settings.StopServiceCommandTemplate))
        {
            progress.Report($"Parando o serviço {client.ServiceName}...");
            var (code, output) = await RunAsync(Shell(Fill(settings.StopServiceCommandTemplate, dbPath ?? "")));
            // A failed stop is tolerated, because the service may not have been running.
            if (code != 0) progress.Report($"Serviço não parado (código {code}; talvez já estivesse parado). {Tail(output)}".TrimEnd());
        }

        // 4. extrai
        if (string.IsNullOrWhiteSpace(settings.ExtractorPath))
            throw new InvalidOperationException("Extrator não configurado (Configurações...).");
        progress.Report($"Extraindo {latest.Name}...");
        // The extractor runs directly, not through the shell, with its arguments as a single
        // string.
        var (xcode, xout) = await RunAsync(new ProcessStartInfo(settings.ExtractorPath, Fill(settings.ExtractorArgsTemplate, dbPath ?? "")));
        if (xcode != 0) throw new InvalidOperationException($"Extração falhou (código {xcode}). {Tail(xout)}".TrimEnd());

        // 5. sobe o serviço com o .db restaurado
        dbPath = DatabasePath(client, outdir) ?? throw new InvalidOperationException($"Nenhum arquivo .db em {outdir} após extrair.");
        progress.Report($"Iniciando o serviço {client.ServiceName} com {Path.GetFileName(dbPath)}...");
        await StartServerAsync(Shell(Fill(settings.ServiceCommandTemplate, dbPath)));
        progress.Report("Serviço iniciado.");

        // 6. dicionário
        if (!string.IsNullOrWhiteSpace(client.DictionaryFile) && !string.IsNullOrWhiteSpace(settings.DictionaryCommandTemplate))
        {
            progress.Report("Restaurando o dicionário...");
            var (dcode, dout) = await RunAsync(Shell(Fill(settings.DictionaryCommandTemplate, dbPath)));
            if (dcode != 0) throw new InvalidOperationException($"Dicionário falhou (código {dcode}). {Tail(dout)}".TrimEnd());
        }

        progress.Report($"Restauração de {client.Name} concluída.");
    }

    /// <summary>O .db informado no cliente, ou o .db mais recente da pasta local (subpastas inclusive).</summary>
    private static string? DatabasePath(ClientProfile client, string outdir)
    {
        if (!string.IsNullOrWhiteSpace(client.DatabaseFileName))
        {
            var p = Path.IsPathRooted(client.DatabaseFileName) ? client.DatabaseFileName : Path.Combine(outdir, client.DatabaseFileName);
            return File.Exists(p) ? p : null;
        }
        // Subfolders are included, and the newest .db by modification time wins. Returns null when
        // there is none.
        return new DirectoryInfo(outdir).GetFiles("*.db", SearchOption.AllDirectories)
            .OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName;
    }

    private static string DictionaryPath(ClientProfile client, string outdir) =>
        string.IsNullOrWhiteSpace(client.DictionaryFile) || Path.IsPathRooted(client.DictionaryFile)
            ? client.DictionaryFile
            : Path.Combine(outdir, client.DictionaryFile);

    /// <summary>Linha de comando completa pelo shell do sistema (cmd no Windows, sh no resto).</summary>
    private static ProcessStartInfo Shell(string commandLine)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            return new ProcessStartInfo("cmd.exe", "/c \"" + commandLine + "\"");
        var psi = new ProcessStartInfo("/bin/sh");
        // ArgumentList passes the whole command line to sh -c as one argument, without re-quoting.
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(commandLine);
        return psi;
    }

    private static async Task<(int code, string output)> RunAsync(ProcessStartInfo psi)
    {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using var p = Process.Start(psi)!;
        // Both pipes are read concurrently, so a child blocked on a full stderr pipe cannot stall
        // the stdout read.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // stdout first, then stderr, joined by a newline. A blank side leaves no extra line after
        // Trim.
        return (p.ExitCode, ((await stdout) + Environment.NewLine + (await stderr)).Trim());
    }

    /// <summary>O servidor (dbsrv) fica rodando: só falha se sair com erro nos primeiros segundos.</summary>
    private static async Task StartServerAsync(ProcessStartInfo psi)
    {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        var output = new StringBuilder();
        // Not awaited to completion: the server stays running after this method returns.
        var p = Process.Start(psi)!;
        // The handlers run on pool threads, hence the lock on the shared builder.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Waits at most 5 seconds. Still running, or exiting with code 0, both count as started.
        await Task.WhenAny(p.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(5)));
        if (p.HasExited && p.ExitCode != 0)
        {
            string text;
            lock (output) text = output.ToString();
            throw new InvalidOperationException($"O serviço não subiu (código {p.ExitCode}). {Tail(text)}".TrimEnd());
        }
    }

    private static string Tail(string output)
    {
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        return string.Join(" | ", lines.Skip(Math.Max(0, lines.Count - 5)));
    }
}
