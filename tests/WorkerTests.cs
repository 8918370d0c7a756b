/*
 * Runs the 64-bit worker end to end through WorkerClient. A class fixture starts one worker and
 * opens the configured DSN once, and every test in the class shares that connection and its data.
 * The tests cover batches with several results, non-queries and errors, cancellation, row limits,
 * and catalog calls for objects, columns, definitions and join keys. Two tests start their own
 * worker: one checks that a worker which never connects times out, and the other opens a bad DSN.
 */
using AlviFen.App;
using AlviFen.Core.Connections;
using AlviFen.Core.Ipc;
using Kind = AlviFen.App.QueryOutcome.ResultKind;

namespace AlviFen.Tests;

/// <summary>Worker64.exe de ponta a ponta pelo WorkerClient do App, contra o DSN do stand-in (rode antes setup.sh).</summary>
public class WorkerTests : IClassFixture<WorkerTests.OpenWorker>
{
    /// <summary>
    /// xUnit builds this once per class. The worker must be running before OpenAsync. The open
    /// reply is kept rather than asserted, so a failure shows up in each test's constructor with
    /// the worker's error.
    /// </summary>
    public sealed class OpenWorker : IAsyncLifetime
    {
        public WorkerClient Client { get; private set; } = null!;
        public IpcMessage Open { get; private set; } = null!;
        public async Task InitializeAsync()
        {
            Client = await WorkerClient.StartAsync(OdbcPlatform.X64);
            Open = await Client.OpenAsync("DSN=" + SybaseStandIn.Dsn + ";");
        }
        /// <summary>
        /// Disposing the client ends the shared worker after the last test.
        /// </summary>
        public Task DisposeAsync() => Client.DisposeAsync().AsTask();
    }

    private readonly WorkerClient _client;
    public WorkerTests(OpenWorker fixture)
    {
        Assert.True(fixture.Open.Kind == "open_ok", fixture.Open.Error);
        _client = fixture.Client;
    }

    [Fact]
    public async Task Execute_returns_every_result_of_the_batch_then_errors()
    {
        // With a row limit of 0, all three cliente rows come back and Truncated stays false.
        var results = await _client.ExecuteAsync("SELECT cliente_id, nome FROM cliente ORDER BY cliente_id; SELECT COUNT(*) AS n FROM pedido", 0);
        Assert.Equal("Rows Rows", string.Join(" ", results.Select(r => r.Kind)));
        Assert.Equal(new[] { "cliente_id", "nome" }, results[0].Columns.Select(c => c.Name));
        Assert.Equal(new[] { "1", "Ana Souza" }, results[0].Rows[0]);
        Assert.Equal((3L, false), (results[0].RowCount, results[0].Truncated));
        Assert.Equal("5", results[1].Rows[0][0]);

        // Setting valor = valor changes no data, so counts in other tests still hold. The two
        // matching rows come back as AffectedRows 2.
        var update = (await _client.ExecuteAsync("UPDATE pedido SET valor = valor WHERE cliente_id = 2", 0)).Single();
        Assert.Equal((Kind.NonQuery, 2), (update.Kind, update.AffectedRows));

        // A failing statement arrives as a result of kind Error, not as an exception.
        var error = (await _client.ExecuteAsync("SELECT * FROM nao_existe", 0)).Single();
        Assert.Equal((Kind.Error, "42P01"), (error.Kind, error.SqlState));
        Assert.Contains("nao_existe", error.Error);
    }

    [Fact]
    public async Task Cancelling_a_running_batch_leaves_the_pipe_to_the_next_request()
    {
        // The token fires after 500 ms, while the three-second sleep is still running.
        using var cts = new CancellationTokenSource(500);
        // This call must finish without throwing; its results are ignored. The next request must
        // then get its own single row rather than a leftover reply from the cancelled batch.
        await _client.ExecuteAsync("SELECT pg_sleep(3); SELECT 7 AS n", 0, cts.Token);
        Assert.Equal("1", (await _client.ExecuteAsync("SELECT 1", 0)).Single().Rows[0][0]);
    }

    [Fact]
    public async Task Execute_truncates_past_max_rows()
    {
        var result = (await _client.ExecuteAsync("SELECT * FROM pedido ORDER BY pedido_id", 2)).Single();
        // With a limit of 2, RowCount reports the two rows kept rather than the five in pedido,
        // and Truncated marks the cut.
        Assert.Equal((2, 2L, true), (result.Rows.Count, result.RowCount, result.Truncated));
    }

    [Theory]
    [InlineData("tables", "cliente,pedido")]
    [InlineData("views", "v_pedidos_cliente")]
    [InlineData("procedures", "sp_reajusta_pedidos")]
    [InlineData("functions", "fn_total_cliente")]
    [InlineData("triggers", "tr_pedido_valor")]
    public async Task ListObjects_lists_each_kind(string kind, string expected)
    {
        var reply = await _client.ListObjectsAsync(kind);
        Assert.Equal(("object_list", null), (reply.Kind, reply.Error));
        // Names are compared in order.
        Assert.Equal(expected.Split(','), reply.Objects!.Select(o => o.Name));
        Assert.All(reply.Objects!, o => Assert.Equal("DBA", o.Schema));
    }

    [Fact]
    public async Task ListColumns_flags_keys_and_indexes()
    {
        var pedido = await _client.ListColumnsAsync("DBA", "pedido");
        // Each column is rendered as name, display type, then PK, FK, IX and null flags in that
        // order. For example, valor has no key flags and is nullable.
        Assert.Equal(new[] { "pedido_id integer PK", "cliente_id integer FK", "valor numeric(10,2) null", "data_pedido date null" },
            pedido.Columns!.Select(c => $"{c.Name} {c.DisplayType}{(c.IsPrimaryKey ? " PK" : "")}{(c.IsForeignKey ? " FK" : "")}{(c.IsIndexed ? " IX" : "")}{(c.Nullable ? " null" : "")}"));
        // An empty schema still finds cliente.
        var cliente = await _client.ListColumnsAsync("", "cliente");
        Assert.Equal(new[] { "nome" }, cliente.Columns!.Where(c => c.IsIndexed).Select(c => c.Name));
        Assert.Equal(40, cliente.Columns!.Single(c => c.Name == "cidade").Size);
    }

    [Theory]
    [InlineData("views", "v_pedidos_cliente", "create view DBA.v_pedidos_cliente as")]
    [InlineData("procedures", "sp_reajusta_pedidos", "CREATE PROCEDURE dba.sp_reajusta_pedidos")]
    [InlineData("triggers", "tr_pedido_valor", "CREATE TRIGGER tr_pedido_valor")]
    public async Task GetDefinition_returns_the_source(string kind, string name, string start)
    {
        var reply = await _client.GetDefinitionAsync(kind, "DBA", name);
        Assert.Equal("definition_result", reply.Kind);
        // Only the start of the source is checked. Its casing and schema prefix differ by kind.
        Assert.StartsWith(start, reply.Definition);
    }

    [Fact]
    public async Task GetJoinKeys_pairs_the_shared_columns()
    {
        var reply = await _client.GetJoinKeysAsync("cliente", "pedido");
        Assert.Equal("join_keys_result", reply.Kind);
        // One pair of shared columns is returned, given in the order cliente, pedido.
        Assert.Equal(new[] { new[] { "cliente_id", "cliente_id" } }, reply.Rows);
    }

    [Fact]
    public async Task A_worker_that_never_connects_times_out_with_its_stderr()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "workers", "x86", "Worker32.exe");   // o primeiro lugar que o WorkerLocator olha
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // Builds a small executable that writes "travado" to stderr and then sleeps forever, so it
        // never connects back.
        var cr = System.CodeDom.Compiler.CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll" }, exe) { GenerateExecutable = true },
            "class P { static void Main() { System.Console.Error.Write(\"travado\"); System.Threading.Thread.Sleep(-1); } }");
        Assert.Empty(cr.Errors);
        // The finally block removes the whole workers folder, so later X86 starts do not find this
        // executable.
        try
        {
            var start = WorkerClient.StartAsync(OdbcPlatform.X86);
            // Fails instead of hanging if StartAsync has not ended within 40 seconds.
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(TimeSpan.FromSeconds(40))));
            Assert.Contains("travado", (await Assert.ThrowsAsync<TimeoutException>(() => start)).Message);
        }
        finally { Directory.Delete(Path.Combine(AppContext.BaseDirectory, "workers"), true); }
    }

    [Fact]
    public async Task Bad_dsn_fails_to_open()
    {
        // This test uses its own client, disposed at the end, so the shared connection is
        // untouched.
        await using var client = await WorkerClient.StartAsync(OdbcPlatform.X64);
        var open = await client.OpenAsync("DSN=nao_existe;");
        Assert.Equal(("open_error", "IM002"), (open.Kind, open.SqlState));
    }
}
