/*
 * Main window of a SQL client: it keeps a set of query tabs, the object lists of the current
 * connection, and a per-table column cache that feeds editor autocomplete. The constructor reads
 * settings, builds the layout, loads connections, restores saved tabs and starts an autosave
 * timer. Showing the form then applies layout and theme, connects, and starts the update check and
 * server session without awaiting them. Every tab close goes through CloseTabSet, which first
 * moves the selection to the nearest surviving tab. Autocomplete reads columns only from the
 * cache, while RequestColumns fills it in the background with at most one fetch per table at a
 * time.
 */
using System.Windows.Forms;
using System.Linq;
using AlviFen.Core.Connections;
using AlviFen.Core.Ipc;
using AlviFen.Core.Backend;

namespace AlviFen.App;

/// <summary>
/// Janela principal: arvore de objetos, abas de editor e barra de status.
/// Conexao auto-detectada a partir dos DSNs da maquina.
/// </summary>
public sealed partial class MainForm : Form
{
    private const int MaxRows = 10000;
    private MenuStrip _menuStrip = null!;
    private ToolStrip _toolbar = null!;
    private readonly ToolStripButton _runButton = new();
    private readonly ToolStripButton _cancelButton = new();
    private StatusStrip _statusStrip = null!;
    private readonly ToolStripStatusLabel _statusLabel = new();
    private readonly ToolStripStatusLabel _rowsLabel = new();
    private readonly ToolStripStatusLabel _connLabel = new();
    private readonly ToolStripStatusLabel _versionLabel = new();
    private EditorSearchForm? _editorSearch;
    private readonly ToolStripProgressBar _progress = new()
    {
        Visible = false, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, AutoSize = false, Width = 220
    };
    private Panel _leftPanel = null!;
    private readonly ToolStripComboBox _connCombo = new();
    private readonly TextBox _search = new();
    private readonly TreeView _objTree = new();
    private readonly SavedQueriesStore _saved = new();
    private readonly ClientProfilesStore _clients = new();
    private readonly ToolStripComboBox _clientCombo = new()
    {
        AutoSize = false, Width = 190,
        ToolTipText = "Pesquisar/selecionar o cliente para restaurar"
    };
    private readonly ToolStripSplitButton _restoreClientButton = new("Restaurar base")
    {
        ToolTipText = "Restaurar: usa a base local mais recente; a seta força buscar na rede"
    };
    private readonly TextBox _savedSearch = new();
    private readonly ListBox _savedList = new();
    private readonly ListBox _markersList = new();
    private readonly TabControl _tabs = new();
    private readonly TextBox _globalSearch = new();
    private SplitContainer _mainSplit = null!;
    private SplitContainer _leftSplit = null!;
    private SplitContainer _rightSplit = null!;
    private Label _savedHeader = null!;
    private Panel _markersPanel = null!;
    private Label _markersHeader = null!;
    private AssistantPanel? _assistant;
    private List<AiAgentInfo> _aiAgents = new();
    private ToolStripMenuItem _themeButton = null!;
    private readonly HashSet<string> _acPending = new(StringComparer.OrdinalIgnoreCase); // tabelas com coluna em busca (autocomplete)
    private Theme _theme = Theme.Dark;
    /// <summary>
    /// Counter for default "SQL n" names; it only advances when AddQueryTab gets no name, and never
    /// goes back when tabs close.
    /// </summary>
    private int _tabSeq;
    private int _dragTab = -1;
    private int _bgLoads;
    private Updater.VersionInfo? _pendingUpdate;
    private Updater.PreparedUpdate? _downloadedUpdate;
    private Task? _updateDownloadTask;
    private readonly ConnectionDiscoveryService _discovery = new(new RegistryReader());
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly HistoryStore _history = new();
    private const string DefaultServerUrl = "https://sql.studio.example";
    private readonly ToolStripButton _loginButton = new();
    private readonly ServerClient _server;
    private readonly System.Windows.Forms.Timer _sessionTimer = new() { Interval = 90000 };
    private readonly System.Windows.Forms.Timer _autosaveTimer = new() { Interval = 15000 };
    private bool _tabsDirty;
    /// <summary>
    /// Object lists keyed by category ("tables", "views", "systables", "procedures", "functions");
    /// the keys use the default case-sensitive comparer, and a missing category just yields nothing
    /// to the lookups.
    /// </summary>
    private readonly Dictionary<string, List<DbObject>> _objects = new();
    /// <summary>
    /// Column names per table, keyed case-insensitively so "Orders" and "orders" share one entry;
    /// only GetAutocompleteColumnsAsync writes it.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _colCache = new(StringComparer.OrdinalIgnoreCase);
    private string? _serverName;
    private string? _sysDictionary;
    private string? _sysService;
    private string? _sysDirectory;
    private string? _localIp;
    private IDbSession? _client;
    private DsnInfo? _connectedDsn;
    private ConnItem? _connItem;
    /// <summary>
    /// Tunnels are disposed and the dictionary cleared when the form closes.
    /// </summary>
    private readonly Dictionary<string, SshTunnel> _sshTunnels = new();
    private string? _connName;
    private string? _connPlatform;
    private bool _busy;
    private bool _globalSearchOpening;
    private int _sidebarWidthBeforeSearch = -1;

    public MainForm()
    {
        // A null, empty or whitespace ServerUrl setting falls back to DefaultServerUrl.
        _server = new(string.IsNullOrWhiteSpace(_settings.ServerUrl) ? DefaultServerUrl : _settings.ServerUrl);
        Text = "AlviFen";
        var appIcon = LoadAppIcon();
        if (appIcon is not null)
            Icon = appIcon;
        Width = 1280;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        Load += (_, _) => RestoreWindow();
        // Layout and theme are applied before connecting; the update check and server session
        // start afterwards and are not awaited, so a slow check does not hold up the handler.
        Shown += async (_, _) =>
        {
            ApplyLayout();
            ApplyTheme(_theme, persist: false);
            await AutoConnectAsync();
            CheckForUpdateAsync();   // fire-and-forget; não atrasa a UI
            StartServerSessionAsync();
        };
        FormClosing += async (_, _) => { SaveLayout(); foreach (var t in _sshTunnels.Values) t.Dispose(); _sshTunnels.Clear(); await DisconnectAsync(); };   // túneis antes do await: depois dele o laço de mensagens pode já ter acabado

        // _theme is set before BuildLayout and before RestoreTabs, whose AddQueryTab calls pass it
        // to each new QueryTab.
        _theme = Theme.ByName(_settings.Theme);
        BuildLayout();
        LoadConnections();
        RestoreTabs();

        // Writes only when _tabsDirty is set and then clears it, so idle 15-second ticks write
        // nothing.
        _autosaveTimer.Tick += (_, _) => { if (_tabsDirty) { SaveTabsState(); _tabsDirty = false; } };
        _autosaveTimer.Start();
    }

    private static Icon? LoadAppIcon()
    {
        // A missing resource gives a null stream, and the constructor then keeps the form's
        // default icon.
        using var s = typeof(MainForm).Assembly.GetManifestResourceStream("AlviFen.App.Assets.app.ico");
        if (s is null) return null;
        using var icon = new Icon(s);
        // The clone is returned because the stream and the local icon are both disposed when the
        // method returns.
        return (Icon)icon.Clone();
    }

    /// <summary>
    /// Null when no page is selected or the selected page is not a QueryTab.
    /// </summary>
    private QueryTab? Active => _tabs.SelectedTab as QueryTab;

    private QueryTab AddQueryTab(
        string? name = null, 
        string? sql = null, 
        IEnumerable<string>? summed = null, 
        IEnumerable<string>? order = null, 
        string? connKey = null, 
        IEnumerable<int>? collapsedResults = null,
        IEnumerable<SqlAnalysisMarker>? analysisMarkers = null)
    {
        // The tab receives callbacks into this form: the table list, the cache-only column lookup,
        // the background column request, status output and grid edits.
        var tab = new QueryTab(
            UniqueTabName(name ?? $"SQL {++_tabSeq}"),
            _theme,
            AutocompleteTables,
            table => AutocompleteColumns(table),
            RequestColumns,
            SetStatus,
            (t, sql) => ExecuteGridModifyAsync(t, sql));
        if (!string.IsNullOrEmpty(sql)) tab.Editor.Text = sql;
        // Layout is applied only when at least one of the three layout values was supplied.
        if (summed is not null || order is not null || collapsedResults is not null) tab.SetTabLayout(summed, order, collapsedResults);
        if (analysisMarkers is not null) tab.SetAnalysisMarkers(analysisMarkers);
        tab.ConnKey = connKey;
        tab.Editor.TextChanged += OnEditorTextChanged;
        tab.AnalysisLayoutChanged += OnAnalysisLayoutChanged;
        tab.AnalysisMarkersChanged += OnAnalysisMarkersChanged;
        tab.Editor.KeyUp += (s, e) =>
        {
            // Shift+2 always opens the mention list; plain 2 opens it only when the cursor is
            // already inside a mention fragment.
            if (e.KeyCode == Keys.D2 && ((Control.ModifierKeys & Keys.Shift) == Keys.Shift || MentionFragmentAtCursor(tab) is not null))
            {
                var frag = MentionFragmentAtCursor(tab);
                // With no fragment every mentionable object is offered; otherwise the candidates
                // are narrowed by the fragment text.
                tab.ShowMentionNames(frag is null
                    ? AutocompleteMentionObjects()
                    : MentionCandidates(AutocompleteMentionObjects(), frag.Value.Fragment));
            }
        };
        AttachEditorContextMenu(tab);
        // Tables and views go in as one name set and functions as another.
        tab.SetSyntaxNames(
            LocalObjectNames("tables", "views"),
            LocalObjectNames("functions"));
        _tabs.TabPages.Add(tab);
        _tabs.SelectedTab = tab;
        RefreshAnalysisMarkers();
        tab.Editor.Focus();
        return tab;

        // Lazy iterator: categories not yet present in _objects are skipped, so before any objects
        // are loaded it yields no names.
        IEnumerable<string> LocalObjectNames(params string[] categories)
        {
            foreach (var cat in categories)
                if (_objects.TryGetValue(cat, out var objects))
                    foreach (var obj in objects) yield return obj.Name;
        }
    }

    /// <summary>Restaura as abas salvas (sem conteúdo executado). Sem abas salvas → uma aba em branco.</summary>
    private void RestoreTabs()
    {
        // Restores only when the setting is on and at least one tab was saved; otherwise a single
        // blank tab is created.
        if (_settings.RestoreTabs && _settings.Tabs is { Count: > 0 })
        {
            // Saved markers are copied into new SqlAnalysisMarker objects rather than handed over
            // as stored.
            foreach (var t in _settings.Tabs) AddQueryTab(t.Name, t.Sql, t.Summed, t.ColumnOrder, t.ConnKey, t.CollapsedResults, t.AnalysisMarkers?.Select(m => new SqlAnalysisMarker { Line = m.Line, Shortcut = m.Shortcut, Note = m.Note }));
            if (_tabs.TabPages.Count > 0) _tabs.SelectedIndex = 0;
        }
        else AddQueryTab();
    }

    /// <summary>
    /// Closes the active tab without asking for confirmation.
    /// </summary>
    private void CloseActiveTab() => CloseTabAt(_tabs.SelectedIndex, false);

    private void CloseTabAt(int index, bool confirm)
    {
        // The count check comes before the index check, so with one tab the message is shown even
        // for an invalid index; CloseAllTabs avoids this guard by calling CloseTabSet directly.
        if (_tabs.TabPages.Count <= 1) { SetStatus("Pelo menos uma aba precisa ficar aberta.", false); return; }
        if (index < 0 || index >= _tabs.TabPages.Count) return;

        var page = _tabs.TabPages[index];
        if (confirm &&
            MessageBox.Show(this, "Fechar a aba \"" + page.Text + "\"?", "Confirmar fechamento da aba",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        CloseTabSet([page]);
    }

    private void CloseTabsExcept(TabPage keep) => CloseTabSet(_tabs.TabPages.Cast<TabPage>().Where(t => !ReferenceEquals(t, keep)));

    private void CloseTabsToRight(TabPage anchor)
    {
        var idx = _tabs.TabPages.IndexOf(anchor);
        // The index-based Where reads TabPages lazily; CloseTabSet materializes it before removing
        // anything, so positions are taken from the unchanged tab order.
        if (idx >= 0) CloseTabSet(_tabs.TabPages.Cast<TabPage>().Where((_, j) => j > idx));
    }

    private void CloseTabsToLeft(TabPage anchor)
    {
        var idx = _tabs.TabPages.IndexOf(anchor);
        if (idx >= 0) CloseTabSet(_tabs.TabPages.Cast<TabPage>().Where((_, j) => j < idx));
    }

    private void CloseAllTabs()
    {
        CloseTabSet(_tabs.TabPages.Cast<TabPage>());
        // CloseTabSet normally adds a fresh tab itself when every tab is closing; this check
        // covers the case with no selected tab, where that fallback does not run and the count
        // reaches zero.
        if (_tabs.TabPages.Count == 0) AddQueryTab();
    }

    private void CloseTabSet(IEnumerable<TabPage> tabs)
    {
        // Materialized first because callers pass queries over TabPages. The nearest-survivor
        // choice below uses indexes from before removal: with index 3 selected and survivors at 1
        // and 5, both are at distance 2 and the stable OrderBy keeps 1.
        var closing = tabs.ToList();
        // Mono: remover a aba selecionada quebra a seleção; antes, seleciona a vizinha mais próxima que fica (ou uma nova).
        if (closing.Contains(_tabs.SelectedTab))
            _tabs.SelectedTab = _tabs.TabPages.Cast<TabPage>().Except(closing).OrderBy(t => Math.Abs(_tabs.TabPages.IndexOf(t) - _tabs.SelectedIndex)).FirstOrDefault() ?? AddQueryTab();
        foreach (var p in closing)
        {
            // Each page is removed from the control before it is disposed.
            _tabs.TabPages.Remove(p);
            p.Dispose();
        }
        // Marker lists are rebuilt after the closed tabs are gone.
        RefreshAnalysisMarkers();
    }

    private int TabIndexAt(Point p)
    {
        // Hit test over the tab headers; returns -1 when the point lies on no tab.
        for (var i = 0; i < _tabs.TabPages.Count; i++)
            if (_tabs.GetTabRect(i).Contains(p)) return i;
        return -1;
    }

    private string UniqueTabName(string baseName)
    {
        // The comparison ignores case, so "sql 1" blocks "SQL 1". With "SQL 1" and "SQL 1 (2)"
        // taken, "SQL 1" becomes "SQL 1 (3)".
        var names = _tabs.TabPages.Cast<TabPage>().Select(t => t.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(baseName)) return baseName;
        var n = 2;
        while (true)
        {
            var c = $"{baseName} ({n})";
            if (!names.Contains(c)) return c;
            n++;
        }
    }

    /// <summary>Move a aba de <paramref name="from"/> para a posição <paramref name="to"/> e a mantém selecionada.</summary>
    private void MoveTab(int from, int to)
    {
        // Out-of-range or equal indexes leave the tabs unchanged.
        if (from < 0 || to < 0 || from == to || from >= _tabs.TabPages.Count || to >= _tabs.TabPages.Count) return;
        var page = _tabs.TabPages[from];
        var shown = _tabs.SelectedTab = _tabs.TabPages[to];   // Mono: a aba removida não pode ser a selecionada
        _tabs.TabPages.RemoveAt(from);
        _tabs.TabPages.Insert(to, page);
        _tabs.SelectedTab = shown;   // Mono: o Insert não acompanha o índice selecionado
        // The method ends with the moved page selected at its new position.
        _tabs.SelectedTab = page;
    }

    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _tabs.TabPages.Count) return;
        var g = e.Graphics;
        var rect = _tabs.GetTabRect(e.Index);
        var selected = e.Index == _tabs.SelectedIndex;

        // Owner-drawn header: the whole rect is filled with chrome, then a pill inset 1px left,
        // 2px top and 4px right is drawn on top.
        using (var chrome = new SolidBrush(_theme.Chrome)) g.FillRectangle(chrome, rect);
        // pílula
        var pill = Rectangle.FromLTRB(rect.Left + 1, rect.Top + 2, rect.Right - 4, rect.Bottom);
        // Unselected pills are shifted 14 levels lighter on dark themes and 14 darker on light
        // ones; the selected pill takes the editor background plus a 2px accent strip along its
        // top.
        using (var back = new SolidBrush(selected ? _theme.EditorBack : Shift(_theme.Chrome, _theme.IsDark ? +14 : -14))) g.FillRectangle(back, pill);
        if (selected)
        {
            using var accent = new SolidBrush(_theme.StatusBack);
            g.FillRectangle(accent, new Rectangle(pill.Left, pill.Top, pill.Width, 2));
        }
        using (var pen = new Pen(_theme.Border)) g.DrawRectangle(pen, new Rectangle(pill.Left, pill.Top, pill.Width - 1, pill.Height - 1));

        var closeRect = TabCloseRect(e.Index);
        // The text stops 2px before the close box, and Math.Max keeps a very narrow tab at zero
        // text width instead of a negative one.
        var textRect = Rectangle.FromLTRB(pill.Left, pill.Top, Math.Max(pill.Left, closeRect.Left - 2), pill.Bottom);
        var fore = selected ? _theme.ChromeText : _theme.ListText;
        TextRenderer.DrawText(g, _tabs.TabPages[e.Index].Text, _tabs.Font, textRect, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // fechar: na aba selecionada o "x" é vermelho (convenção); nas demais segue a cor do texto da aba
        TextRenderer.DrawText(g, "x", _tabs.Font, closeRect, selected ? Color.FromArgb(255, 145, 125) : _theme.ListText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    private Rectangle TabCloseRect(int index)
    {
        // This must stay in step with DrawTab's pill geometry, or clicks would miss the drawn "x".
        // Example: a tab from x=100 to 200 with top 0 gives pill right 196, so the box spans x
        // 176–190 and y 9–23.
        var r = _tabs.GetTabRect(index);
        var pill = Rectangle.FromLTRB(r.Left + 1, r.Top + 2, r.Right - 4, r.Bottom);
        return new Rectangle(pill.Right - 20, pill.Top + 7, 14, 14);
    }

    private static Color Shift(Color c, int d)
    {
        static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
        // Each channel is moved by d and clamped to 0–255, and the result is opaque. Example:
        // (250,250,250) shifted by +14 becomes (255,255,255).
        return Color.FromArgb(Clamp(c.R + d), Clamp(c.G + d), Clamp(c.B + d));
    }

    private void RenameActiveTab()
    {
        if (Active is not { } tab) return;
        var input = PromptText("Renomear aba", tab.Text);
        // Cancel, empty or whitespace input keeps the old name. The new name is trimmed but not
        // passed through UniqueTabName.
        if (!string.IsNullOrWhiteSpace(input)) tab.Text = input.Trim();
    }

    private static string? PromptText(string title, string initial)
    {
        using var dlg = new Form { Text = title, Width = 360, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
        var box = new TextBox { Text = initial, Left = 12, Top = 18, Width = 320 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 168, Top = 60, Width = 80 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 252, Top = 60, Width = 80 };
        dlg.Controls.AddRange(new Control[] { box, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        box.SelectAll();
        // Enter triggers OK through AcceptButton and Esc triggers Cancel; only OK returns the
        // text, anything else returns null. The text box and buttons are disposed together with
        // the dialog.
        return dlg.ShowDialog() == DialogResult.OK ? box.Text : null;
    }

    /// <summary>Busca colunas de uma tabela em segundo plano e as cacheia (so na primeira vez).</summary>
    private async void RequestColumns(string table)
    {
        // The set ignores case, so overlapping requests for "Orders" and "orders" produce one
        // fetch. The finally block clears the entry so a failed fetch can be retried.
        if (!_acPending.Add(table)) return; // já buscando
        // The method is async void, so exceptions are caught here instead of escaping to the
        // caller.
        try { await GetAutocompleteColumnsAsync(table); }
        catch { /* autocomplete falha silenciosa */ }
        finally { _acPending.Remove(table); }
    }

    /// <summary>Nomes de tabelas/views (+ tabelas do sistema) usados no autocomplete do editor.</summary>
    private IReadOnlyList<string> AutocompleteTables()
    {
        // Order is tables, views, then system tables; duplicate names are kept.
        var list = new List<string>();
        if (_objects.TryGetValue("tables", out var t)) list.AddRange(t.Select(o => o.Name));
        if (_objects.TryGetValue("views", out var v)) list.AddRange(v.Select(o => o.Name));
        if (_objects.TryGetValue("systables", out var sys)) list.AddRange(sys.Select(o => o.Name));
        return list;
    }

    private IReadOnlyList<string> AutocompleteMentionObjects()
    {
        var list = new List<string>();
        // Mentions cover procedures and functions but not system tables, unlike
        // AutocompleteTables.
        foreach (var cat in new[] { "tables", "views", "procedures", "functions" })
            if (_objects.TryGetValue(cat, out var objects)) list.AddRange(objects.Select(o => o.Name));
        return list;
    }

    /// <summary>Colunas de uma tabela, se ja estiverem em cache. Nunca dispara busca.</summary> 
    private IReadOnlyList<string>? AutocompleteColumns(string tableName)
        => _client is not null && _colCache.TryGetValue(tableName, out var cols) ? cols : null;

    /// <summary>Colunas (assinc, cacheado) da tabela ou view, pra sugestoes no editor.</summary>
    private async Task<IReadOnlyList<string>?> GetAutocompleteColumnsAsync(string tableName)
    {
        // Null when there is no client or the name is not among the known objects; neither case is
        // cached.
        if (_client is null) return null;
        if (_colCache.TryGetValue(tableName, out var cached)) return cached;
        var db = FindObject(tableName);
        if (db is null) return null;
        var res = await _client.ListColumnsAsync(db.Schema, db.Name);
        // A null Columns result is cached as an empty list, so that table is not fetched again.
        var columns = (res.Columns ?? new List<ColumnInfo>()).Select(c => c.Name).ToList();
        _colCache[tableName] = columns;
        return columns;
    }

    private DbObject? FindObject(string name)
    {
        // The first case-insensitive match wins in the order tables, views, system tables, so a
        // table hides a view of the same name.
        foreach (var cat in new[] { "tables", "views", "systables" })
            if (_objects.TryGetValue(cat, out var list))
            {
                var o = list.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (o is not null) return o;
            }
        return null;
    }
}
