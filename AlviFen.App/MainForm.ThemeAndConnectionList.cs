/*
 * Applies the selected theme to every part of the main window and restores or saves the window,
 * splitter and tab layout through `_settings`. It also fills the connection combo: Sybase DSNs are
 * added synchronously, then MySQL and PostgreSQL databases are loaded in the background.
 * PostgreSQL servers reached over SSH get a tunnel per alias, kept in `_sshTunnels`. Further
 * methods open the changelog, the dbtran log analyzer, the assistant panel, and Notebook Debug
 * tabs built from the active editor or from an object definition. Each loader removes its own
 * earlier combo entries before adding new ones, so running it again does not duplicate them.
 */
using System.Data;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using FastColoredTextBoxNS;
using AlviFen.Core.Connections;
using AlviFen.Core.Editing;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

public sealed partial class MainForm : Form
{
    // ===== Tema =====
    private static string ThemeLabel(string name) => name switch
    { "Light" => "Claro (SSMS)", "Corporate" => "Corporate (VS 2022)", "HighContrast" => "Alto Contraste (GitHub)", _ => "Escuro (VS Code)" };

    /// <summary>
    /// Recolors every chrome, list, tab and status element from `t` and stores `t` in `_theme`,
    /// which later dialogs and notebook tabs receive. When `persist` is false the theme is applied
    /// but not written to settings.
    /// </summary>
    private void ApplyTheme(Theme t, bool persist)
    {
        _theme = t;
        BackColor = t.Chrome; ForeColor = t.ChromeText;

        // Dark themes get a renderer driven by ThemedColorTable. Light themes fall back to the
        // stock professional renderer, so BackColor and ForeColor are the only custom values.
        _toolbar.Renderer = t.IsDark
            ? new ToolStripProfessionalRenderer(new ThemedColorTable(t)) { RoundedEdges = false }
            : new ToolStripProfessionalRenderer();
        // The status strip always uses the themed table with StatusBack, even on light themes,
        // unlike the toolbar and menu.
        _statusStrip.Renderer = new ToolStripProfessionalRenderer(new ThemedColorTable(t, t.StatusBack)) { RoundedEdges = false };
        _toolbar.BackColor = t.Chrome; _toolbar.ForeColor = t.ChromeText;
        foreach (ToolStripItem it in _toolbar.Items) it.ForeColor = t.ChromeText;

        _menuStrip.Renderer = t.IsDark
            ? new ToolStripProfessionalRenderer(new ThemedColorTable(t)) { RoundedEdges = false }
            : new ToolStripProfessionalRenderer();
        _menuStrip.BackColor = t.Chrome; _menuStrip.ForeColor = t.ChromeText;
        foreach (ToolStripItem it in _menuStrip.Items) it.ForeColor = t.ChromeText;

        _statusStrip.BackColor = t.StatusBack;
        foreach (ToolStripItem it in _statusStrip.Items) it.ForeColor = t.StatusText;

        // Runs after the status items were recolored with StatusText, so the connection label can
        // set its own connected or disconnected look on top of them.
        SetConnLabelConnected(_client != null);
        _leftPanel.BackColor = t.Chrome;
        _mainSplit.BackColor = t.Border;
        _mainSplit.Panel1.BackColor = t.Chrome;
        _search.BackColor = t.ListBack; _search.ForeColor = t.ListText; _search.BorderStyle = BorderStyle.FixedSingle;
        _objTree.BackColor = t.ListBack; _objTree.ForeColor = t.ListText;
        _connCombo.BackColor = t.ListBack; _connCombo.ForeColor = t.ListText;
        _globalSearch.BackColor = t.ListBack; _globalSearch.ForeColor = t.ListText;
        if (_globalSearch.Parent != null) _globalSearch.Parent.BackColor = t.Chrome;

        _leftSplit.BackColor = t.Border;
        _savedSearch.BackColor = t.ListBack; _savedSearch.ForeColor = t.ListText; _savedSearch.BorderStyle = BorderStyle.FixedSingle;
        _savedList.BackColor = t.ListBack; _savedList.ForeColor = t.ListText;
        _savedHeader.BackColor = t.Chrome; _savedHeader.ForeColor = t.ChromeText;
        _markersList.BackColor = t.ListBack; _markersList.ForeColor = t.ListText;
        _markersHeader.BackColor = t.Chrome; _markersHeader.ForeColor = t.ChromeText;

        _tabs.BackColor = t.Chrome;
        _tabs.Invalidate();
        _assistant.ApplyTheme(t);

        // Only QueryTab and NotebookDebugTab pages are recolored here. Any other page type keeps
        // its previous colors.
        foreach (TabPage p in _tabs.TabPages)
        {
            if (p is QueryTab q) q.ApplyTheme(t);
            else if (p is NotebookDebugTab nb) nb.ApplyTheme(t);
        }

        // The checkmark moves to the menu item whose Tag is a Theme with the same Name. Items
        // without a Theme tag are left alone.
        foreach (ToolStripItem it in _themeButton.DropDownItems)
            if (it is ToolStripMenuItem mi && mi.Tag is Theme th) mi.Checked = th.Name == t.Name;

        UpdateLoginButton();
        // Sends the current status text back through SetStatus with the error flag false, so the
        // label is redrawn under the new theme colors.
        SetStatus(_statusLabel.Text ?? "", false);
        if (persist) { _settings.Theme = t.Name; _settings.Save(); }
    }

    // ===== Layout persistido =====
    private void RestoreWindow()
    {
        // A maximized window returns early, so the saved width and height are not applied.
        // Restoring the window later uses the form's default size.
        if (_settings.WinMaximized) { WindowState = FormWindowState.Maximized; return; }
        // The size is ignored unless both saved dimensions exceed 300. This keeps an unset or zero
        // setting from shrinking the form.
        if (_settings.WinWidth > 300 && _settings.WinHeight > 300) { WindowState = FormWindowState.Normal; Size = new Size(_settings.WinWidth, _settings.WinHeight); }
    }

    private void ApplyLayout()
    {
        // A saved distance of zero or less means none is stored, so the left panel defaults to 260
        // pixels.
        int left = _settings.MainSplitter > 0 ? _settings.MainSplitter : 260;
        int min1 = _mainSplit.Panel1MinSize;
        // This is the largest distance that still leaves Panel2 its minimum. For example, width
        // 800, Panel2MinSize 100 and SplitterWidth 4 give 696, so a saved 900 is clamped to 696.
        int max1 = _mainSplit.Width - _mainSplit.Panel2MinSize - _mainSplit.SplitterWidth;
        // When the form is too narrow for max1 to exceed min1, the distance is not touched. Any
        // exception from the setter is swallowed.
        if (max1 > min1) { try { _mainSplit.SplitterDistance = Math.Clamp(left, min1, max1); } catch { } }
        // The object tree takes 62% of the left column. A height of 500 gives 310. Heights of 120
        // or less are skipped.
        try { if (_leftSplit.Height > 120) _leftSplit.SplitterDistance = (int)(_leftSplit.Height * 0.62); } catch { }
    }

    private void SaveLayout()
    {
        _settings.WinMaximized = WindowState == FormWindowState.Maximized;
        // The size is stored only in Normal state, so the restore size is not overwritten by
        // maximized or minimized dimensions.
        if (WindowState == FormWindowState.Normal) { _settings.WinWidth = Width; _settings.WinHeight = Height; }
        _settings.MainSplitter = _mainSplit.SplitterDistance;
        // SaveTabsState ends with `_settings.Save()`, which also persists the window and splitter
        // values set above.
        SaveTabsState();
    }

    private void SaveTabsState()
    {
        // Only QueryTab pages are captured, so Notebook Debug tabs are not part of the saved
        // state. When RestoreTabs is off, the previous Tabs list stays as is, but settings are
        // still saved.
        if (_settings.RestoreTabs)
            _settings.Tabs = _tabs.TabPages.OfType<QueryTab>().Select(t => new TabState
            {
                Name = t.Text, Sql = t.Editor.Text, Summed = t.SummedColumns.ToList(),
                ColumnOrder = t.ColumnOrder.ToList(),
                CollapsedResults = t.CollapsedResultIndexes.ToList(),
                AnalysisMarkers = t.AnalysisMarkers.Select(marker => new DaldazoSql.Contracts.SqlAnalysisMarker
                {
                    Line = marker.Line,
                    Shortcut = marker.Shortcut,
                    Note = marker.Note,
                }).ToList(),
                ConnKey = t.ConnKey,
            }).ToList();
        // Saves whether or not RestoreTabs is on.
        _settings.Save();
    }

    private void LoadConnections()
    {
        // The combo is cleared first, so MySQL and PostgreSQL entries from earlier loads are also
        // gone before the background loaders refill them.
        _connCombo.Items.Clear();
        try
        {
            // Only DSNs that SybaseDrivers.OnlySybase keeps are listed. A discovery failure is
            // reported in the status bar, and the MySQL and PostgreSQL loads still start.
            foreach (var dsn in SybaseDrivers.OnlySybase(_discovery.Discover()))
            {
                // Skips DSNs whose names match a SampleDsnMarkers entry. See IsSampleDsn.
                if (IsSampleDsn(dsn.Name)) continue;
                _connCombo.Items.Add(new ConnItem { Dsn = dsn });
            }
            SetStatus($"{_connCombo.Items.Count} conexão(ões) Sybase. Buscando dicionários MySQL...", false);
        }
        catch (Exception ex) { SetStatus("Erro ao ler DSNs: " + ex.Message, true); }
        // Both loads are fire-and-forget. Each catches its own exceptions and updates the combo
        // when its list arrives.
        _ = LoadMySqlDatabasesAsync();
        _ = LoadPostgresDatabasesAsync();
    }

    /// <summary>
    /// Matches by case-insensitive substring, so any marker appearing anywhere in the name excludes
    /// the DSN.
    /// </summary>
    private static bool IsSampleDsn(string name)
        => SampleDsnMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Merges aliases from saved SSH/PostgreSQL profiles with hosts from the SSH config into one
    /// sorted, case-insensitively distinct list of menu entries. Each entry carries a label and a
    /// descriptive text.
    /// </summary>
    private static List<SshMenuHost> BuildSshMenuHosts()
    {
        var profileAliases = SshPgProfilesStore.Hosts().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When the SSH config lists an alias more than once, the first entry wins, which keeps
        // ToDictionary from throwing on duplicate keys.
        var configHosts = SshConfig.LoadHosts()
            .GroupBy(h => h.Alias, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToDictionary(h => h.Alias, StringComparer.OrdinalIgnoreCase);

        var aliases = profileAliases.Concat(configHosts.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new List<SshMenuHost>();
        foreach (var alias in aliases)
        {
            bool hasProfiles = profileAliases.Contains(alias);
            configHosts.TryGetValue(alias, out var entry);
            // Aliases without a saved profile get a suffix in the label, marking them for
            // automatic discovery when chosen. For example, config-only "db1" is labeled "db1
            // (detectar PostgreSQL)".
            var detect = hasProfiles ? "" : " (detectar PostgreSQL)";
            var host = entry?.HostName is { Length: > 0 } ? "HostName: " + entry.HostName : "HostName: pelo ssh config";
            var user = entry?.User is { Length: > 0 } ? "User: " + entry.User : "User: pelo ssh config";
            // `entry` is null for profile-only aliases, so these parts fall back to the texts
            // saying the value comes from the SSH config or a default key.
            var key = entry?.HasKey == true ? "chave SSH encontrada/configurada" : "sem IdentityFile explícito; pode usar ssh-agent ou chave padrão";
            var profile = hasProfiles ? "perfil PostgreSQL salvo" : "sem perfil PG salvo; descoberta automática via SSH/Docker";
            result.Add(new SshMenuHost(alias, alias + detect, $"{profile}. {host}. {user}. {key}."));
        }
        return result;
    }

    /// <summary>
    /// Does nothing when MySQL is disabled. In that case MySQL entries already in the combo are
    /// left in place.
    /// </summary>
    private async Task LoadMySqlDatabasesAsync()
    {
        var cfg = MySqlConfigStore.Load();
        if (!cfg.Enabled) return;
        try
        {
            var dbs = await MySqlSession.ListDatabasesAsync(cfg.Host, cfg.Port, cfg.User, cfg.Password, default);
            // Remover conexões MySQL antigas antes de adicionar
            for (int i = _connCombo.Items.Count - 1; i >= 0; i--)
                if (_connCombo.Items[i] is ConnItem ci && ci.Dialect == SqlDialect.MySql)
                    _connCombo.Items.RemoveAt(i);
            // Databases listed in MySqlSystemDbs are filtered out.
            foreach (var db in dbs)
                if (!MySqlSystemDbs.Contains(db))
                    _connCombo.Items.Add(new ConnItem { MySqlDatabase = db });
            // The count covers every combo entry, not only MySQL ones.
            SetStatus($"{_connCombo.Items.Count} conexão(ões). Selecione uma.", false);
        }
        catch (Exception ex) { SetStatus("MySQL inacessível: " + ex.Message, true); }   // sem bancos MySQL na lista
    }

    /// <summary>
    /// Mirrors LoadMySqlDatabasesAsync, but with no system-database filter. Failures are silent
    /// instead of shown in the status bar.
    /// </summary>
    private async Task LoadPostgresDatabasesAsync()
    {
        var cfg = PostgresConfigStore.Load();
        if (!cfg.Enabled) return;
        try
        {
            var dbs = await PostgresSession.ListDatabasesAsync(cfg.Host, cfg.Port, cfg.User, cfg.Password, cfg.Database, default);
            for (int i = _connCombo.Items.Count - 1; i >= 0; i--)
                if (_connCombo.Items[i] is ConnItem ci && ci.Dialect == SqlDialect.Postgres)
                    _connCombo.Items.RemoveAt(i);
            foreach (var db in dbs)
                _connCombo.Items.Add(new ConnItem { PgDatabase = db });
            SetStatus($"{_connCombo.Items.Count} conexão(ões). Selecione uma.", false);
        }
        catch { /* PG inacessível — sem bancos PG na lista */ }
    }

    /// <summary>
    /// The dialog is seeded with the stored config. Only OK saves the result and reloads the MySQL
    /// list.
    /// </summary>
    private void ConfigureMySql()
    {
        using var dlg = new MySqlConfigForm(MySqlConfigStore.Load(), _theme);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            MySqlConfigStore.Save(dlg.Result);
            SetStatus("MySQL configurado. Recarregando bancos...", false);
            _ = LoadMySqlDatabasesAsync();
        }
    }

    /// <summary>
    /// Same flow as ConfigureMySql, for the PostgreSQL config and list.
    /// </summary>
    private void ConfigurePostgres()
    {
        using var dlg = new PostgresConfigForm(PostgresConfigStore.Load(), _theme);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            PostgresConfigStore.Save(dlg.Result);
            SetStatus("PostgreSQL configurado. Recarregando bancos...", false);
            _ = LoadPostgresDatabasesAsync();
        }
    }

    private void OpenChangelog()
    {
        // The trailing slash is trimmed so appending "/changelog.html" does not produce a double
        // slash. A blank setting uses DefaultServerUrl.
        var baseUrl = string.IsNullOrWhiteSpace(_settings.ServerUrl) ? DefaultServerUrl : _settings.ServerUrl.TrimEnd('/');
        var url = baseUrl + "/changelog.html";
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser instead of being
            // run as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            SetStatus("Changelog aberto no navegador.", false);
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível abrir o changelog: " + ex.Message, true);
        }
    }

    private void OpenLogAnalyzer()
    {
        // Lookup order: automatic discovery first, then the saved DbtranPath if that file still
        // exists, then a file prompt.
        var exe = Dbtran.Find();
        if (exe is null && !string.IsNullOrEmpty(_settings.DbtranPath) && File.Exists(_settings.DbtranPath))
            exe = _settings.DbtranPath;
        if (exe is null)
        {
            // não encontrado automaticamente: pede o local ao usuário e guarda o caminho
            using var dlg = new OpenFileDialog
            {
                Title = "Localize o dbtran.exe (vem com a instalação do SQL Anywhere)",
                Filter = "dbtran.exe|dbtran.exe|Executável (*.exe)|*.exe",
            };
            // Canceling the prompt exits without opening the analyzer. A chosen path is saved and
            // used first on later calls when discovery fails.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            exe = dlg.FileName;
            _settings.DbtranPath = exe;
            _settings.Save();
        }
        using var f = new LogAnalyzerForm(exe, _theme);
        f.ShowDialog(this);
    }

    /// <summary>
    /// Resolves the PostgreSQL endpoints for an SSH alias from saved profiles or discovery, opens
    /// one multi-port tunnel, and adds every reachable user database as a combo entry tied to that
    /// alias.
    /// </summary>
    private async Task ConnectSshHostAsync(string sshAlias)
    {
        var profiles = SshPgProfilesStore.Load()
            .Where(p => p.SshAlias.Equals(sshAlias, StringComparison.OrdinalIgnoreCase))
            .ToList();

        bool discovered = false;
        // With no saved profile, discovery runs before BeginBackgroundLoad, so an empty result
        // returns early without needing a matching EndBackgroundLoad.
        if (profiles.Count == 0)
        {
            SetStatus($"SSH '{sshAlias}': localizando PostgreSQL remoto/Docker...", false);

            // Não dispara o loading pesado aqui, para a aba Salvos continuar aparecendo e, no
            // Alto Contraste, não ser engolida pelo overlay modal. A busca remota pode levar alguns
            // segundos em hosts corporativos.
            profiles = await DiscoverSshProfilesAsync(sshAlias);
            discovered = true;
            if (profiles.Count == 0)
            {
                SetStatus($"SSH '{sshAlias}': nenhum PostgreSQL encontrado ou credenciais inválidas.", true);
                MessageBox.Show(this,
                    "Não encontrei PostgreSQL acessível por esse SSH.\n\n" +
                    "Verifique se o SSH funciona em modo BatchMode, se o usuário tem acesso ao docker/ss/netstat, " +
                    "e se Config → Configurar PostgreSQL contém usuário/senha válidos para listar os bancos.",
                    "PostgreSQL via SSH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        BeginBackgroundLoad();
        SetStatus(discovered
            ? $"Abrindo túnel SSH '{sshAlias}' com {profiles.Count} PostgreSQL detectado(s)..."
            : $"Abrindo túnel SSH '{sshAlias}' em segundo plano...", false);
        try
        {
            // Fecha túnel anterior para esse host se existir
            if (_sshTunnels.TryGetValue(sshAlias, out var old))
            {
                // Only one tunnel is kept per alias. The previous one is disposed before its ports
                // are replaced.
                old.Dispose();
                _sshTunnels.Remove(sshAlias);
            }

            // Abre um túnel PARALELO ao seu `ssh -L`: várias portas locais efêmeras apontando
            // para o PG remoto alcançável por esse host, sem mexer na sua sessão.
            var targets = profiles.Select(p => (p.PgHost, p.PgPort)).Distinct().ToList();
            var tunnel = await SshTunnel.OpenMultiAsync(sshAlias, targets);
            _sshTunnels[sshAlias] = tunnel;

            // Remove entradas antigas desse alias do combo
            for (int i = _connCombo.Items.Count - 1; i >= 0; i--)
                if (_connCombo.Items[i] is ConnItem ci && ci.SshAlias == sshAlias)
                    _connCombo.Items.RemoveAt(i);

            int added = 0;
            foreach (var p in profiles)
            {
                int localPort = tunnel.LocalPortFor(p.PgHost, p.PgPort);
                try
                {
                    var dbs = await PostgresSession.ListDatabasesAsync(
                        "127.0.0.1", localPort, p.PgUser, p.PgPassword, p.DefaultDb);
                    foreach (var db in dbs)
                    {
                        // Skips the "postgres" database and any database whose name starts with
                        // "template".
                        if (db == "postgres" || db.StartsWith("template", StringComparison.OrdinalIgnoreCase))
                            continue;
                        _connCombo.Items.Add(new ConnItem
                        {
                            PgDatabase = db,
                            SshAlias   = sshAlias,
                            PgHost     = p.PgHost,
                            PgPort     = p.PgPort,
                            PgUser     = p.PgUser,
                            PgPassword = p.PgPassword,
                        });
                        added++;
                    }
                    // Atualiza a status bar progressivamente — UI fica responsiva mesmo em hosts lentos.
                    SetStatus($"SSH '{sshAlias}': {added} banco(s) prontos — já pode selecionar enquanto carrega o resto...", false);
                }
                catch { /* PG inacessível via esse host — continua com os outros */ }
            }

            // Errors from a single profile's listing are swallowed, so `added` counts only the
            // databases that were actually listed.
            SetStatus($"{added} banco(s) PostgreSQL de '{sshAlias}' disponíveis. Selecione na lista de conexões.", false);
        }
        catch (Exception ex)
        {
            // On failure, whatever tunnel is stored for the alias is disposed, including one just
            // opened by this call.
            if (_sshTunnels.TryGetValue(sshAlias, out var tunnel))
            {
                tunnel.Dispose();
                _sshTunnels.Remove(sshAlias);
            }
            SetStatus($"Erro SSH/PG: {ex.Message}", true);
            MessageBox.Show(this, ex.Message, "PostgreSQL via SSH",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { EndBackgroundLoad(); }
    }

    /// <summary>
    /// Turns discovered endpoints into profiles using the PostgreSQL config credentials. A blank
    /// user or database defaults to "postgres". The password is copied as-is.
    /// </summary>
    private async Task<List<SshPgProfile>> DiscoverSshProfilesAsync(string sshAlias)
    {
        var pg = PostgresConfigStore.Load();
        var user = string.IsNullOrWhiteSpace(pg.User) ? "postgres" : pg.User;
        var defaultDb = string.IsNullOrWhiteSpace(pg.Database) ? "postgres" : pg.Database;
        var discovered = await SshPostgresDiscovery.DiscoverAsync(sshAlias);
        return discovered.Select(e => new SshPgProfile
        {
            SshAlias = sshAlias,
            Label = e.Label,
            PgHost = e.Host,
            PgPort = e.Port,
            PgUser = user,
            PgPassword = pg.Password,
            DefaultDb = defaultDb,
        }).ToList();
    }

    private void OpenAssistant()
    {
        // Toggles the assistant panel.
        _rightSplit.Panel2Collapsed = !_rightSplit.Panel2Collapsed;
        if (!_rightSplit.Panel2Collapsed)
        {
            // When the panel is shown on a split wider than 660, it gets 400 pixels. A width of
            // 1000 puts the splitter at 600. Errors from the splitter setters are ignored.
            try { if (_rightSplit.Width > 660) { _rightSplit.Panel2MinSize = 280; _rightSplit.SplitterDistance = _rightSplit.Width - 400; } } catch { }
            _assistant.FocusInput();
        }
    }

    private void InsertSqlIntoEditor(string sql)
    {
        // With no active query tab, a new one receives the SQL.
        var tab = Active ?? AddQueryTab();
        // The snapshot is taken before SelectedText replaces the current selection, or inserts at
        // the caret when nothing is selected.
        tab.SnapshotEditor();
        tab.Editor.SelectedText = sql;
        tab.Editor.Focus();
    }

    private void CreateNotebookDebugFromActiveEditor()
    {
        var tab = Active;
        if (tab is null)
        {
            SetStatus("Abra uma aba SQL com a procedure para criar o Notebook Debug.", true);
            return;
        }

        // The selected text is preferred over the whole editor. Mojibake repair runs before the
        // emptiness check.
        var source = !string.IsNullOrWhiteSpace(tab.Editor.SelectedText) ? tab.Editor.SelectedText : tab.Editor.Text;
        source = TextEncodingRepair.RepairMojibake(source);
        if (string.IsNullOrWhiteSpace(source))
        {
            SetStatus("Nada para transformar em Notebook Debug.", false);
            return;
        }

        // The tab title is passed with the source to the parser.
        var document = AlviFen.Core.Debugging.SqlProcedureStepParser.Parse(source, tab.Text);
        AddNotebookDebugTab(document, tab);
    }

    private async Task CreateNotebookDebugFromObjectAsync(NodeTag tag)
    {
        // Returns silently when there is no client, a busy operation is running, or the tag lacks
        // an object or kind.
        if (_client is null || _busy || tag.Obj is null || tag.Kind is null) return;
        SetBusy(true);
        SetStatus($"Carregando definição de {tag.Obj.Name} para Notebook Debug...", false);
        try
        {
            var msg = await _client.GetDefinitionAsync(tag.Kind, tag.Obj.Schema, tag.Obj.Name);
            // A null definition is reported with the server's error text. The finally block still
            // clears the busy state.
            if (msg.Definition is null)
            {
                SetStatus("Não obtive a definição: " + msg.Error, true);
                return;
            }
            var repaired = TextEncodingRepair.RepairMojibake(msg.Definition);
            // Blocks are spaced, then line feeds become CRLF before the text fills a new query
            // tab. That tab becomes the notebook's source.
            var spaced = SqlBlockSpacer.SpaceBlocks(repaired).Replace("\n", "\r\n");
            var tab = AddQueryTab(tag.Obj.Name, spaced);
            var document = AlviFen.Core.Debugging.SqlProcedureStepParser.Parse(spaced, tag.Obj.Qualified);
            AddNotebookDebugTab(document, tab);
            SetStatus($"Notebook Debug criado para {tag.Obj.Name}.", false);
        }
        catch (Exception ex) { SetStatus("Erro: " + ex.Message, true); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Returns null and adds no tab when parsing found no steps. Otherwise the new tab is selected
    /// and returned.
    /// </summary>
    private NotebookDebugTab? AddNotebookDebugTab(AlviFen.Core.Debugging.DebugNotebookDocument document, QueryTab source)
    {
        if (document.Steps.Count == 0)
        {
            SetStatus("O Notebook Debug não encontrou etapas executáveis no SQL informado.", true);
            return null;
        }
        var tab = new NotebookDebugTab(document, source, _theme);
        tab.ExecuteStepRequested += ExecuteNotebookStepAsync;
        // Opens a step's SQL in a new query tab titled with a two-digit step id. Step 3 titled
        // "Init" becomes "03 Init".
        tab.OpenStepSqlRequested += (_, step) => AddQueryTab($"{step.StepId:00} {step.Title}", step.SqlText);
        _tabs.TabPages.Add(tab);
        _tabs.SelectedTab = tab;
        SetStatus($"Notebook Debug criado com {document.Steps.Count} etapa(s).", false);
        return tab;
    }

}
