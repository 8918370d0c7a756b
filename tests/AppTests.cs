using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using AlviFen.App;
using AlviFen.Core.Debugging;

namespace AlviFen.Tests;

/// <summary>A janela principal contra o stand-in Sybase, o PostgreSQL e o MariaDB, com um %APPDATA% (XDG_CONFIG_HOME)
/// próprio e a conta criada e entrada no substituto do servidor. Roda sozinha: troca o ambiente do processo.</summary>
[CollectionDefinition(nameof(AppTests), DisableParallelization = true)]
[Collection(nameof(AppTests))]
public sealed class AppTests : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _config = Path.Combine(Path.GetTempPath(), "alvifen_apptests_" + Guid.NewGuid().ToString("N"));

    private readonly ServerTests.StandIn _server;

    public AppTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        int port = ServerTests.FreePort();
        _server = new ServerTests.StandIn(port, []);
        var url = $"http://127.0.0.1:{port}";
        var client = new ServerClient(url);   // como a janela de login: cria a conta, entra e guarda a sessão
        Assert.True(client.RegisterAsync("teste@alvifen", "senha", "Teste").Result.ok);
        Assert.True(client.LoginAsync("teste@alvifen", "senha").Result.ok);
        SecureStore.Save(new("teste@alvifen", "senha"));
        new AppSettings { ServerUrl = url }.Save();
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        try { Directory.Delete(_config, true); } catch { }
    }

    [Fact]
    public void Main_window_connects_runs_a_batch_and_drives_the_grid_and_a_notebook_step() => OnUi(() => WithForm(true, async form =>
    {
        await Until(() => F<object>(form, "_client") != null && !F<bool>(form, "_connecting"));
        var standIn = Items(form).First(i => i.ToString()!.StartsWith(SybaseStandIn.Dsn + " "));
        if (F<object>(form, "_connItem") != standIn) await Call<Task<bool>>(form, "ConnectItemAsync", standIn);
        Assert.Same(standIn, F<object>(form, "_connItem"));
        Assert.Contains("Tables (2)", F<TreeView>(form, "_objTree").Nodes.Cast<TreeNode>().Select(n => n.Text));

        var tab = (QueryTab)Selected(form);
        var grids = F<List<ResultGrid>>(tab, "_grids");
        tab.Editor.Text = "SELECT cliente_id, nome, cidade FROM cliente ORDER BY cliente_id;\r\nSELECT COUNT(*) AS n FROM pedido;";
        Call<object>(form, "RunWholeScript");
        await Until(() => grids.Count == 2 && !F<bool>(form, "_busy"));
        Assert.Equal(new[] { "Resultado 1 — cliente — 3 linha(s)", "Resultado 2 — pedido — 1 linha(s)" }, grids.Select(g => g.Title[..g.Title.IndexOf("  ·")]));
        Assert.Equal("4 linha(s) em 2 grades", F<ToolStripStatusLabel>(form, "_rowsLabel").Text);

        // Menus da grade: Generate vai ao editor; Copy Special e Excel (TSV), à área de transferência.
        var grid = grids[0];
        var cells = F<DataGridView>(grid, "_grid");
        cells.ClearSelection();
        cells[2, 0].Selected = cells[2, 2].Selected = true;
        tab.Editor.Text = "";
        Click(grid, "Generate", "DELETE");
        Assert.Equal("DELETE FROM cliente\nWHERE cidade = 'Recife';\nDELETE FROM cliente\nWHERE cidade IS NULL;", tab.Editor.Text.Replace("\r", ""));
        Click(grid, "Copy Special", "Copy With Column Name(s)");
        Assert.Equal("cidade\r\nRecife", Clipboard.GetText());
        Click(grid, "Copiar para Excel (TSV)");
        Assert.Equal("cliente_id\tnome\tcidade\r\n1\tAna Souza\tRecife\r\n2\tBruno Lima\tNatal\r\n3\tCarla Dias\t\r\n", Clipboard.GetText());

        // Modify: grava quando o UPDATE afeta uma linha; senão a célula volta ao valor da grade.
        Click(grid, "Modify cliente Data");
        var db = F<IDbSession>(form, "_client");
        async Task<string> Cidade() => (await db.ExecuteAsync("SELECT cidade FROM cliente WHERE cliente_id = 2", 1))[0].Rows[0][0];
        await Push(form, grid, "Mossoró", "Modify gravado: 1 registro afetado");
        Assert.Equal("Mossoró", await Cidade());
        await db.ExecuteAsync("UPDATE cliente SET cidade = 'Natal' WHERE cliente_id = 2", 1);
        await Push(form, grid, "Caicó", "Modify cancelado: o UPDATE afetou 0 registro(s)");
        Assert.Equal(("Natal", "Mossoró"), (await Cidade(), F<List<string[]>>(grid, "_rows")[1][2]));

        // Preencher join (Ctrl+J): as chaves comuns entram no cursor; se o texto muda enquanto elas chegam, nada entra.
        tab.Editor.Text = "select * from cliente c join pedido p where ";
        tab.Editor.SelectionStart = tab.Editor.Text.Length;
        await Call<Task>(form, "TryFillJoinAsync", false);
        Assert.EndsWith("where c.cliente_id = p.cliente_id", tab.Editor.Text);
        tab.Editor.Text = "select * from cliente c join pedido p where ";
        tab.Editor.SelectionStart = tab.Editor.Text.Length;
        var fill = Call<Task>(form, "TryFillJoinAsync", false);
        tab.Editor.Text += "x";   // o usuário continua digitando
        await fill;
        Assert.Equal("select * from cliente c join pedido p where x", tab.Editor.Text);

        // Notebook Debug: a etapa roda na conexão da aba de origem e liga a grade nela.
        tab.Editor.Text = "create procedure DBA.sp_teste()\r\nbegin\r\n  select cliente_id, nome from cliente where cliente_id < 3;\r\nend";
        Call<object>(form, "CreateNotebookDebugFromActiveEditor");
        var notebook = (NotebookDebugTab)Selected(form);
        var run = await Call<Task<DebugStepExecution>>(form, "ExecuteNotebookStepAsync", notebook, notebook.Document.Steps[0]);
        Assert.True(run.Success, run.ErrorMessage);
        Assert.Equal(("cliente", 2L, 1), (run.ResultSets.Single().Name, run.ResultSets[0].RowCount, grids.Count));

        await KillSession(form);   // sessão derrubada no servidor: a execução seguinte reconecta e reexecuta
        Assert.Equal("3", (await Call<Task<List<QueryOutcome>?>>(form, "RunSql", "SELECT COUNT(*) FROM cliente", tab, null, null))!.Single().Rows[0][0]);
    }));

    [Fact]
    public void Main_window_runs_sql_on_postgresql_and_mariadb()
    {
        using (var mysql = Process.Start("mysql", "-e \"CREATE DATABASE IF NOT EXISTS alvifen_teste; CREATE USER IF NOT EXISTS 'alvifen'@'127.0.0.1' IDENTIFIED BY 'alvifen'; GRANT ALL ON alvifen_teste.* TO 'alvifen'@'127.0.0.1'\""))
            Assert.True(mysql.WaitForExit(30000) && mysql.ExitCode == 0, "mysql (MariaDB no ar?)");
        PostgresConfigStore.Save(new PostgresConfig { Host = "127.0.0.1", Port = 5432, User = "alvifen", Password = "alvifen", Database = "alvifen_sybase" });
        MySqlConfigStore.Save(new MySqlConfig { Host = "127.0.0.1", User = "alvifen", Password = "alvifen" });
        OnUi(() => WithForm(false, async form =>
        {
            var tab = (QueryTab)Selected(form);
            foreach (var (key, sql, expected, type) in new[] {
                ("pg:alvifen_sybase", "SELECT nome FROM cliente WHERE cliente_id = 1; SELECT current_database()", "alvifen_sybase", "character varying(60)"),
                ("mysql:alvifen_teste", "SELECT 'Ana Souza' AS nome; SELECT DATABASE()", "alvifen_teste", "VARCHAR(9)") })
            {
                await Until(() => Items(form).Any(i => Key(i) == key));
                F<ToolStripComboBox>(form, "_connCombo").SelectedItem = Items(form).First(i => Key(i) == key);
                await Call<Task>(form, "ConnectSelectedAsync");
                for (var run = 0; run < 2; run++)   // a segunda com a sessão derrubada no servidor: reconecta e reexecuta
                {
                    if (run == 1) await KillSession(form);
                    var results = await Call<Task<List<QueryOutcome>?>>(form, "RunSql", sql, tab, null, null);
                    Assert.True(results is { Count: 2 }, Status(form));
                    Assert.Equal(new[] { "Ana Souza", expected }, results!.Select(r => r.Rows[0][0]));
                    Assert.Equal((2, key, type), (F<List<ResultGrid>>(tab, "_grids").Count, tab.ConnKey, results[0].Columns![0].DisplayType));
                }
            }
        }));
    }

    [Fact]
    public void Tabs_settings_and_saved_queries_come_back_on_the_next_start() => OnUi(() =>
    {
        using (var first = new MainForm())
        {
            var tab = (QueryTab)Selected(first);
            (tab.Text, tab.Editor.Text, tab.ConnKey) = ("Clientes", "SELECT * FROM cliente", "pg:alvifen_sybase");
            Call<QueryTab>(first, "AddQueryTab", "Pedidos", "SELECT valor FROM pedido", new[] { "valor" }, null, null, null, null);
            Call<object>(first, "SaveTabsState");
            F<SavedQueriesStore>(first, "_saved").Add("Maiores", "SELECT * FROM pedido", order: new[] { "valor" });
        }
        using (var second = new MainForm())
        {
            Assert.Equal(new[] { "Clientes|SELECT * FROM cliente|pg:alvifen_sybase|", "Pedidos|SELECT valor FROM pedido||valor" },
                F<TabControl>(second, "_tabs").TabPages.Cast<QueryTab>().Select(t => $"{t.Text}|{t.Editor.Text}|{t.ConnKey}|{string.Join(",", t.SummedColumns)}"));
            Call<object>(second, "RefreshSavedList");
            F<ListBox>(second, "_savedList").SelectedIndex = 0;
            Call<object>(second, "OpenSelectedSavedQuery");
            var opened = (QueryTab)Selected(second);
            Assert.Equal(("Maiores", "SELECT * FROM pedido", "valor"), (opened.Text, opened.Editor.Text, opened.ColumnOrder.Single()));
        }
        var settings = AppSettings.Load();
        settings.RestoreTabs = false;
        settings.Save();
        using var third = new MainForm();
        Assert.Equal("SQL 1|", string.Join(";", F<TabControl>(third, "_tabs").TabPages.Cast<QueryTab>().Select(t => t.Text + "|" + t.Editor.Text)));
        return Task.CompletedTask;
    });

    [Fact]
    public void Closing_the_selected_last_tab_leaves_the_neighbour_selected_and_shown() => OnUi(() => WithForm(true, async form =>
    {
        await Until(() => F<object>(form, "_client") != null && !F<bool>(form, "_connecting"));
        var tabs = F<TabControl>(form, "_tabs");
        Call<QueryTab>(form, "AddQueryTab", null, null, null, null, null, null, null).Editor.Select();   // o foco no editor da aba
        Call<object>(form, "CloseTabAt", 1, false);
        Assert.Equal((1, 0, true), (tabs.TabCount, tabs.SelectedIndex, tabs.SelectedTab.Visible));
    }));

    [Fact]
    public void Result_grids_report_a_column_move_stay_collapsed_and_are_released_by_the_next_run() => OnUi(() =>
    {
        using var form = new MainForm();
        var tab = (QueryTab)Selected(form);
        QueryOutcome Rows(string col) => new() { Kind = QueryOutcome.ResultKind.Rows, Rows = [["1", "2"]], RowCount = 1,
            Columns = [new() { Name = col }, new() { Name = "b" }] };
        tab.BindResults([Rows("a"), Rows("c"), Rows("d")]);
        var grids = F<List<ResultGrid>>(tab, "_grids").ToList();
        var layoutChanges = 0;
        tab.AnalysisLayoutChanged += () => layoutChanges++;
        F<DataGridView>(grids[0], "_grid").Columns[0].DisplayIndex = 1;   // coluna arrastada, sem ordem salva antes
        Assert.Equal(1, layoutChanges);
        F<ListBox>(tab, "_resultNav").SelectedIndex = 0;
        grids[0].SetCollapsed(true);                                       // recolhe o resultado selecionado na lista
        Assert.True(grids[0].IsCollapsed);
        tab.BindResults([Rows("e")]);
        Assert.All(grids, g => Assert.True(g.IsDisposed));
        return Task.CompletedTask;
    });

    [Fact]
    public void Editor_helpers_pick_what_to_run_and_shape_the_text()
    {
        Assert.Equal("preview", SqlExecutionTarget.ForRunAll("tudo", " DBA.cliente ", () => "preview"));
        Assert.Equal("select 1", SqlExecutionTarget.ForRunAll("tudo", "select 1", () => "preview"));
        Assert.Equal("pedido", SqlEditorTarget.ResolveTableName("select * from dba.pedido p", 18, 0));
        Assert.True(SqlAutoSemicolon.ShouldAppend("select nome from cliente where cliente_id = 1"));
        Assert.False(SqlAutoSemicolon.ShouldAppend("select count(*) from (select 1"));
        Assert.Equal("a;\n\nb ; c;\n\n(x;\ny) '--;\n' d;", SqlBlockSpacer.SpaceBlocks("a;\r\n\r\n\r\nb ; c;\n(x;\ny) '--;\n' d;"));
        Assert.Equal("linha 2: FROM Cliente c", SqlTextSearch.Find("select 1\nFROM Cliente c", "cliente", false).Single().ToString());
        Assert.Equal("SELECT a,\n    b\nFROM t\nWHERE x = 'u;v'\n    AND y BETWEEN 1 AND 2",
            SqlPrettyPrinter.Format("select a, b from t where x = 'u;v' and y between 1 and 2").Replace("\r", ""));
        Assert.Equal("select 'aberta from t", SqlPrettyPrinter.Format("select 'aberta from t"));   // ilegível: fica como estava
    }

    [Fact]
    public void Grid_values_become_sql_literals() =>
        Assert.Equal("1234.5 NULL 'd''Ávila' '2024-12-31' 1", string.Join(" ", new[] { ("1234,5", "numeric(10,2)"), ("", "integer"),
            ("d'Ávila", "varchar(60)"), ("31/12/2024", "date"), ("s", "bit") }.Select(v => SqlValueFormatter.ToSqlLiteral(v.Item1, v.Item2))));

    // O WinForms do Mono quer uma só thread de interface no processo: ela fica viva entre os testes.
    private static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    internal static void OnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Ui.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)), "a thread da interface não terminou");
        done.Task.GetAwaiter().GetResult();
    }

    private static async Task WithForm(bool show, Func<MainForm, Task> body)
    {
        var form = new MainForm();
        if (show) form.Show();
        try { await body(form); }
        finally { await Call<Task>(form, "DisconnectAsync"); form.Dispose(); }
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var sw = Stopwatch.StartNew(); !condition(); await Task.Delay(100))
            if (sw.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException();
    }

    /// <summary>Derruba no servidor a sessão da janela, por uma segunda sessão da mesma conexão.</summary>
    private static async Task KillSession(MainForm form)
    {
        var mysql = Key(F<object>(form, "_connItem")).StartsWith("mysql:");
        var id = (await F<IDbSession>(form, "_client").ExecuteAsync(mysql ? "SELECT CONNECTION_ID()" : "SELECT pg_backend_pid()", 1))[0].Rows[0][0];
        await using var other = (await Call<Task<IDbSession?>>(form, "OpenSessionAsync", F<object>(form, "_connItem")))!;
        await other.ExecuteAsync(mysql ? "KILL " + id : $"SELECT pg_terminate_backend({id}, 5000)", 1);
    }

    private static async Task Push(MainForm form, ResultGrid grid, string value, string status)
    {
        Call<object>(grid, "OnCellValuePushed", null, new DataGridViewCellValueEventArgs(2, 1) { Value = value });
        await Until(() => !F<bool>(grid, "_pushingCellValue"));
        Assert.StartsWith(status, Status(form));
    }

    private static void Click(ResultGrid grid, params string[] path)
    {
        var items = Call<ContextMenuStrip>(grid, "BuildGridMenu", -1, -1).Items;
        ToolStripItem item = null!;
        foreach (var text in path) items = ((item = items.Cast<ToolStripItem>().Single(i => i.Text == text)) as ToolStripMenuItem)?.DropDownItems!;
        item.PerformClick();
    }

    private static TabPage Selected(MainForm form) => F<TabControl>(form, "_tabs").SelectedTab;
    private static IEnumerable<object> Items(MainForm form) => F<ToolStripComboBox>(form, "_connCombo").Items.Cast<object>();
    private static string Key(object item) => (string)item.GetType().GetProperty("Key")!.GetValue(item)!;
    private static string Status(MainForm form) => F<ToolStripStatusLabel>(form, "_statusLabel").Text;
    internal static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    internal static T Call<T>(object o, string name, params object?[] args) =>
        (T)o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args)!;
}
