/*
 * Manages the database session and the object tree around it. Every connect path (auto-connect,
 * combo choice, tab switch, reconnect) ends in ConnectItemAsync. It closes the current session and
 * opens a new one by dialect: an ODBC worker for Sybase, the saved settings for MySQL and direct
 * PostgreSQL, or a loopback port of an open SSH tunnel. It then fills _objects per category,
 * rebuilds the tree and pushes names to every query tab. _client, _connItem, _connecting and _busy
 * are shared state, and the guards at the top of each method rely on them. Table and view columns
 * load lazily when a node is expanded. Notebook steps run on their source tab's connection and
 * come back as DebugStepExecution summaries.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using AlviFen.Core.Connections;
using AlviFen.Core.Debugging;
using AlviFen.Core.Editing;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// True only while ConnectItemAsync runs. AutoConnectAsync and ConnectSelectedAsync return
    /// early while it is set, and EnsureTabConnectionAsync polls until it clears.
    /// </summary>
    private bool _connecting;

    /// <summary>Textos de erro que indicam que a sessão morreu (além dos SQLSTATE 08xxx / 57P01).</summary>
    private static readonly string[] DeadLinkTexts =
    {
        "Conexão com o worker perdida", "Worker encerrou", "connection is not open", "connection is broken",
        "connection was closed", "terminating connection", "server has gone away", "lost connection",
        "broken pipe", "connection reset", "communication link failure", "Connection must be Open",
        "transport connection", "Failed to read the result set",
    };

    // ----- conexão -----

    /// <summary>Ao abrir: conecta a conexão lembrada pela aba ativa ou, sem ela, a primeira da lista.</summary>
    private async Task AutoConnectAsync()
    {
        // This key is what the preceding tab remembered. The loop below waits for the combo to be
        // filled before it is used.
        var key = Active?.ConnKey;
        // MySQL/PostgreSQL entram na lista em segundo plano (LoadConnections): espera um pouco por eles.
        for (int i = 0; i < 20 && FindConnItem(key) is null
                 && (key is null ? _connCombo.Items.Count == 0 : !key.StartsWith("pgssh:", StringComparison.Ordinal)); i++)
            await Task.Delay(250);
        // The wait loop above runs at most 20 × 250 ms = 5 s. It stops early once the remembered
        // item appears. With no remembered key it stops once the combo has any item, and a
        // remembered key starting with "pgssh:" is not waited for at all. After the wait, the
        // method gives up if a session or a connect started in the meantime.
        if (_client != null || _connecting) return;
        // If the remembered key is missing or not in the combo, the first ConnItem in the list is
        // used.
        var item = FindConnItem(key) ?? _connCombo.Items.OfType<ConnItem>().FirstOrDefault();
        if (item != null) await ConnectItemAsync(item);
    }

    /// <summary>Conecta a conexão escolhida no combo e a associa à aba ativa.</summary>
    private async Task ConnectSelectedAsync()
    {
        if (_connecting || _connCombo.SelectedItem is not ConnItem item) return;
        // Re-choosing the item that is already connected is a no-op, so no reconnect happens.
        if (_client != null && item.Key == _connItem?.Key) return;
        // The session may not be replaced while a query is running on it.
        if (_busy) { SetStatus("Aguarde a execução atual terminar para trocar de conexão.", true); return; }
        // The tab remembers the key only when the connect succeeded. A failed attempt keeps its
        // old association.
        if (await ConnectItemAsync(item) && Active is { } tab) tab.ConnKey = item.Key;
    }

    /// <summary>Torna <c>_client</c> a conexão da aba (troca de conexão se a aba lembra outra).</summary>
    private async Task EnsureTabConnectionAsync(QueryTab tab)
    {
        while (_connecting) await Task.Delay(100);
        // Runs after waiting out any connect in progress. A remembered key that differs from the
        // current one switches connection, but only if that item still exists in the combo. An
        // unknown key falls through and keeps whatever session is open.
        if (tab.ConnKey is { } key && key != _connItem?.Key && FindConnItem(key) is { } item)
        {
            await ConnectItemAsync(item);
            return;
        }
        // Reached when the tab has no usable remembered key. With no session at all, it connects
        // the combo's current choice.
        if (_client == null && _connCombo.SelectedItem is ConnItem selected) await ConnectItemAsync(selected);
    }

    /// <summary>Reabre a conexão atual (sessão derrubada no servidor).</summary>
    private async Task<bool> ReconnectAsync()
    {
        if (_connItem is not { } item) return false;
        // Looks up the key again so the current combo instance is used if the list was rebuilt.
        // Otherwise it falls back to the stored item.
        return await ConnectItemAsync(FindConnItem(item.Key) ?? item);
    }

    /// <summary>Erro que significa que a sessão morreu: SQLSTATE 08xxx/57P01 ou texto de link perdido.</summary>
    private static bool IsConnectionDead(QueryOutcome outcome)
    {
        // Only error outcomes can mean a dead link. Rows and non-query results return false.
        if (outcome.Kind != QueryOutcome.ResultKind.Error) return false;
        var state = outcome.SqlState ?? "";
        // The standard SQLSTATE class 08 covers connection exceptions, and 57P01 is PostgreSQL's
        // admin shutdown. For example, SqlState "08S01" counts as dead.
        if (state.StartsWith("08", StringComparison.Ordinal) || state == "57P01") return true;
        var text = outcome.Error ?? "";
        // Used when the state code does not decide. This is a case-insensitive substring search,
        // so an error such as "Write failed: Broken Pipe" matches "broken pipe".
        return DeadLinkTexts.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null key gives null. Otherwise the first combo entry with an equal key is returned.
    /// </summary>
    private ConnItem? FindConnItem(string? key)
        => key is null ? null : _connCombo.Items.OfType<ConnItem>().FirstOrDefault(i => i.Key == key);

    /// <summary>Conecta um item: abre a sessão, carrega os objetos na árvore e lê a tabela sistema.</summary>
    private async Task<bool> ConnectItemAsync(ConnItem item)
    {
        // The flags are set before anything is awaited, so concurrent callers see the connect in
        // progress. The finally block clears them on success, on failure and on exception alike.
        _connecting = true;
        SetBusy(true);
        BeginBackgroundLoad();
        SetStatus($"Conectando a {item.Name}...");
        try
        {
            // The previous session is disconnected before the new open is attempted.
            await DisconnectAsync();
            var session = await OpenSessionAsync(item);
            // OpenSessionAsync has already written the error status when it returns null. Only the
            // finally block runs after this.
            if (session is null) return false;

            _client = session;
            _connItem = item;
            _connectedDsn = item.Dsn;
            _connName = item.Name;
            // The Dsn is dereferenced only in the Sybase branch. For a PostgreSQL item reached
            // through SSH alias "prod", the label becomes "PostgreSQL (ssh:prod)".
            _connPlatform = item.Dialect switch
            {
                SqlDialect.Sybase => "Sybase " + item.Dsn!.PlatformLabel,
                SqlDialect.MySql => "MySQL",
                _ => item.SshAlias != null ? $"PostgreSQL (ssh:{item.SshAlias})" : "PostgreSQL",
            };
            _connLabel.Text = $"Conectado: {item.Name} — {_connPlatform}";
            SetConnLabelConnected(true);
            // The combo is updated only when it shows a different item. This matters when the
            // connect came from auto-connect, a tab switch or a reconnect rather than from the
            // combo.
            if (!ReferenceEquals(_connCombo.SelectedItem, item)) _connCombo.SelectedItem = item;

            SetStatus($"Conectado a {item.Name}. Carregando objetos...");
            string? listError = null;
            // Categories are listed one after another on the same session. A null object list
            // becomes an empty list. Only the first error is kept, and it is reported after all
            // categories, so the categories that did load still appear in the tree.
            foreach (var (kind, _) in Categories)
            {
                var msg = await session.ListObjectsAsync(kind);
                _objects[kind] = msg.Objects ?? new List<DbObject>();
                listError ??= msg.Error;
            }
            // The tree is rebuilt with the current search text, so an active filter survives the
            // reconnect.
            BuildObjectTree(_search.Text.Trim());
            // Every open query tab gets the table and view names and the function names of the new
            // connection.
            foreach (var q in _tabs.TabPages.OfType<QueryTab>())
                q.SetSyntaxNames(ObjectsOfKinds(new[] { "tables", "views" }), ObjectsOfKinds(new[] { "functions" }));

            await CaptureSystemInfoAsync();
            // This counts objects across all categories. For example, 10 tables and 5 views give
            // "15 objeto(s)".
            int total = _objects.Values.Sum(l => l.Count);
            if (listError != null) SetStatus($"Conectado a {item.Name}, mas a lista de objetos falhou: {listError}", true);
            else SetStatus($"Conectado a {item.Name} ({_connPlatform}) — {total} objeto(s).");
            return true;
        }
        catch (Exception ex)
        {
            SetStatus($"Erro ao conectar a {item.Name}: {ex.Message}", true);
            return false;
        }
        finally
        {
            EndBackgroundLoad();
            SetBusy(false);
            _connecting = false;
        }
    }

    /// <summary>Abre a sessão do item: Sybase pelo worker ODBC; MySQL/PostgreSQL com a configuração salva.</summary>
    private async Task<IDbSession?> OpenSessionAsync(ConnItem item)
    {
        switch (item.Dialect)
        {
            // A worker is started for the DSN's platform. If the open reply is not OpenOk, the
            // worker is disposed before the method returns null.
            case SqlDialect.Sybase:
                var worker = await WorkerClient.StartAsync(item.Dsn!.Platform);
                var open = await worker.OpenAsync(ConnectionStringFactory.ForDsn(item.Dsn));
                if (open.Kind == IpcKind.OpenOk) return worker;
                await worker.DisposeAsync();
                SetStatus($"Erro ao conectar a {item.Name}: {open.Error}", true);
                return null;

            case SqlDialect.MySql:
                var my = MySqlConfigStore.Load();
                // Host, port and credentials come from the saved MySQL settings. Only the database
                // name comes from the item.
                return await MySqlSession.OpenAsync(my.Host, my.Port, my.User, my.Password, item.MySqlDatabase!);

            default:
                if (item.SshAlias is null)
                {
                    var pg = PostgresConfigStore.Load();
                    return await PostgresSession.OpenAsync(pg.Host, pg.Port, pg.User, pg.Password, item.PgDatabase!);
                }
                // The tunnel must already be open and registered under the item's alias. This
                // method never opens one itself.
                if (!_sshTunnels.TryGetValue(item.SshAlias, out var tunnel))
                {
                    SetStatus($"Túnel SSH '{item.SshAlias}' não está aberto — conecte o host SSH novamente.", true);
                    return null;
                }
                // Connects to the loopback address on the local port that the tunnel maps for the
                // item's remote host and port. A missing user or password is sent as an empty
                // string.
                return await PostgresSession.OpenAsync("127.0.0.1", tunnel.LocalPortFor(item.PgHost, item.PgPort),
                    item.PgUser ?? "", item.PgPassword ?? "", item.PgDatabase!);
        }
    }

    // ----- árvore de objetos -----

    private void InitObjectTree()
    {
        _objTree.ShowNodeToolTips = true;
        _objTree.HideSelection = false;
        // Columns are fetched here, on first expansion, rather than when the tree is built.
        _objTree.BeforeExpand += OnObjTreeBeforeExpand;
        _objTree.NodeMouseDoubleClick += (_, e) =>
        {
            // Only object nodes react. Category and column nodes are ignored. The task is not
            // awaited, and the method reports its own errors in the status bar.
            if (e.Node?.Tag is NodeTag { Type: NodeType.Object } tag) _ = OpenObjectDefinitionAsync(tag);
        };
        _objTree.NodeMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.Node is null) return;
            // The node is selected before the menu opens, so the right-clicked node is highlighted
            // while its menu is shown.
            _objTree.SelectedNode = e.Node;
            if (e.Node.Tag is NodeTag { Type: NodeType.Object } tag) ShowObjectMenu(tag, e.Location);
        };
    }

    private void FilterObjectTree(string filter) => BuildObjectTree(filter.Trim());

    /// <summary>Monta a árvore (categorias → objetos) a partir de <c>_objects</c>, só com os nomes que contêm o filtro.</summary>
    private void BuildObjectTree(string filter)
    {
        _objTree.BeginUpdate();
        _objTree.Nodes.Clear();
        foreach (var (kind, label) in Categories)
        {
            // A category with no loaded list is left out completely, not shown with a count of 0.
            if (!_objects.TryGetValue(kind, out var list)) continue;
            // An empty filter keeps everything. Otherwise the match is a case-insensitive
            // substring on the name only, so filter "cli" matches "pedido_cliente".
            var matches = list.Where(o => filter.Length == 0 || o.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            // The count in the label is the number of filtered matches. Three matches give "label
            // (3)".
            var cat = new TreeNode($"{label} ({matches.Count})") { Tag = new NodeTag { Type = NodeType.Category, Kind = kind, Loaded = true } };
            foreach (var obj in matches)
            {
                // Only tables and views have columns. They start with Loaded=false and a "..."
                // placeholder child, so the expand arrow appears before any columns are fetched.
                bool hasColumns = kind is "tables" or "views";
                var node = new TreeNode(obj.Name)
                {
                    Tag = new NodeTag { Type = NodeType.Object, Kind = kind, Obj = obj, Loaded = !hasColumns },
                    ToolTipText = obj.Qualified,
                };
                if (hasColumns) node.Nodes.Add(new TreeNode("..."));   // colunas carregadas ao expandir
                cat.Nodes.Add(node);
            }
            _objTree.Nodes.Add(cat);
            // While filtering, categories are expanded so the matches are visible without a click.
            if (filter.Length > 0) cat.Expand();
        }
        _objTree.EndUpdate();
    }

    /// <summary>Carrega as colunas de uma tabela/view na primeira vez que o nó é expandido.</summary>
    private async void OnObjTreeBeforeExpand(object? sender, TreeViewCancelEventArgs e)
    {
        // This handler is async void and returns unless the node is an object node that has not
        // loaded yet and a session exists. That means each table is fetched at most once after a
        // successful load.
        if (e.Node?.Tag is not NodeTag { Type: NodeType.Object, Loaded: false, Obj: { } obj } tag || _client == null) return;
        var node = e.Node;
        // Marked as loaded before the await, so a second expansion during the fetch does not start
        // another request.
        tag.Loaded = true;
        try
        {
            var msg = await _client.ListColumnsAsync(obj.Schema, obj.Name);
            // Removes the "..." placeholder before the real columns are added.
            node.Nodes.Clear();
            foreach (var c in msg.Columns ?? new List<ColumnInfo>())
                node.Nodes.Add(new TreeNode(c.Name + "  " + c.DisplayType + (c.IsPrimaryKey ? "  (PK)" : ""))
                {
                    Tag = new NodeTag { Type = NodeType.Column, Kind = tag.Kind, Obj = obj, Loaded = true }
                });
            // Cached by bare object name for autocomplete, and only when at least one column came
            // back.
            if (msg.Columns is { Count: > 0 }) _colCache[obj.Name] = msg.Columns.Select(c => c.Name).ToList();
            // A returned error is shown even if some columns were also returned and added.
            if (msg.Error != null) SetStatus($"Colunas de {obj.Name}: {msg.Error}", true);
        }
        catch (Exception ex)
        {
            // Reset so that the next expansion tries the fetch again.
            tag.Loaded = false;
            SetStatus("Erro: " + ex.Message, true);
        }
    }

    private void ShowObjectMenu(NodeTag tag, Point location)
    {
        // Only object nodes reach this point, so Obj is set.
        var obj = tag.Obj!;
        var menu = new ContextMenuStrip();
        // The preview and the SELECT script apply to tables and views. INSERT, UPDATE and DELETE
        // scripts are offered only for tables.
        if (tag.Kind is "tables" or "views")
        {
            menu.Items.Add("Visualizar 100 linhas", null, (_, _) => _ = PreviewObjectAsync(obj));
            menu.Items.Add("Script SELECT", null, (_, _) => _ = ScriptObjectAsync(obj, ScriptKind.Select));
            if (tag.Kind == "tables")
            {
                menu.Items.Add("Script INSERT", null, (_, _) => _ = ScriptObjectAsync(obj, ScriptKind.Insert));
                menu.Items.Add("Script UPDATE", null, (_, _) => _ = ScriptObjectAsync(obj, ScriptKind.Update));
                menu.Items.Add("Script DELETE", null, (_, _) => _ = ScriptObjectAsync(obj, ScriptKind.Delete));
            }
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add("Ver definição", null, (_, _) => _ = OpenObjectDefinitionAsync(tag));
        // The Notebook Debug item appears only for procedures on a Sybase session.
        if (tag.Kind == "procedures" && _client?.Dialect == SqlDialect.Sybase)   // o SQL do notebook é do SQL Anywhere
            menu.Items.Add("Notebook Debug", null, (_, _) => _ = CreateNotebookDebugFromObjectAsync(tag));
        menu.Show(_objTree, location);
    }

    /// <summary>Abre a definição do objeto numa aba; tabela sem definição → visualização das linhas.</summary>
    private async Task OpenObjectDefinitionAsync(NodeTag tag)
    {
        // Returns without a message when there is no session, a run is in progress, or the tag is
        // incomplete.
        if (_client is null || _busy || tag.Obj is null || tag.Kind is null) return;
        IpcMessage msg;
        SetBusy(true);
        SetStatus($"Carregando definição de {tag.Obj.Name}...");
        // _busy is released in the finally block before any tab is opened. A failed fetch returns
        // right after the error status is shown.
        try { msg = await _client.GetDefinitionAsync(tag.Kind, tag.Obj.Schema, tag.Obj.Name); }
        catch (Exception ex) { SetStatus("Erro: " + ex.Message, true); return; }
        finally { SetBusy(false); }

        if (msg.Definition is not null)
        {
            // Mis-decoded text is repaired first. Line endings are then normalized to \r\n, as the
            // history preview also does.
            var text = TextEncodingRepair.RepairMojibake(msg.Definition).Replace("\r\n", "\n").Replace("\n", "\r\n");
            AddQueryTab(tag.Obj.Name, text);
            SetStatus($"Definição de {tag.Obj.Name} aberta.");
        }
        else if (tag.Kind == "tables") await PreviewObjectAsync(tag.Obj);
        else SetStatus("Não obtive a definição: " + msg.Error, true);
    }

    private async Task PreviewObjectAsync(DbObject obj)
    {
        var sql = PreviewSelect(obj);
        // The new tab, pre-filled with the same SQL, becomes the target of the run.
        await RunSql(sql, AddQueryTab(obj.Name, sql));
    }

    private async Task ScriptObjectAsync(DbObject obj, ScriptKind kind)
    {
        if (_client is null) return;
        try
        {
            // Columns are fetched again from the server here. The _colCache filled by tree
            // expansion is not used.
            var msg = await _client.ListColumnsAsync(obj.Schema, obj.Name);
            // No columns, whether from an error or an empty list, means no script is inserted.
            if (msg.Columns is not { Count: > 0 } cols)
            {
                SetStatus($"Não obtive as colunas de {obj.Name}: {msg.Error}", true);
                return;
            }
            // The script is inserted into the editor, not run.
            InsertSqlIntoEditor(ScriptBuilder.Build(obj.Qualified, cols, kind));
            SetStatus($"Script {kind.ToString().ToUpperInvariant()} de {obj.Name} inserido no editor.");
        }
        catch (Exception ex) { SetStatus("Erro: " + ex.Message, true); }
    }

    // ----- execução -----

    /// <summary>F5/Ctrl+E: o script inteiro, a seleção, ou a visualização da tabela selecionada.</summary>
    private void RunWholeScript()
    {
        if (Active is not { } tab) return;
        // ForRunAll receives the whole text, the selection (an empty string when there is none)
        // and the QuickSelectForSelection callback, and it chooses what to run.
        _ = RunSql(SqlExecutionTarget.ForRunAll(tab.Editor.Text, tab.Editor.SelectedText ?? "", QuickSelectForSelection), tab);
    }

    /// <summary>Ctrl/Alt+Enter: a seleção ou, sem seleção, a instrução onde está o cursor.</summary>
    private void RunSelectionOrStatement()
    {
        if (Active is not { } tab) return;
        var selected = tab.Editor.SelectedText;
        // A selection made only of whitespace counts as no selection.
        _ = RunSql(!string.IsNullOrWhiteSpace(selected) ? selected : CurrentStatement(), tab);
    }

    private void CancelExecution()
    {
        if (_client is null) return;
        // The cancel request is sent without waiting for it. The status only says a cancel was
        // requested, not that it worked.
        _ = _client.CancelAsync();
        SetStatus("Cancelando...");
    }

    /// <summary>SELECT das primeiras 100 linhas do objeto, no dialeto da conexão.</summary>
    private string? PreviewSelect(DbObject obj)
        => (_client?.Dialect ?? _connItem?.Dialect) is SqlDialect.MySql or SqlDialect.Postgres
            ? $"SELECT * FROM {obj.Qualified} LIMIT 100;"
            : $"SELECT TOP 100 * FROM {obj.Qualified};";

    // ----- Notebook Debug -----

    /// <summary>Executa uma etapa do notebook na conexão da aba de origem (seed dos parâmetros na primeira vez).</summary>
    private async Task<DebugStepExecution> ExecuteNotebookStepAsync(NotebookDebugTab tab, DebugStep step)
    {
        // The checks run in this order: no concurrent run, a logged-in account, then a connection.
        // Each failure returns a "not executed" result.
        if (_busy) return NotExecuted("Outra execução está em andamento.");
        if (!await EnsureLoggedInAsync()) return NotExecuted("É necessário entrar na conta para executar.");
        var source = tab.SourceTab;
        // Keeping the session from before the switch shows whether EnsureTabConnectionAsync
        // replaced it.
        var before = _client;
        await EnsureTabConnectionAsync(source);
        if (_client == null) return NotExecuted("Sem conexão para executar.");
        // Seeded parameters live in the old session. A new session must be seeded again before the
        // step runs.
        if (!ReferenceEquals(before, _client)) tab.ParametersSeeded = false;   // sessão nova: o seed não existe nela

        string sql;
        // Declares are not run as written because the seed already created the variable. The regex
        // keeps only the initial value: "declare @total int = 0;" becomes "set @total = 0;", and
        // "declare @n int default 5" becomes "set @n = 5;".
        if (NotebookStepSql.IsLocalVariableDeclare(step.SqlText))
        {
            // a variável já foi criada pelo seed (create variable); só o valor inicial, se houver, é aplicado
            var init = Regex.Match(step.SqlText, @"(?is)^\s*declare\s+(?<name>@?\w+)\s+.+?(?:=|\bdefault\b)\s*(?<value>.+?)\s*;?\s*$");
            // A declare without "=" or "default", such as "declare @x int;", gives an empty
            // string, so nothing is sent for this step.
            sql = init.Success ? $"set {init.Groups["name"].Value} = {init.Groups["value"].Value};" : "";
        }
        else
            sql = step.Kind switch
            {
                DebugStepKind.DeclareTempTable => NotebookStepSql.ForDeclareTempTable(step.SqlText),
                DebugStepKind.If or DebugStepKind.ElseIf => NotebookStepSql.ForIfCondition(step.SqlText),
                DebugStepKind.Else => NotebookStepSql.ForElse(),
                _ => step.SqlText,
            };

        // Stays empty when the step's SQL is empty, so the summaries below report no results.
        var results = new List<QueryOutcome>();
        var sw = Stopwatch.StartNew();
        SetBusy(true);
        SetStatus($"Notebook: executando etapa {step.StepId:00}...");
        try
        {
            // The seed runs at most once per session, before the first step runs. The flag is set
            // only after the seed succeeds or turns out to be blank.
            if (!tab.ParametersSeeded)
            {
                var seed = tab.BuildParameterSeedSql();
                if (!string.IsNullOrWhiteSpace(seed))
                {
                    var seedError = (await _client.ExecuteAsync(seed, MaxRows)).FirstOrDefault(r => r.Kind == QueryOutcome.ResultKind.Error);
                    if (seedError != null)
                    {
                        var message = "Seed dos parâmetros falhou: " + seedError.Error;
                        SetStatus("Notebook: " + message, true);
                        // A seed failure counts as executed but unsuccessful. The step's own SQL
                        // is not run.
                        return new DebugStepExecution(step.StepId, true, false, message, sw.Elapsed, null, [],
                            [new DebugAlert("erro", message, seedError.SqlState)], null, null);
                    }
                }
                tab.ParametersSeeded = true;
            }
            // An empty SQL string skips the round trip entirely.
            if (sql.Length > 0) results = await _client.ExecuteAsync(sql, MaxRows);
        }
        finally { SetBusy(false); }
        // The elapsed time includes the seed when it ran in this call.
        sw.Stop();

        var sources = ResultSources.Derive(sql, results.Count);
        // Results are shown in the source tab only when there are any, so an empty step keeps the
        // previous grids.
        if (results.Count > 0) source.BindResults(results, sources);
        var error = results.FirstOrDefault(r => r.Kind == QueryOutcome.ResultKind.Error);
        var nonQuery = results.Where(r => r.Kind == QueryOutcome.ResultKind.NonQuery).ToList();
        // The pair index is the position in the full results list, which keeps it aligned with
        // sources. An unnamed third result is called "Resultado 3".
        var sets = results.Select((r, i) => (r, i)).Where(x => x.r.Kind == QueryOutcome.ResultKind.Rows)
            .Select(x => new DebugResultSetSummary(string.IsNullOrEmpty(sources[x.i]) ? $"Resultado {x.i + 1}" : sources[x.i], x.r.RowCount))
            .ToList();
        // Each error becomes an "erro" alert. Each truncated result adds an "aviso" that names the
        // MaxRows limit.
        var alerts = results.Where(r => r.Kind == QueryOutcome.ResultKind.Error).Select(r => new DebugAlert("erro", r.Error ?? "", r.SqlState))
            .Concat(results.Where(r => r.Truncated).Select(_ => new DebugAlert("aviso", $"Resultado limitado a {MaxRows} linhas.", null)))
            .ToList();
        // The audit report is sent only when SQL was actually run, and it is not awaited.
        if (sql.Length > 0) _ = _server.ReportAuditAsync(BuildAuditDto(sql, results));
        // The source tab remembers this connection only when the step ran without error.
        if (error is null) source.ConnKey = _connItem?.Key;
        SetStatus(error is null
            ? $"Notebook: etapa {step.StepId:00} OK em {sw.ElapsedMilliseconds} ms."
            : $"Notebook: etapa {step.StepId:00} — Erro: {error.Error}", error is not null);
        // Affected rows are summed as long across all non-query results, so two updates of 3 and 4
        // rows give 7. The value is null when there was no non-query result, which is not the same
        // as 0.
        return new DebugStepExecution(step.StepId, true, error is null, error?.Error, sw.Elapsed,
            nonQuery.Count > 0 ? nonQuery.Sum(r => (long)r.AffectedRows) : null, sets, alerts, null, null);

        // Builds the "not executed" result: executed and success are both false, no time is
        // recorded, and the message doubles as the only alert.
        DebugStepExecution NotExecuted(string message)
        {
            SetStatus(message, true);
            return new DebugStepExecution(step.StepId, false, false, message, TimeSpan.Zero, null, [], [new DebugAlert("erro", message, null)], null, null);
        }
    }
}
