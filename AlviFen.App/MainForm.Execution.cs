using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FastColoredTextBoxNS;
using AlviFen.Core;
using AlviFen.Core.Editing;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

public sealed partial class MainForm : Form
{
    // ----- side-panel actions  -----

    /// <summary>If the editor has a selection that names a table, return a SELECT preview for it; else null.</summary>
    private string? QuickSelectForSelection()
    {
        // Offers a preview only when there is a selection and it resolves to a known object.
        if (Active == null || string.IsNullOrEmpty(Active.Editor.SelectedText)) return null;
        var obj = ResolveEditorTableTarget(Active);
        return obj != null ? PreviewSelect(obj) : null;
    }

    private DbObject? ResolveEditorTableTarget(QueryTab tab)
    {
        var name = SqlEditorTarget.ResolveTableName(tab.Editor.Text, tab.Editor.SelectionStart, tab.Editor.SelectionLength);
        return !string.IsNullOrWhiteSpace(name) ? FindObject(name) : null;
    }

    /// <summary>Exec-tab gesture: select the statement the cursor is in (between ';' delimiters) so
    /// Run/Format act on just that statement instead of the whole pad.</summary>
    private void SelectCurrentStatement()
    {
        if (Active == null) return;
        var tb = Active.Editor;
        var (s, e) = StatementBounds(tb.Text, tb.SelectionStart);
        tb.SelectionStart = s;
        // Math.Max keeps the length at zero or more.
        tb.SelectionLength = Math.Max(0, e - s);
        tb.Focus();
    }

    /// <summary>[start, end) bounds of the ';'-delimited statement the caret sits in (the ';' itself is
    /// included with the statement it terminates).</summary>
    private static (int Start, int End) StatementBounds(string text, int caret)
    {
        // Example: with text "a;bc;d" and caret 3, this gives (2, 5), which is "bc;". A caret just
        // after a ';' belongs to the next statement. A caret just before it belongs to the
        // statement that ';' ends.
        caret = Math.Clamp(caret, 0, text.Length);
        int start = caret > 0 ? text.LastIndexOf(';', caret - 1) : -1;
        start = start < 0 ? 0 : start + 1;
        int end = caret < text.Length ? text.IndexOf(';', caret) : -1;
        end = end < 0 ? text.Length : end + 1;
        return (start, end);
    }

    /// <summary>The trimmed SQL text of the statement the caret sits in (the whole batch runs otherwise).</summary>
    private string CurrentStatement()
    {
        if (Active == null || string.IsNullOrEmpty(Active.Editor.Text)) return "";
        var (s, e) = StatementBounds(Active.Editor.Text, Active.Editor.SelectionStart);
        // Returns "" for an empty editor, which RunSql then reports as nothing to run.
        return Active.Editor.Text[s..e].Trim();
    }

    // ----- dentro do Editor SQL: "Preencher join (FK)" -----

    /// <summary>
    /// Auto-preenche o join com as chaves comuns entre duas tabelas do FROM/JOIN do
    /// comando (uso principal: cursor depois de <c>WHERE</c>). Fronteira do comando = ponto-e-vírgula mais próximo.
    /// <paramref name="auto"/> = disparado ao digitar (<c>where </c>) — silencioso quando não dá.
    /// </summary>
    private async Task TryFillJoinAsync(bool auto)
    {
        if (_busy || _client == null || Active == null) return;
        var tb = Active.Editor;
        string text = tb.Text;
        if (string.IsNullOrEmpty(text)) return;

        int caret = Math.Clamp(tb.SelectionStart, 0, text.Length);

        // Delimita o comando atual (de ';' a ';') e calcula a posição do caret dentro dele.
        var (s, e) = StatementBounds(text, caret);
        string stmt = text[s..e];
        // Both the caret and the statement come from the same text snapshot, which stays valid
        // only while the editor text is unchanged.
        int rel = Math.Clamp(caret - s, 0, stmt.Length);
        string before = stmt[..rel];   // tudo antes do cursor (no comando atual)
        string after = stmt[rel..];    // tudo depois do cursor (no comando atual)

        // Both patterns require trailing whitespace, so a bare "where" or "on" without a following
        // space never matches.
        bool afterOn = Regex.IsMatch(before, @"\bon\s+$", RegexOptions.IgnoreCase);   // cursor logo após ON:
        bool afterWhere = Regex.IsMatch(before, @"\bwhere\s+$", RegexOptions.IgnoreCase); // cursor logo após WHERE:

        // Automático (digitando "where "/"on "): só age se o cursor tiver ACABADO de digitar o
        // delimitador (fim com espaço) e não houver condição escrita depois. Assim não clobera
        // um join já preenchido nem roda no meio de palavras comuns no SQL.
        if (auto)
        {
            if (!afterWhere && !afterOn) return;
            // In automatic mode it acts only when nothing but whitespace follows the caret inside
            // the statement.
            if (after.Trim().Length > 0) return;
        }

        List<(string Table, string Alias)> joinTables;
        if (afterOn)
        {
            // Forma canônica: "FROM a [JOIN b]* ON " -> as duas últimas tabelas antes do ON formam o join.
            var tables = ParseFromJoin(before);
            if (tables.Count < 2)
            {
                if (!auto) SetStatus("Preciso de 2 tabelas (FROM ... JOIN ...) antes do ON para sugerir o join.", false);
                return;
            }
            // Takes the last two tables before ON. Example: "from a join b on … join c on " joins
            // b with c.
            joinTables = [tables[^2], tables[^1]];
        }
        else
        {
            // Forma anterior: "FROM a JOIN b [..] <cursor> [..]" -> as duas primeiras tabelas do comando formam o join.
            var tables = ParseFromJoin(stmt);
            if (tables.Count < 2)
            {
                if (!auto) SetStatus("Preciso de 2 tabelas (FROM ... JOIN ...) para sugerir o join.", false);
                return;
            }
            joinTables = [tables[0], tables[1]];
        }
        string leftTable = joinTables[0].Table, leftAlias = joinTables[0].Alias, rightTable = joinTables[1].Table, rightAlias = joinTables[1].Alias;

        var keyPairs = (await _client.GetJoinKeysAsync(leftTable, rightTable)).Rows;
        // The text is compared with the snapshot after the await. Any edit made meanwhile cancels
        // the insert, because caret and aliases may be stale.
        if (tb.Text != text) return;   // o texto mudou enquanto as chaves chegavam: o cursor guardado não vale mais
        if (keyPairs == null || keyPairs.Count == 0)
        {
            if (!auto) SetStatus($"Não achei chaves comuns entre {leftTable} e {rightTable}.", false);
            return;
        }
        // p[0] is the left column and p[1] the right one. Example: with aliases x and y and pairs
        // (id, a_id) and (co, co), the result is "x.id = y.a_id and x.co = y.co".
        string on = string.Join(" and ", keyPairs.Select(p => $"{leftAlias}.{p[0]} = {rightAlias}.{p[1]}"));

        // Insere logo após o cursor (há pelo menos o espaço digitado, então o join entra bem em seguida).
        tb.SelectionStart = caret;
        tb.SelectionLength = 0;
        tb.InsertText(on);
        SetStatus($"Join preenchido: {leftTable} × {rightTable} ({keyPairs.Count} chave(s)).", false);
    }

    /// <summary>FROM/JOIN clauses of a statement, as (table, alias) in order — alias defaults to the table name.</summary>
    private static List<(string Table, string Alias)> ParseFromJoin(string sql)
    {
        var list = new List<(string Table, string Alias)>();
        foreach (Match m in FromJoinRx.Matches(sql))
        {
            string table = m.Groups[1].Value, alias = m.Groups[2].Success ? m.Groups[2].Value : "";
            // A captured word that is a join keyword is not an alias, so the alias falls back to
            // the table name.
            if (alias.Length > 0 && JoinStopWords.Contains(alias)) alias = "";
            if (alias.Length == 0) alias = table;
            // Tables are compared case-insensitively and only the first occurrence is kept, so a
            // table joined to itself yields one entry.
            if (!list.Any(x => x.Table.Equals(table, StringComparison.OrdinalIgnoreCase))) list.Add((table, alias));
        }
        return list;
    }

    /// <summary>
    /// The single execution path. Runs the whole batch, binds the resulting grids and refreshes the
    /// status bar. Returns the outcomes (the caller decides what to do with DML), or null on a
    /// pre-flight error (no connection).
    /// </summary>
    private async Task<List<QueryOutcome>?> RunSql(string? sql, QueryTab? targetTab = null, IReadOnlyList<string>? followUps = null, IReadOnlyList<string>? preludes = null)
    {
        if (_busy) return null;
        QueryTab? tab = targetTab ?? Active;
        if (tab == null) return null;
        if (string.IsNullOrWhiteSpace(sql)) { SetStatus("Nada para executar.", false); return null; }
        // Login is checked before the encoding repair and the connect, so an unauthenticated run
        // changes neither the editor nor the connection.
        if (!await EnsureLoggedInAsync()) return null;
        // This may rewrite the editor text or selection. Everything below uses the repaired SQL.
        sql = RepairSqlEncodingBeforeExecution(tab, sql);

        await EnsureTabConnectionAsync(tab);
        if (_client == null) { SetStatus("Sem conexão para executar.", isError: true); return null; }

        tab.SnapshotEditor();
        SetBusy(true);
        SetStatus("Executando...");
        _rowsLabel.Text = "";
        try
        {
            // Preludes (e.g. transaction BEGIN) first, results ignored, so a transaction spans this call.
            if (preludes != null)
                foreach (var p in preludes)
                    if (!string.IsNullOrWhiteSpace(p))
                        try { await _client!.ExecuteAsync(p, MaxRows); }
                        catch { /* prelude failure surfaces on the real call below */ }

            var results = await _client.ExecuteAsync(sql, MaxRows);
            if (results.Any(IsConnectionDead) && _connItem != null)   // session died server-side (e.g. 57P01)
            {
                SetStatus("Conexão perdida (base reiniciada?) — reconectando...");
                bool ok = await ReconnectAsync();
                if (ok)
                {
                    // The reconnect's own finally cleared busy, so it is set again for the re-run.
                    SetBusy(true);
                    SetStatus("Reconectado — reexecutando...");
                    results = await _client!.ExecuteAsync(sql, MaxRows);
                }
            }
            // Grows with each follow-up, so the derived sources line up with the appended results.
            string sourceSql = sql;

            // Follow-up statements (e.g. COMMIT/ROLLBACK): run after, results appended.
            if (followUps != null && followUps.Count > 0 && _client != null)
                foreach (var f in followUps)
                    if (!string.IsNullOrWhiteSpace(f))
                    {
                        results.AddRange(await _client!.ExecuteAsync(f, MaxRows));
                        sourceSql += ";" + f;
                    }

            var sources = ResultSources.Derive(sourceSql, results.Count);
            // Runs before binding, so the grids get the filled-in types and key flags.
            await EnrichResultColumnsAsync(results, sources);
            tab.BindResults(results, sources);

            var firstError = results.FirstOrDefault(r => r.Kind == QueryOutcome.ResultKind.Error);
            int gridCount = results.Count(r => r.Kind == QueryOutcome.ResultKind.Rows);
            long totalRows = results.Where(r => r.Kind == QueryOutcome.ResultKind.Rows).Sum(r => r.RowCount);
            // The longest single outcome, not the sum. Example: outcomes of 40 ms and 120 ms
            // report 120 ms.
            long totalMs = results.Count > 0 ? results.Max(r => r.ElapsedMs) : 0;

            if (firstError is not null)
            {
                string sqlStatePrefix = string.IsNullOrEmpty(firstError.SqlState) ? "" : $"[{firstError.SqlState}] ";
                SetStatus($"Erro: {sqlStatePrefix}{firstError.Error}", isError: true);
            }
            else if (gridCount > 1)
            {
                _rowsLabel.Text = $"{totalRows} linha(s) em {gridCount} grades";
                SetStatus($"OK — {results.Count} comando(s) em {totalMs} ms.");
            }
            else if (gridCount == 1)
            {
                var g = results.First(r => r.Kind == QueryOutcome.ResultKind.Rows);
                _rowsLabel.Text = $"{g.RowCount} linha(s)" + (g.Truncated ? $" (limitado a {MaxRows})" : "");
                SetStatus($"OK em {g.ElapsedMs} ms.");
            }
            else
            {
                long affected = results.Where(r => r.Kind == QueryOutcome.ResultKind.NonQuery).Sum(r => r.AffectedRows);
                SetStatus($"{affected} registro(s) afetado(s) em {totalMs} ms.");
            }
            // History and the tab's connection key are updated only on an error-free run. Audit is
            // reported either way.
            if (firstError is null)
            {
                AddHistory(sql, tab.Text, totalRows, totalMs);
                tab.ConnKey = _connItem?.Key;
            }
            _server.ReportAuditAsync(BuildAuditDto(sql, results));
            return results;
        }
        catch (Exception ex) { SetStatus("Erro: " + ex.Message, isError: true); return null; }
        finally { SetBusy(false); }
    }

    private string RepairSqlEncodingBeforeExecution(QueryTab tab, string sql)
    {
        string repaired = TextEncodingRepair.RepairMojibake(sql);
        // An ordinal compare, so only a real change touches the editor.
        if (string.Equals(repaired, sql, StringComparison.Ordinal)) return sql;

        tab.SnapshotEditor();
        // The editor is updated only when the SQL is its whole text or its exact selection. In any
        // other case only the executed text is repaired.
        if (string.Equals(tab.Editor.Text, sql, StringComparison.Ordinal))
            tab.Editor.Text = repaired;
        else if (string.Equals(tab.Editor.SelectedText, sql, StringComparison.Ordinal))
            tab.Editor.SelectedText = repaired;

        SetStatus("Encoding corrompido detectado e corrigido antes da execução.", false);
        return repaired;
    }

    private async Task EnrichResultColumnsAsync(List<QueryOutcome> results, IReadOnlyList<string> sources)
    {
        if (_client == null) return;
        // Bounded by both counts, in case fewer source names than results were derived.
        for (int i = 0; i < results.Count && i < sources.Count; i++)
        {
            var result = results[i];
            if (result.Kind != QueryOutcome.ResultKind.Rows || result.Columns.Count == 0) continue;
            var source = ResolveSourceObject(sources[i]);
            if (source == null) continue;

            IpcMessage details;
            try
            {
                details = await _client.ListColumnsAsync(source.Schema, source.Name);
            }
            catch
            {
                // Metadata is an enhancement only; result execution must not fail because DBI metadata is unavailable.
                continue;
            }
            if (details.Columns is not { Count: > 0 }) continue;
            // Duplicate names, compared case-insensitively, keep their first entry, so
            // ToDictionary never sees a duplicate key.
            var byName = details.Columns
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var column in result.Columns)
            {
                if (!byName.TryGetValue(column.Name, out var meta)) continue;
                // Type, size, precision and scale are filled only where the result left them blank
                // or at zero. The key and index flags are always taken from the metadata.
                if (string.IsNullOrWhiteSpace(column.TypeName)) column.TypeName = meta.TypeName;
                if (column.Size <= 0) column.Size = meta.Size;
                if (column.Precision <= 0) column.Precision = meta.Precision;
                if (column.Scale <= 0) column.Scale = meta.Scale;
                column.IsPrimaryKey = meta.IsPrimaryKey;
                column.IsForeignKey = meta.IsForeignKey;
                column.IsIndexed = meta.IsIndexed;
            }
        }
    }

    private DbObject? ResolveSourceObject(string source)
    {
        // Names starting with '#' are skipped and never looked up.
        if (string.IsNullOrWhiteSpace(source) || source.TrimStart().StartsWith("#", StringComparison.Ordinal)) return null;
        var parts = SplitSqlSource(source);
        if (parts.Length == 0) return null;
        var name = parts[^1];
        var schema = parts.Length > 1 ? parts[^2] : "";
        var candidate = FindObject(name);
        // The cached object is used when no schema was given or its schema matches. Otherwise a
        // bare object is built from the parsed parts.
        if (candidate != null && (schema.Length == 0 || candidate.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase))) return candidate;
        return new DbObject { Schema = schema, Name = name };
    }

    private static string[] SplitSqlSource(string source)
    {
        return source.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(UnquoteIdentifier)
            .Where(s => s.Length > 0)
            .ToArray();
    }

    private static string UnquoteIdentifier(string id)
    {
        id = id.Trim();
        if (id.Length >= 2 && ((id[0] == '"' && id[^1] == '"') || (id[0] == '`' && id[^1] == '`') || (id[0] == '[' && id[^1] == ']')))
            id = id[1..^1];
        // Doubled closing quotes are unescaped after the outer pair is removed. Example: "[a]]b]"
        // becomes "a]b".
        return id.Replace("\"\"", "\"").Replace("``", "`").Replace("]]", "]");
    }

    /// <summary>Runs a Modify UPDATE and allows it only when exactly one row changes; otherwise returns its error for rollback.</summary>
    private async Task<GridModifyResult> ExecuteGridModifyAsync(QueryTab tab, string? sql)
    {
        if (_busy) return new(false, 0, "Outra execução está em andamento.");
        if (string.IsNullOrWhiteSpace(sql)) return new(false, 0, "UPDATE vazio.");
        await EnsureTabConnectionAsync(tab);
        if (_client == null) return new(false, 0, "Sem conexão para gravar.");
        SetBusy(true);
        try
        {
            // The row limit is 1.
            var results = await _client.ExecuteAsync(sql, 1);
            var firstError = results.FirstOrDefault(r => r.Kind == QueryOutcome.ResultKind.Error);
            if (firstError is not null)
            {
                string sqlStatePrefix = string.IsNullOrEmpty(firstError.SqlState) ? "" : $"[{firstError.SqlState}] ";
                _server.ReportAuditAsync(BuildAuditDto(sql, results));
                return new(false, 0, "Erro ao gravar: " + sqlStatePrefix + firstError.Error);
            }
            int affected = results.Where(r => r.Kind == QueryOutcome.ResultKind.NonQuery).Sum(r => r.AffectedRows);
            long totalMs = results.Count > 0 ? results.Max(r => r.ElapsedMs) : 0;
            // Recorded in history even when the row count is not 1, because the UPDATE did
            // execute.
            AddHistory(sql, tab.Text, affected, totalMs);
            tab.ConnKey = _connItem?.Key;
            _server.ReportAuditAsync(BuildAuditDto(sql, results));
            // Only exactly one affected row counts as success. Zero or several rows return
            // failure, so the caller can roll back.
            return affected == 1
                ? new(true, affected, $"Modify gravado: 1 registro afetado em {totalMs} ms.")
                : new(false, affected, $"Modify cancelado: o UPDATE afetou {affected} registro(s), esperado 1.");
        }
        catch (Exception ex)
        {
            return new(false, 0, "Erro ao gravar: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    // ----- query history -----
    private void OpenHistory()
    {
        using var dlg = new HistoryForm(_history.Entries, _theme);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedSql != null && Active != null)
        {
            Active.SnapshotEditor();
            Active.Editor.Text = dlg.SelectedSql;
            Active.Editor.Focus();
        }
    }

    /// <summary>
    /// Stamped with local time.
    /// </summary>
    private void AddHistory(string sql, string tab, long rows, long elapsedMs) =>
        _history.Add(new HistoryEntry
        {
            When = DateTime.Now, Connection = _connName ?? "", Tab = tab,
            ElapsedMs = elapsedMs, RowCount = rows, Sql = sql,
        });

    // ----- saved queries -----

    private void RefreshSavedList()
    {
        string filter = _savedSearch.Text.Trim();
        _savedList.BeginUpdate();
        _savedList.Items.Clear();
        foreach (var q in _saved.Items)
            if (filter.Length == 0 || q.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) _savedList.Items.Add(q);
        _savedList.EndUpdate();
    }

    private void SaveCurrentQuery()
    {
        if (Active == null) return;
        string sql = Active.Editor.Text;
        if (string.IsNullOrWhiteSpace(sql)) { SetStatus("Nada para salvar.", false); return; }
        string? name = PromptText("Salvar consulta", Active.Text);
        if (string.IsNullOrWhiteSpace(name)) return;
        _saved.Add(name.Trim(), sql, Active.SummedColumns, Active.ColumnOrder);
        RefreshSavedList();
        SetStatus($"Consulta '{name.Trim()}' salva.", isError: false);
    }

    private void OpenSelectedSavedQuery()
    {
        if (_savedList.SelectedItem is SavedQuery q)
            AddQueryTab(q.Name, q.Sql, q.Summed, q.ColumnOrder);
    }

    // Right-click a saved query -> Open / Rename / Delete (one-click easy).
    private void OnSavedListMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        int idx = _savedList.IndexFromPoint(e.Location);
        if (idx < 0) return;
        _savedList.SelectedIndex = idx;
        if (_savedList.SelectedItem is not SavedQuery q) return;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir em nova aba", null, (_, _) => OpenSelectedSavedQuery());
        menu.Items.Add("Renomear", null, (_, _) =>
        {
            string? n = PromptText("Renomear consulta", q.Name);
            if (!string.IsNullOrWhiteSpace(n)) { _saved.Rename(q, n.Trim()); RefreshSavedList(); }
        });
        menu.Items.Add("Excluir", null, (_, _) =>
        {
            if (MessageBox.Show(this, $"Excluir a consulta '{q.Name}'?", "Consultas salvas",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { _saved.Remove(q); RefreshSavedList(); }
        });
        menu.Show(_savedList, e.Location);
    }

    // ----- left panel: table markers with Ctrl+1..9 shortcuts -----

    // Rebuild the left-panel Marcadores list from the active tab (tip: jump with Ctrl+N).
    private void RefreshAnalysisMarkers()
    {
        var tab = Active;
        _markersList.BeginUpdate();
        _markersList.Items.Clear();
        if (tab != null)
        {
            foreach (var mk in tab.AnalysisMarkers)
            {
                // Markers without a numeric shortcut are labelled "gutter".
                string hotkey = mk.Shortcut is int n ? $"Ctrl+{n}" : "gutter";
                string content = string.IsNullOrWhiteSpace(mk.Note) ? tab.LinePreview(mk.Line) : mk.Note;
                _markersList.Items.Add(new MarkerListItem
                {
                    Tab = tab, Marker = mk,
                    Label = $"{hotkey}  L{mk.Line + 1}  {Clip(content, 54)}"
                });
            }
        }
        _markersList.EndUpdate();
        _markersHeader.Text = $"  Marcadores ({_markersList.Items.Count})";
        // The panel is hidden while the active tab has no markers.
        _markersPanel.Visible = _markersList.Items.Count > 0;
    }

    private void OpenSelectedAnalysisMarker()
    {
        if (_markersList.SelectedItem is not MarkerListItem it) return;
        _tabs.SelectedTab = it.Tab;
        it.Tab.GoToAnalysisMarker(it.Marker);
    }

    private static string Clip(string text, int max)
    {
        text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Null becomes "" and line breaks become spaces. Example: with max 54, longer text is cut
        // to 51 characters plus "...".
        return text.Length <= max ? text : text[..Math.Max(0, max - 3)] + "...";
    }

    // ----- account / login (audit) -----

    private async Task ToggleLoginAsync()
    {
        // Logado + clique no botão = sair da conta (toca pra sair).
        if (_server.IsLoggedIn)
        {
            var resp = MessageBox.Show(this,
                "Sair da conta " + _server.UserName + "?\n\n" +
                "Você precisará entrar novamente para continuar sendo auditado.",
                "Sair da conta", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp != DialogResult.Yes) return;

            _server.Logout();
            // Stored credentials are cleared too. Otherwise EnsureLoggedInAsync would still treat
            // the user as logged in.
            SecureStore.Clear();
            UpdateLoginButton();
            SetStatus("Sessão encerrada no servidor.");
            return;
        }

        using var form = new LoginForm(_server, _settings.ServerEmail ?? "");
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            _settings.ServerEmail = form.Email;
            _settings.Save();
            UpdateLoginButton();
            SetStatus(_server.IsLoggedIn
                ? "Conectado ao servidor como " + _server.UserName + ". Execuções são auditadas."
                : "Sem internet agora — pode trabalhar; vou entrar e sincronizar quando conectar.");
        }
        await Task.CompletedTask;
    }

    private async Task<bool> EnsureLoggedInAsync()
    {
        // Stored credentials count as logged in even without a live server session, which is the
        // offline case.
        if (_server.IsLoggedIn || SecureStore.Load() != null) return true;
        SetStatus("Entre na sua conta para usar o AlviFen.", isError: true);
        await ToggleLoginAsync();
        if (_server.IsLoggedIn || SecureStore.Load() != null) return true;
        SetStatus("É necessário entrar na conta para usar o sistema.", isError: true);
        return false;
    }

    // Reloga com as credenciais salvas e mantém a sessão de auditoria viva (re-login se a sessão expirar).
    private async Task StartServerSessionAsync()
    {
        // Sessão persistida: reconecta em silêncio antes de bater na porta.
        var creds = SecureStore.Load();
        // A failed silent login is not reported here. The loop below and the timer take over.
        if (creds != null && (await _server.LoginAsync(creds.Email, creds.Password)).ok)
        {
            UpdateLoginButton();
            SetStatus("Conectado ao servidor como " + _server.UserName + ".");
        }

        // Primeiro uso (sem conta): o login é obrigatório antes de qualquer uso do sistema.
        while (!_server.IsLoggedIn && SecureStore.Load() == null)
        {
            await ToggleLoginAsync();
            if (_server.IsLoggedIn || SecureStore.Load() != null) break;
            if (MessageBox.Show(this, "É necessário entrar na sua conta para usar o AlviFen.\n\nDeseja tentar novamente?",
                "Login obrigatório", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) break;
        }

        // The handler is attached on every call, so this method must run only once or the ticks
        // would stack handlers.
        _sessionTimer.Tick += async (_, _) => await RetrySessionAsync();
        _sessionTimer.Start();
    }

    private async Task RetrySessionAsync()
    {
        // While logged in, each tick only drains the offline queue. Otherwise it re-logs in
        // silently with stored credentials and does nothing when none are stored.
        if (_server.IsLoggedIn)
        {
            await _server.FlushAsync();                          // drena a fila offline quando volta a conexão
            return;
        }
        var creds = SecureStore.Load();
        if (creds == null) return;
        if ((await _server.LoginAsync(creds.Email, creds.Password)).ok)
        {
            UpdateLoginButton();
            SetStatus("Reconectado ao servidor como " + _server.UserName + ". Sincronizando...");
        }
    }

    private void UpdateLoginButton()
    {
        bool logged = _server is { IsLoggedIn: true };
        _loginButton.Text = logged ? "● " + _server.UserName : "Entrar";
        _loginButton.ForeColor = logged ? Color.LightGreen : _theme.ChromeText;
        _loginButton.ToolTipText = logged ? "Conectado ao servidor (clique para sair)" : "Entrar no servidor (auditoria / gestão de uso)";
    }
}
