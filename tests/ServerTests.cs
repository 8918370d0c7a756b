/*
 * Drives ServerClient and Updater against the executable under stubs/Server, run under mono on a
 * free loopback port. Each test instance gets its own scratch folder and points XDG_CONFIG_HOME
 * there, so the client's pending-audit file and downloaded packages stay inside it. Dispose kills
 * every server that was started, restores the variable and deletes the folder. The three tests
 * cover sign-in and audit delivery, audit kept on disk while the server is down, and an update
 * checked, downloaded and applied into a copied install folder.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AlviFen.App;
using AlviFen.Core.Backend;
using DaldazoSql.Contracts;

namespace AlviFen.Tests;

/// <summary>
/// Tests in the Servidor collection run one at a time. ServerTests sets XDG_CONFIG_HOME for the
/// whole process, so instances running in parallel would overwrite each other's value.
/// </summary>
[CollectionDefinition("Servidor", DisableParallelization = true)]
public sealed class ServidorCollection { }

/// <summary>ServerClient e Updater contra o substituto do servidor (stubs/Server), iniciado aqui.</summary>
[Collection("Servidor")]
public sealed class ServerTests : IDisposable
{
    private readonly string _scratch = Path.Combine(Path.GetTempPath(), "alvifen-server-" + Guid.NewGuid().ToString("N"));
    private readonly string? _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>
    /// The port is chosen once per instance. Restarted servers reuse it, so Url and existing
    /// clients keep pointing at the same place.
    /// </summary>
    private readonly int _port = FreePort();
    /// <summary>
    /// Holds every process started through Start, including ones already disposed, so Dispose can
    /// kill any still running.
    /// </summary>
    private readonly List<StandIn> _servers = new();
    private string Url => $"http://127.0.0.1:{_port}";

    public ServerTests()
    {
        Directory.CreateDirectory(_scratch);
        // %APPDATA% (buffer de auditoria, pacotes baixados) numa pasta só deste teste
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_scratch, "config"));
    }

    public void Dispose()
    {
        foreach (var s in _servers) s.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
        // Delete errors are swallowed, so a file still in use does not make Dispose throw.
        try { Directory.Delete(_scratch, true); } catch { }
    }

    [Fact]
    public async Task SignInAndAuditEventReachTheServer()
    {
        var server = Start();
        var client = new ServerClient(Url);
        Assert.True((await client.RegisterAsync("ana@x.com", "s3nha", "Ana")).ok);
        // A second registration with the same address returns an error message rather than
        // throwing.
        Assert.Equal("E-mail já cadastrado.", (await client.RegisterAsync("ana@x.com", "s3nha", "Ana")).error);
        Assert.Equal((false, "E-mail ou senha inválidos.", false), await client.LoginAsync("ana@x.com", "errada"));
        Assert.True((await client.LoginAsync("ana@x.com", "s3nha")).ok);
        Assert.Equal("Ana", client.UserName);

        await client.ReportAuditAsync(Event("DELETE", 3, "falhou"));
        // WaitFor returns the first output line that contains the audit marker and the account,
        // and the JSON fields are checked in that line.
        var line = server.WaitFor("audit ana@x.com");
        Assert.Contains("\"statementType\":\"DELETE\"", line);
        Assert.Contains("\"rows\":3", line);
        Assert.Contains("\"error\":\"falhou\"", line);
        // A delivered event leaves nothing pending.
        Assert.Equal(0, client.PendingCount);

        server.Dispose();
        Start();   // sem --data: o token não vale mais e o servidor responde 401
        // The event stays queued through both the report and an explicit flush.
        await client.ReportAuditAsync(Event("INSERT", 1, null));
        await client.FlushAsync();
        Assert.Equal(1, client.PendingCount);
    }

    [Fact]
    public async Task AuditWhileServerIsDownIsKeptOnDiskAndFlushedLater()
    {
        // With --data the server keeps its state in this file, so a restart with the same file
        // still accepts the earlier login.
        var data = Path.Combine(_scratch, "state.json");
        var server = Start("--data", data);
        var client = new ServerClient(Url);
        await client.RegisterAsync("bia@x.com", "s3nha", "Bia");
        Assert.True((await client.LoginAsync("bia@x.com", "s3nha")).ok);
        server.Dispose();

        await client.ReportAuditAsync(Event("UPDATE", 7, null));
        Assert.Equal(1, client.PendingCount);
        // A fresh ServerClient for the same Url already sees the event, so the failed report was
        // saved to disk before any flush.
        Assert.Equal(1, new ServerClient(Url).PendingCount);   // recarregado do disco (audit-pending.json)
        await client.FlushAsync();                              // ainda fora do ar: continua pendente
        Assert.Equal(1, client.PendingCount);

        server = Start("--data", data);
        await client.FlushAsync();
        // After the restart with the same data file, the old session works and FlushAsync delivers
        // the buffered event.
        Assert.Contains("\"statementType\":\"UPDATE\"", server.WaitFor("audit bia@x.com"));
        Assert.Equal(0, client.PendingCount);
        // The on-disk queue is emptied too, not only the in-memory one.
        Assert.Equal(0, new ServerClient(Url).PendingCount);
    }

    [Fact]
    public async Task UpdateIsCheckedDownloadedAndAppliedIntoAnInstallFolder()
    {
        var dist = Directory.CreateDirectory(Path.Combine(_scratch, "dist")).FullName;
        File.WriteAllText(Path.Combine(dist, "NOVO.txt"), "99");
        // Serves the dist folder as version 99.0.0, which IsNewer must rank above the running
        // build.
        Start("--dist", dist, "--version", "99.0.0");

        var info = await Updater.CheckAsync(Url);
        Assert.True(info is { Available: true, Version: "99.0.0" } && Updater.IsNewer(info.Version, Updater.CurrentVersion));
        Updater.DownloadProgress? last = null;
        // SyncProgress reports on the calling thread, unlike Progress<T>, which posts its
        // callbacks. That is why last already holds the final report when the await returns.
        var prepared = await Updater.PrepareUpdateAsync(Url, info!, new SyncProgress<Updater.DownloadProgress>(p => last = p));
        Assert.Equal(100, last!.Percent);
        // TryGetPreparedUpdate finds the downloaded package again from the version info alone.
        Assert.Equal(prepared.PackagePath, Updater.TryGetPreparedUpdate(info!)?.PackagePath);

        // pasta de instalação: o App e um exe mínimo que aplica o pacote e, reaberto, marca "restarted"
        var install = Directory.CreateDirectory(Path.Combine(_scratch, "install")).FullName;
        // Copies the app's DLLs and AlviFen.exe so the update is applied to a folder the test owns
        // rather than to the test output.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Append(Path.Combine(AppContext.BaseDirectory, "AlviFen.exe")))
            File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
        var exe = Path.Combine(install, "Apply.exe");
        // Compiles a tiny console program at run time. With arguments it passes the version and
        // package path to ApplyPreparedUpdateAsync. With none it writes a restarted file in its
        // working directory, so that file appears only if the program is started again without
        // arguments.
        var cr = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
            new CompilerParameters(new[] { "System.dll", Path.Combine(install, "AlviFen.exe") }, exe) { GenerateExecutable = true },
            "class P { static void Main(string[] a) { if (a.Length == 0) { System.IO.File.WriteAllText(\"restarted\", \"\"); return; }" +
            " AlviFen.Core.Backend.Updater.ApplyPreparedUpdateAsync(new AlviFen.Core.Backend.Updater.PreparedUpdate(a[0], a[1])," +
            " new System.Progress<string>()).Wait(); } }");
        Assert.Empty(cr.Errors);
        // Waits only for this process, so the restart is detected by the polling below.
        Process.Start(new ProcessStartInfo("mono") { Arguments = $"\"{exe}\" 99.0.0 \"{prepared.PackagePath}\"", UseShellExecute = false })!.WaitForExit();

        // Polls every 100 ms for at most 300 tries, about 30 seconds.
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(install, "restarted")); i++) await Task.Delay(100);
        Assert.Equal("99", File.ReadAllText(Path.Combine(install, "NOVO.txt")));
        Assert.True(File.Exists(Path.Combine(install, "restarted")));
        // The package file is gone once applied.
        Assert.False(File.Exists(prepared.PackagePath));
    }

    /// <summary>
    /// The success flag is derived from error being null; the other fields are fixed.
    /// </summary>
    private static AuditEventDto Event(string type, long rows, string? error) =>
        new(DateTime.UtcNow, "c", "conn", "db", "Sybase", type, type + " x", rows, 5, error == null, error, null, null, null, null, null);

    private StandIn Start(params string[] args)
    {
        // The constructor blocks until the server prints its ready line.
        var s = new StandIn(_port, args);
        _servers.Add(s);
        return s;
    }

    internal static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is read back and then
        // released for the server.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>O exe de stubs/Server rodando sob mono; guarda as linhas que ele escreve.</summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _p;
        private readonly BlockingCollection<string> _lines = new();

        public StandIn(int port, string[] args)
        {
            // Four Parent steps up from tests/bin/<Config>/net48 reach the repository root.
            // bin.Parent.Name supplies the configuration, so the server build matches the test
            // build.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));   // tests/bin/<Config>/net48
            var exe = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "Server", "bin", bin.Parent.Name, "net48", "AlviFen.ServerStub.exe");
            // Each extra argument is quoted, so a path with spaces passes as a single argument.
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" --port {port} " + string.Join(" ", args.Select(a => $"\"{a}\"")))
                { UseShellExecute = false, RedirectStandardOutput = true };
            _p = Process.Start(psi)!;
            // Lines go into a blocking collection that WaitFor drains. Null Data marks the end of
            // output and is skipped.
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _p.BeginOutputReadLine();
            WaitFor("servidor substituto em");
        }

        public string WaitFor(string text)
        {
            // Lines are taken, not peeked, so each one is consumed by at most one WaitFor. The
            // 20-second timeout applies per line, so unrelated output keeps the loop going.
            while (_lines.TryTake(out var line, TimeSpan.FromSeconds(20)))
                if (line.Contains(text)) return line;
            throw new TimeoutException("o substituto não escreveu: " + text);
        }

        public void Dispose()
        {
            // Kills only a server that is still running, then waits for it to exit.
            if (!_p.HasExited) { _p.Kill(); _p.WaitForExit(); }
        }
    }
}
