using AlviFen.Core.Ipc;

namespace AlviFen.Tests;

/// <summary>Worker64.exe de ponta a ponta contra o DSN do stand-in (rode antes stubs/sybase/setup.sh).</summary>
public class WorkerTests : IClassFixture<WorkerTests.OpenWorker>
{
    public sealed class OpenWorker : IAsyncLifetime
    {
        public Worker Worker { get; } = new();
        public IpcMessage Open { get; private set; } = null!;
        public async Task InitializeAsync()
        {
            await Worker.InitializeAsync();
            Open = await Worker.Request(new IpcMessage { Kind = "open", ConnectionString = "DSN=" + SybaseStandIn.Dsn + ";" });
        }
        public Task DisposeAsync() => Worker.DisposeAsync();
    }

    private readonly OpenWorker _w;
    public WorkerTests(OpenWorker w) => _w = w;

    [Fact]
    public void Handshake_and_open_succeed()
    {
        Assert.Equal(("hello_ok", 2), (_w.Worker.Hello.Kind, _w.Worker.Hello.ProtocolVersion));
        Assert.True(_w.Open.Kind == "open_ok", _w.Open.Error);
    }

    [Fact]
    public async Task Execute_streams_every_result_of_the_batch_then_errors()
    {
        var frames = await _w.Worker.Execute("SELECT cliente_id, nome FROM cliente ORDER BY cliente_id; SELECT COUNT(*) AS n FROM pedido");
        Assert.Equal("result_meta row_batch result_end result_meta row_batch result_end batch_end", string.Join(" ", frames.Select(f => f.Kind)));
        Assert.Equal(new[] { "cliente_id", "nome" }, frames[0].Columns!.Select(c => c.Name));
        Assert.Equal(new[] { "1", "Ana Souza" }, frames[1].Rows![0]);
        Assert.Equal((3L, false), (frames[2].RowCount, frames[2].Truncated));
        Assert.Equal("5", frames[4].Rows![0][0]);

        var update = await _w.Worker.Execute("UPDATE pedido SET valor = valor WHERE cliente_id = 2");
        Assert.Equal(("non_query", 2), (update[0].Kind, update[0].AffectedRows));

        var error = await _w.Worker.Execute("SELECT * FROM nao_existe");
        Assert.Equal("exec_error batch_end", string.Join(" ", error.Select(f => f.Kind)));
        Assert.Equal("42P01", error[0].SqlState);
        Assert.Contains("nao_existe", error[0].Error);
    }

    [Fact]
    public async Task Execute_truncates_past_max_rows()
    {
        var frames = await _w.Worker.Execute("SELECT * FROM pedido ORDER BY pedido_id", maxRows: 2);
        Assert.Equal(2, frames.Single(f => f.Kind == "row_batch").Rows!.Count);
        var end = frames.Single(f => f.Kind == "result_end");
        Assert.Equal((2L, true), (end.RowCount, end.Truncated));
    }

    [Theory]
    [InlineData("tables", "cliente,pedido")]
    [InlineData("views", "v_pedidos_cliente")]
    [InlineData("procedures", "sp_reajusta_pedidos")]
    [InlineData("functions", "fn_total_cliente")]
    [InlineData("triggers", "tr_pedido_valor")]
    public async Task ListObjects_lists_each_kind(string kind, string expected)
    {
        var reply = await _w.Worker.Request(new IpcMessage { Kind = "list_objects", ObjectKind = kind });
        Assert.Equal(("object_list", null), (reply.Kind, reply.Error));
        Assert.Equal(expected.Split(','), reply.Objects!.Select(o => o.Name));
        Assert.All(reply.Objects!, o => Assert.Equal("DBA", o.Schema));
    }

    [Fact]
    public async Task ListColumns_flags_keys_and_indexes()
    {
        var pedido = await _w.Worker.Request(new IpcMessage { Kind = "list_columns", Schema = "DBA", Table = "pedido" });
        Assert.Equal(new[] { "pedido_id integer PK", "cliente_id integer FK", "valor numeric(10,2) null", "data_pedido date null" },
            pedido.Columns!.Select(c => $"{c.Name} {c.DisplayType}{(c.IsPrimaryKey ? " PK" : "")}{(c.IsForeignKey ? " FK" : "")}{(c.IsIndexed ? " IX" : "")}{(c.Nullable ? " null" : "")}"));
        var cliente = await _w.Worker.Request(new IpcMessage { Kind = "list_columns", Table = "cliente" });
        Assert.Equal(new[] { "nome" }, cliente.Columns!.Where(c => c.IsIndexed).Select(c => c.Name));
        Assert.Equal(40, cliente.Columns!.Single(c => c.Name == "cidade").Size);
    }

    [Theory]
    [InlineData("views", "v_pedidos_cliente", "create view DBA.v_pedidos_cliente as")]
    [InlineData("procedures", "sp_reajusta_pedidos", "CREATE PROCEDURE dba.sp_reajusta_pedidos")]
    [InlineData("functions", "fn_total_cliente", "CREATE FUNCTION dba.fn_total_cliente")]
    [InlineData("triggers", "tr_pedido_valor", "CREATE TRIGGER tr_pedido_valor")]
    public async Task GetDefinition_returns_the_source(string kind, string name, string start)
    {
        var reply = await _w.Worker.Request(new IpcMessage { Kind = "get_definition", ObjectKind = kind, Schema = "DBA", Table = name });
        Assert.Equal("definition_result", reply.Kind);
        Assert.StartsWith(start, reply.Definition);
    }

    [Fact]
    public async Task GetJoinKeys_pairs_the_shared_columns()
    {
        var reply = await _w.Worker.Request(new IpcMessage { Kind = "get_join_keys", Table = "cliente", Table2 = "pedido" });
        Assert.Equal("join_keys_result", reply.Kind);
        Assert.Equal(new[] { new[] { "cliente_id", "cliente_id" } }, reply.Rows);
    }

    [Fact]
    public async Task Bad_dsn_fails_to_open_and_close_ends_the_worker()
    {
        var w = new Worker();
        await w.InitializeAsync();
        var open = await w.Request(new IpcMessage { Kind = "open", ConnectionString = "DSN=nao_existe;" });
        Assert.Equal(("open_error", "IM002"), (open.Kind, open.SqlState));
        Assert.Null(await w.Close());
        await w.DisposeAsync();
    }
}
