/*
 * Tests the transaction-log translator and the client backup restore. Dbtran runs the dbtran
 * script from stubs/sqlany. The restore tests build a network folder of real archives with the 7z
 * command, then run ClientRestoreService with command templates that append each step to a text
 * file. That file's lines show which steps ran and in what order. All files go under one temp
 * folder, created when the class is first used.
 */
using System.Diagnostics;
using AlviFen.App;

namespace AlviFen.Tests;

/// <summary>Analisador de log (dbtran, pelo substituto de stubs/sqlany) e restauração de backup de cliente (com o 7z).</summary>
public class ToolsTests
{
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alvifen_tools_" + Guid.NewGuid().ToString("N"))).FullName;

    private static string StandIn(string name)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AlviFen.sln"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs", "sqlany", name);
    }

    [Fact]
    public async Task Dbtran_TranslatesLogWithUserAndTime_AndFailsOnMissingLog()
    {
        var log = Path.Combine(Dir, "t.log");
        // One log line holding time, user and statement, separated by pipes.
        File.WriteAllText(log, "2024-01-15 10:30|joao|DELETE FROM clientes WHERE id = 7\n");
        var sql = Path.Combine(Dir, "t.sql");

        var (ok, error) = await Dbtran.RunAsync(StandIn("dbtran"), log, sql, userAndTime: true, sinceCheckpoint: false, includeUncommitted: false);
        Assert.True(ok, error);
        // With userAndTime, a comment line naming user and time comes before the statement, and go
        // ends it.
        Assert.Equal(new[] { "--joao-2024-01-15 10:30", "DELETE FROM clientes WHERE id = 7", "go" }, File.ReadAllLines(sql));

        (ok, error) = await Dbtran.RunAsync(StandIn("dbtran"), Path.Combine(Dir, "nao_existe.log"), sql, false, false, false);
        Assert.False(ok);
        Assert.Contains("nao_existe.log", error);
        // On failure no output file is left behind, and the error names the missing log.
        Assert.False(File.Exists(sql));
    }

    [Fact]
    public void BackupSelector_TakesLaterOfModifiedAndNameDate_OnlyArchives()
    {
        // Builds a BackupFile with the same text for both string fields.
        BackupFile F(string name, string modified) => new(name, name, DateTime.Parse(modified));
        // The .zip's modified time is old, but its name date is later than the .7z's modified
        // time. The .txt is newest of all but is not an archive, so it is ignored.
        Assert.Equal("a [15-01-2024_08h00].zip", BackupSelector.SelectLatest(new[]
            { F("a [15-01-2024_08h00].zip", "2020-01-01"), F("b.7z", "2024-01-12"), F("c.txt", "2025-01-01") })!.Name);
        // The .rar's name date is older than the .7z's. Its modified time, however, is later than
        // the .7z's name date, and the later of the two dates is what counts.
        Assert.Equal("a [05-01-2024_08h00].rar", BackupSelector.SelectLatest(new[]
            { F("a [05-01-2024_08h00].rar", "2024-01-20"), F("b [10-01-2024_08h00].7z", "2020-01-01") })!.Name);
        // A bracketed date with an impossible day of month gives null.
        Assert.Null(BackupSelector.ParseEmbeddedDate("a [31-02-2024_08h00].zip"));
        // With no archive in the list, the result is null.
        Assert.Null(BackupSelector.SelectLatest(new[] { F("c.txt", "2025-01-01") }));
    }

    /// <summary>Pasta de rede com três backups datados (cada um com base.db contendo o próprio nome) e um .txt.</summary>
    private static ClientProfile Client(string name)
    {
        var net = Directory.CreateDirectory(Path.Combine(Dir, name, "rede")).FullName;
        foreach (var (file, modified) in new[] { ("cli [10-01-2024_08h00].zip", "2024-01-10"), ("cli [20-01-2024_08h00].7z", "2024-01-20"),
                                                 ("cli [15-01-2024_08h00].zip", "2024-01-15"), ("leia.txt", "2025-01-01") })
        {
            // Each archive gets its own work folder holding a base.db whose content is the
            // archive's name, so the restored file shows which archive was extracted.
            var work = Directory.CreateDirectory(Path.Combine(Dir, name, file + ".d")).FullName;
            File.WriteAllText(Path.Combine(work, "base.db"), file);
            // -bd suppresses the progress display. Output is read to the end before WaitForExit,
            // so a full pipe cannot stall 7z.
            var p = Process.Start(new ProcessStartInfo("7z", $"a -bd \"{Path.Combine(net, file)}\" base.db") { WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true })!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Sets the modified time after the archive is created, so each archive's date matches
            // its bracketed name date and the .txt is newest.
            File.SetLastWriteTime(Path.Combine(net, file), DateTime.Parse(modified));
        }
        return new ClientProfile { Name = name, NetworkBackupPath = net, LocalRestoreFolder = Path.Combine(Dir, name, "local"), ServiceName = "svc_" + name, DictionaryFile = "dic.sql" };
    }

    /// <summary>
    /// The doubled braces leave {service} and {dictionary} as placeholders in the templates. The
    /// stop and dictionary commands append a line to steps, while the service command is passed in
    /// so one test can make it fail.
    /// </summary>
    private static RestoreSettings Settings(string steps, string service) => new()
    {
        ExtractorPath = "7z",
        ExtractorArgsTemplate = "x -y \"{archive}\" -o\"{outdir}\"",
        StopServiceCommandTemplate = $"echo \"parar {{service}}\" >> \"{steps}\"",
        ServiceCommandTemplate = service,
        DictionaryCommandTemplate = $"echo \"dicionario {{dictionary}}\" >> \"{steps}\"",
    };

    [Fact]
    public async Task Restore_ExtractsNewestArchive_AndRunsTemplatesInOrder()
    {
        var client = Client("ok");
        var steps = Path.Combine(Dir, "ok", "passos.txt");
        var lines = new List<string>();
        await ClientRestoreService.RestoreAsync(client, Settings(steps, $"echo \"iniciar {{service}} {{db}}\" >> \"{steps}\""), new SyncProgress(lines.Add));

        var local = client.LocalRestoreFolder;
        // The newest archive wins and its base.db is extracted into the local folder.
        Assert.Equal("cli [20-01-2024_08h00].7z", File.ReadAllText(Path.Combine(local, "base.db")));
        // The chosen archive itself is also copied into the local folder.
        Assert.True(File.Exists(Path.Combine(local, "cli [20-01-2024_08h00].7z")));
        // The steps run in this order: stop the service, start it with the extracted database
        // path, then apply the dictionary file resolved inside the local folder.
        Assert.Equal(new[] { "parar svc_ok", $"iniciar svc_ok {Path.Combine(local, "base.db")}", $"dicionario {Path.Combine(local, "dic.sql")}" }, File.ReadAllLines(steps));
        Assert.Equal("Restauração de ok concluída.", lines.Last());
    }

    [Fact]
    public async Task Restore_StopsAtFailingStep()
    {
        var client = Client("falha");
        var steps = Path.Combine(Dir, "falha", "passos.txt");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ClientRestoreService.RestoreAsync(client, Settings(steps, "echo sem memoria >&2; exit 3"), new SyncProgress(_ => { })));

        // The exception message carries both the exit code and the stderr text.
        Assert.Contains("código 3", ex.Message);
        Assert.Contains("sem memoria", ex.Message);
        // Only the stop step ran; the dictionary step after the failed one did not.
        Assert.Equal(new[] { "parar svc_falha" }, File.ReadAllLines(steps));
    }

    /// <summary>
    /// Reports synchronously, so lines is complete when RestoreAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
