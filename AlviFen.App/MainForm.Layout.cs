/*
 * Builds the main window and wires up the controls that do not belong to one feature. The menu,
 * toolbar and status bar are created first. Then come the left panel (object search and tree,
 * saved queries, analysis markers) and the right side (editor tabs plus a collapsed AI assistant),
 * nested in three SplitContainers whose dock order sets their placement. Also here: tab close,
 * drag-reorder and context menu; @mention helpers; the editor context menu; a command palette and
 * an object picker, both built on the generic PickFromList dialog; the assistant's context text;
 * and client backup restore. Several handlers only set _tabsDirty to mark tab state as changed.
 */
using System.IO;
using System.Linq;
using System.Text;
using FastColoredTextBoxNS;
using AlviFen.Core.Backend;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

public sealed partial class MainForm : Form
{
    // ===== Montagem da janela =====

    /// <summary>Menu, barra de ferramentas, barra de status, painel esquerdo (objetos, salvos, marcadores) e abas + assistente.</summary>
    private void BuildLayout()
    {
        // Layout is suspended while the controls are added and performed once by
        // ResumeLayout(true) at the end.
        SuspendLayout();
        Font = new Font("Segoe UI", 9f);

        // These three create _menuStrip, _toolbar and _statusStrip, which are added to Controls
        // further down.
        BuildMenu();
        BuildToolbar();
        BuildStatusBar();

        // ----- painel esquerdo: busca + árvore de objetos / consultas salvas + marcadores -----
        _search.Dock = DockStyle.Top;
        // Every keystroke rebuilds the object tree with the new filter.
        _search.TextChanged += (_, _) => FilterObjectTree(_search.Text);
        _objTree.Dock = DockStyle.Fill;
        _objTree.BorderStyle = BorderStyle.None;
        InitObjectTree();

        _savedHeader = new Label { Text = "  Consultas salvas", Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
        _savedSearch.Dock = DockStyle.Top;
        _savedSearch.TextChanged += (_, _) => RefreshSavedList();
        _savedList.Dock = DockStyle.Fill;
        _savedList.BorderStyle = BorderStyle.None;
        // With IntegralHeight off, the list fills its docked area exactly instead of snapping to
        // whole rows.
        _savedList.IntegralHeight = false;
        _savedList.DoubleClick += (_, _) => OpenSelectedSavedQuery();
        _savedList.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { OpenSelectedSavedQuery(); e.Handled = true; } };
        _savedList.MouseDown += OnSavedListMouseDown;

        _markersHeader = new Label { Text = "  Marcadores (0)", Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
        _markersList.Dock = DockStyle.Fill;
        _markersList.BorderStyle = BorderStyle.None;
        _markersList.IntegralHeight = false;
        _markersList.DoubleClick += (_, _) => OpenSelectedAnalysisMarker();
        _markersList.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { OpenSelectedAnalysisMarker(); e.Handled = true; } };
        // The markers panel starts hidden.
        _markersPanel = new Panel { Dock = DockStyle.Bottom, Height = 150, Visible = false };
        _markersPanel.Controls.Add(_markersList);
        // The list goes in before its header, so the header docks at the top and the list fills
        // what is left.
        _markersPanel.Controls.Add(_markersHeader);

        _leftSplit = new SplitContainer { Width = 260, Height = 600, Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 4 };
        _leftSplit.Panel1.Controls.Add(_objTree);
        // Add order sets the docking: the header, added last, sits at the very top; the search box
        // sits below it; the markers panel sits at the bottom; the saved list, added first, fills
        // the middle.
        _leftSplit.Panel2.Controls.Add(_savedList);
        _leftSplit.Panel2.Controls.Add(_markersPanel);
        _leftSplit.Panel2.Controls.Add(_savedSearch);
        _leftSplit.Panel2.Controls.Add(_savedHeader);

        _leftPanel = new Panel { Dock = DockStyle.Fill };
        _leftPanel.Controls.Add(_leftSplit);
        // _search is added after the split, so it docks at the top of the left panel above the
        // split.
        _leftPanel.Controls.Add(_search);

        // ----- lado direito: abas de editor + assistente (recolhido até ser aberto) -----
        _tabs.Dock = DockStyle.Fill;
        // Owner drawing lets DrawTab paint each tab, including the close area that TabCloseRect
        // locates. The padding widens the tabs.
        _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        _tabs.Padding = new Point(18, 6);
        _tabs.DrawItem += DrawTab;
        _tabs.MouseDown += OnTabsMouseDown;
        _tabs.MouseMove += OnTabsMouseMove;
        // Releasing any mouse button ends a drag-reorder.
        _tabs.MouseUp += (_, _) => _dragTab = -1;
        _tabs.MouseDoubleClick += (_, e) =>
        {
            int i = TabIndexAt(e.Location);
            // A double-click renames the tab unless it lands on the close area, which the
            // mouse-down handler already handles.
            if (i >= 0 && !TabCloseRect(i).Contains(e.Location)) RenameActiveTab();
        };
        _tabs.SelectedIndexChanged += (_, _) => RefreshAnalysisMarkers();

        // Agents are detected once, when the layout is built.
        _aiAgents = AiAgents.Detect();
        // The assistant gets no direct access to the connection. It works only through these
        // callbacks for dialect, context, names, columns, schema validation and inserting into the
        // editor.
        _assistant = new AssistantPanel(
            _aiAgents,
            DialectName,
            BuildAssistantContextAsync,
            AutocompleteTables,
            AutocompleteMentionObjects,
            table => AutocompleteColumns(table),
            RequestColumns,
            new SqlSchemaValidator(AutocompleteTables, GetAutocompleteColumnsAsync).ValidateAsync,
            InsertSqlIntoEditor,
            _theme) { Dock = DockStyle.Fill };

        // Fixing Panel2 keeps the assistant's width when the window is resized. It starts
        // collapsed until it is opened.
        _rightSplit = new SplitContainer { Width = 1000, Height = 600, Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel2, SplitterWidth = 4 };
        _rightSplit.Panel1.Controls.Add(_tabs);
        _rightSplit.Panel2.Controls.Add(_assistant);
        _rightSplit.Panel2Collapsed = true;
        _assistant.HideRequested += (_, _) => _rightSplit.Panel2Collapsed = true;

        // Panel1 is fixed so the left panel keeps its width while the editor side grows.
        _mainSplit = new SplitContainer { Width = 1280, Height = 600, Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterWidth = 4 };
        _mainSplit.Panel1.Controls.Add(_leftPanel);
        _mainSplit.Panel2.Controls.Add(_rightSplit);

        // The last control added docks first. The status strip goes to the bottom, the menu to the
        // very top, and the toolbar under the menu, while _mainSplit, added first, fills the rest.
        Controls.Add(_mainSplit);
        Controls.Add(_toolbar);
        Controls.Add(_menuStrip);
        Controls.Add(_statusStrip);
        MainMenuStrip = _menuStrip;

        // The saved-queries list is filled once here. Its search box refreshes it afterwards.
        RefreshSavedList();
        ResumeLayout(true);
    }

    private void BuildMenu()
    {
        _menuStrip = new MenuStrip();

        var file = new ToolStripMenuItem("Arquivo");
        // A lambda is needed because AddQueryTab takes optional arguments and does not match
        // Action directly.
        AddMenuItem(file, "Nova aba", "Ctrl+T", () => AddQueryTab());
        AddMenuItem(file, "Renomear aba...", "", RenameActiveTab);
        AddMenuItem(file, "Fechar aba", "Ctrl+W", CloseActiveTab);
        file.DropDownItems.Add(new ToolStripSeparator());
        AddMenuItem(file, "Salvar consulta...", "", SaveCurrentQuery);
        AddMenuItem(file, "Histórico de execuções...", "", OpenHistory);
        file.DropDownItems.Add(new ToolStripSeparator());
        AddMenuItem(file, "Sair", "Alt+F4", Close);

        var edit = new ToolStripMenuItem("Editar");
        AddMenuItem(edit, "Localizar...", "Ctrl+F", OpenEditorSearch);
        AddMenuItem(edit, "Substituir...", "Ctrl+H", () => Active?.Editor.ShowReplaceDialog());
        edit.DropDownItems.Add(new ToolStripSeparator());
        AddMenuItem(edit, "Voltar fase", "Ctrl+Alt+Z", () => Active?.UndoEdit());
        AddMenuItem(edit, "Avançar fase", "Ctrl+Alt+Y", () => Active?.RedoEdit());
        AddMenuItem(edit, "Histórico de edição...", "", () => Active?.ShowEditHistory());
        edit.DropDownItems.Add(new ToolStripSeparator());
        AddMenuItem(edit, "Formatar SQL", "", FormatEditor);
        AddMenuItem(edit, "Duplicar bloco", "Ctrl+D", DuplicateBlock);
        AddMenuItem(edit, "Selecionar comando atual", "", SelectCurrentStatement);
        AddMenuItem(edit, "Preencher join (FK)", "Ctrl+J", () => _ = TryFillJoinAsync(false));

        var query = new ToolStripMenuItem("Consulta");
        AddMenuItem(query, "Executar tudo", "F5", RunWholeScript);
        AddMenuItem(query, "Executar seleção / comando atual", "Ctrl+Enter", RunSelectionOrStatement);
        AddMenuItem(query, "Cancelar execução", "", CancelExecution);
        query.DropDownItems.Add(new ToolStripSeparator());
        AddMenuItem(query, "Somar coluna da grade", "F6", () => Active?.SumCurrentGridColumn());
        AddMenuItem(query, "Localizar coluna da grade...", "Ctrl+Shift+F", () => Active?.OpenColumnFinder());

        var conn = new ToolStripMenuItem("Conexão");
        AddMenuItem(conn, "Configurar MySQL...", "", ConfigureMySql);
        AddMenuItem(conn, "Configurar PostgreSQL...", "", ConfigurePostgres);
        conn.DropDownItems.Add(new ToolStripSeparator());
        var ssh = new ToolStripMenuItem("PostgreSQL via SSH");
        conn.DropDownItems.Add(ssh);
        FillSshMenu(ssh);
        // The SSH submenu is rebuilt every time the Conexão menu opens, not only at startup.
        conn.DropDownOpening += (_, _) => FillSshMenu(ssh);   // ~/.ssh/config e perfis podem ter mudado

        var tools = new ToolStripMenuItem("Ferramentas");
        AddMenuItem(tools, "Assistente de SQL (IA)", "", OpenAssistant);
        AddMenuItem(tools, "Notebook Debug do editor", "", CreateNotebookDebugFromActiveEditor);
        AddMenuItem(tools, "Analisador de log (dbtran)...", "", OpenLogAnalyzer);
        AddMenuItem(tools, "Clientes (restaurar backup)...", "", OpenClientManager);
        tools.DropDownItems.Add(new ToolStripSeparator());
        AddMenuItem(tools, "Paleta de comandos...", "Ctrl+Shift+P", () => OpenCommandPalette(""));
        AddMenuItem(tools, "Tabelas...", "Ctrl+Shift+T", () => ShowObjectPicker("tables"));
        AddMenuItem(tools, "Procedures...", "Ctrl+Shift+R", () => ShowObjectPicker("procedures"));
        AddMenuItem(tools, "Functions...", "Ctrl+Shift+U", () => ShowObjectPicker("functions"));
        AddMenuItem(tools, "Triggers...", "Ctrl+Shift+G", () => ShowObjectPicker("triggers"));

        _themeButton = new ToolStripMenuItem("Tema");
        // One item per theme, with the active theme checked. The chosen theme is applied with
        // persist: true.
        foreach (var theme in Theme.All)
        {
            _themeButton.DropDownItems.Add(new ToolStripMenuItem(ThemeLabel(theme.Name), null, (_, _) => ApplyTheme(theme, persist: true))
            {
                Tag = theme, Checked = theme.Name == _theme.Name
            });
        }

        var help = new ToolStripMenuItem("Ajuda");
        AddMenuItem(help, "Changelog", "", OpenChangelog);

        _menuStrip.Items.AddRange(new ToolStripItem[] { file, edit, query, conn, tools, _themeButton, help });
    }

    /// <summary>Item de menu; o atalho só é mostrado (quem trata as teclas é ProcessCmdKey).</summary>
    private static void AddMenuItem(ToolStripMenuItem parent, string text, string shortcut, Action action)
        => parent.DropDownItems.Add(new ToolStripMenuItem(text, null, (_, _) => action()) { ShortcutKeyDisplayString = shortcut });

    /// <summary>Hosts do ~/.ssh/config e dos perfis salvos; clicar abre o túnel e lista os bancos PostgreSQL.</summary>
    private void FillSshMenu(ToolStripMenuItem ssh)
    {
        ssh.DropDownItems.Clear();
        List<SshMenuHost> hosts;
        try { hosts = BuildSshMenuHosts(); }
        catch (Exception ex) { hosts = new(); SetStatus("Erro ao ler ~/.ssh/config: " + ex.Message, true); }
        foreach (var h in hosts)
        {
            // Each item's handler connects to its own host's alias.
            var alias = h.Alias;
            ssh.DropDownItems.Add(new ToolStripMenuItem(h.Label, null, async (_, _) => await ConnectSshHostAsync(alias)) { ToolTipText = h.ToolTip });
        }
        // A disabled placeholder keeps the submenu from opening empty when no hosts are found.
        if (hosts.Count == 0) ssh.DropDownItems.Add(new ToolStripMenuItem("(nenhum host no ~/.ssh/config)") { Enabled = false });
    }

    private void BuildToolbar()
    {
        _toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 2, 4, 2) };

        _runButton.Text = "▶ Executar";
        _runButton.ToolTipText = "Executar tudo (F5). Ctrl+Enter executa a seleção ou o comando atual.";
        // Run and Cancel start disabled.
        _runButton.Enabled = false;
        _runButton.Click += (_, _) => RunWholeScript();
        _cancelButton.Text = "■ Cancelar";
        _cancelButton.ToolTipText = "Cancelar a execução";
        _cancelButton.Enabled = false;
        _cancelButton.Click += (_, _) => CancelExecution();

        _connCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _connCombo.AutoSize = false;
        _connCombo.Width = 420;
        _connCombo.DropDownWidth = 520;
        _connCombo.ToolTipText = "Conexão";
        // SelectionChangeCommitted fires only on a user's choice. When ConnectItemAsync sets
        // SelectedItem in code, no second connect is triggered.
        _connCombo.ComboBox.SelectionChangeCommitted += async (_, _) => await ConnectSelectedAsync();

        // The DropDown style allows typing a name. RestoreSelectedClientAsync also accepts a typed
        // name that matches a saved client.
        _clientCombo.DropDownStyle = ComboBoxStyle.DropDown;
        _clientCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _clientCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
        FillClientCombo();
        // A click on the main part restores from the local backup when one exists. The drop-down
        // entry always goes to the network.
        _restoreClientButton.ButtonClick += async (_, _) => await RestoreSelectedClientAsync(forceNetwork: false);
        _restoreClientButton.DropDownItems.Add("Buscar o backup mais recente na rede e restaurar", null,
            async (_, _) => await RestoreSelectedClientAsync(forceNetwork: true));

        _loginButton.Alignment = ToolStripItemAlignment.Right;
        _loginButton.Click += async (_, _) => await ToggleLoginAsync();
        UpdateLoginButton();

        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            _runButton, _cancelButton, new ToolStripSeparator(),
            new ToolStripLabel("Conexão:"), _connCombo, new ToolStripSeparator(),
            new ToolStripLabel("Cliente:"), _clientCombo, _restoreClientButton,
            _loginButton,
        });
    }

    private void BuildStatusBar()
    {
        _statusStrip = new StatusStrip { SizingGrip = false };
        _statusLabel.Spring = true;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.ToolTipText = "Clique para copiar a mensagem";
        // Clicking the status text copies it. This is useful for long error messages.
        _statusLabel.Click += (_, _) => CopyStatusToClipboard();
        _connLabel.Text = "Desconectado";
        _versionLabel.Text = $"v{Updater.CurrentVersion}";
        _versionLabel.ToolTipText = "Versão instalada";
        // Clicking the version label tries an update.
        _versionLabel.Click += async (_, _) => await TryUpdateAsync();
        _statusStrip.Items.AddRange(new ToolStripItem[] { _statusLabel, _progress, _rowsLabel, _connLabel, _versionLabel });
    }

    // ===== Abas: fechar no "x", arrastar para reordenar, menu de contexto =====

    private void OnTabsMouseDown(object? sender, MouseEventArgs e)
    {
        // Positions outside every tab are ignored.
        int i = TabIndexAt(e.Location);
        if (i < 0) return;
        if (e.Button == MouseButtons.Left)
        {
            // A left click on the close area closes the tab at once. Anywhere else on a tab, it
            // starts a possible drag.
            if (TabCloseRect(i).Contains(e.Location)) { CloseTabAt(i, true); return; }
            _dragTab = i;
        }
        else if (e.Button == MouseButtons.Middle) CloseTabAt(i, false);
        else if (e.Button == MouseButtons.Right)
        {
            _tabs.SelectedIndex = i;
            var page = _tabs.TabPages[i];
            var menu = new ContextMenuStrip();
            // These handlers capture the page, not the index, and look it up again when clicked,
            // so they act on the right tab even if tabs have moved.
            menu.Items.Add("Fechar", null, (_, _) => CloseTabAt(_tabs.TabPages.IndexOf(page), false));
            menu.Items.Add("Fechar as outras", null, (_, _) => CloseTabsExcept(page));
            menu.Items.Add("Fechar à esquerda", null, (_, _) => CloseTabsToLeft(page));
            menu.Items.Add("Fechar à direita", null, (_, _) => CloseTabsToRight(page));
            menu.Items.Add("Fechar todas", null, (_, _) => CloseAllTabs());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Renomear...", null, (_, _) => RenameActiveTab());
            menu.Show(_tabs, e.Location);
        }
    }

    private void OnTabsMouseMove(object? sender, MouseEventArgs e)
    {
        // Runs only during a left-button drag that started on a tab.
        if (_dragTab < 0 || e.Button != MouseButtons.Left) return;
        int target = TabIndexAt(e.Location);
        if (target < 0 || target == _dragTab) return;
        // The tab moves step by step as the pointer crosses other tabs. Updating _dragTab keeps
        // the next move relative to the tab's new position.
        MoveTab(_dragTab, target);
        _dragTab = target;
        _tabsDirty = true;
    }

    // ===== Editor: eventos, @menções e menu de contexto =====

    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e) => _tabsDirty = true;

    /// <summary>
    /// A change in the analysis layout marks the tab state as changed.
    /// </summary>
    private void OnAnalysisLayoutChanged() => _tabsDirty = true;

    private void OnAnalysisMarkersChanged()
    {
        _tabsDirty = true;
        // A change to the markers also refreshes the markers list on the left.
        RefreshAnalysisMarkers();
    }

    /// <summary>Trecho digitado depois do "@" à esquerda do cursor (null se não há "@" colado à palavra).</summary>
    private (int Start, string Fragment)? MentionFragmentAtCursor(QueryTab tab)
    {
        // The caret is clamped to the text bounds before it is used as an index.
        var text = tab.Editor.Text;
        int caret = Math.Clamp(tab.Editor.SelectionStart, 0, text.Length);
        int i = caret;
        while (i > 0 && (char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_')) i--;
        // An '@' must come right before the scanned word, or before the caret itself. Text such as
        // "a.b" returns null.
        if (i == 0 || text[i - 1] != '@') return null;
        // For "SELECT @cli" with the caret at the end, the scan stops at index 8, the '@' is at 7,
        // and the result is (7, "cli"). A bare "@" gives an empty fragment.
        return (i - 1, text.Substring(i, caret - i));
    }

    /// <summary>Nomes que começam com o trecho primeiro, depois os que o contêm.</summary>
    private static IReadOnlyList<string> MentionCandidates(IReadOnlyList<string> names, string fragment)
    {
        // With an empty fragment, every name is returned in its original order.
        if (string.IsNullOrEmpty(fragment)) return names;
        var starts = names.Where(n => n.StartsWith(fragment, StringComparison.OrdinalIgnoreCase));
        // IndexOf > 0 leaves out the names already taken as prefix matches. Distinct then drops
        // case variants. For names ["cliente", "pedido_cliente", "Cliente"] and fragment "cli",
        // the result is ["cliente", "pedido_cliente"].
        var contains = names.Where(n => n.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) > 0);
        return starts.Concat(contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void AttachEditorContextMenu(QueryTab tab)
    {
        // Each tab gets its own menu. The edit-history item is bound to this tab, while the run
        // items act on whichever tab is active.
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("Executar seleção / comando", null, (_, _) => RunSelectionOrStatement()) { ShortcutKeyDisplayString = "Ctrl+Enter" });
        menu.Items.Add(new ToolStripMenuItem("Executar tudo", null, (_, _) => RunWholeScript()) { ShortcutKeyDisplayString = "F5" });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Formatar SQL", null, (_, _) => FormatEditor());
        menu.Items.Add(new ToolStripMenuItem("Duplicar bloco", null, (_, _) => DuplicateBlock()) { ShortcutKeyDisplayString = "Ctrl+D" });
        menu.Items.Add(new ToolStripMenuItem("Preencher join (FK)", null, (_, _) => _ = TryFillJoinAsync(false)) { ShortcutKeyDisplayString = "Ctrl+J" });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salvar consulta...", null, (_, _) => SaveCurrentQuery());
        menu.Items.Add("Notebook Debug", null, (_, _) => CreateNotebookDebugFromActiveEditor());
        menu.Items.Add("Histórico de edição...", null, (_, _) => tab.ShowEditHistory());
        tab.Editor.ContextMenuStrip = menu;
    }

    // ===== Paleta de comandos e seletor de objetos =====

    /// <summary>Lista pesquisável dos comandos dos menus; Enter executa o escolhido.</summary>
    private void OpenCommandPalette(string initialFilter)
    {
        // Commands are taken from the live menu strip, so new menu items show up here without any
        // extra registration.
        var commands = new List<(string Label, ToolStripMenuItem Item)>();
        void Collect(ToolStripItemCollection items, string path)
        {
            foreach (ToolStripItem it in items)
            {
                // Separators and disabled items are skipped. A disabled submenu hides all its
                // children.
                if (it is not ToolStripMenuItem mi || !mi.Enabled) continue;
                var name = path + mi.Text;
                // Submenu names are joined with " › ", and only leaf items become commands, such
                // as "Arquivo › Nova aba   (Ctrl+T)".
                if (mi.DropDownItems.Count > 0) Collect(mi.DropDownItems, name + " › ");
                else commands.Add((string.IsNullOrEmpty(mi.ShortcutKeyDisplayString) ? name : $"{name}   ({mi.ShortcutKeyDisplayString})", mi));
            }
        }
        Collect(_menuStrip.Items, "");
        var chosen = PickFromList("Paleta de comandos", commands, c => c.Label, initialFilter);
        // On cancel, the default tuple has a null Item, so nothing is clicked.
        chosen.Item?.PerformClick();
    }

    /// <summary>Escolhe um objeto da categoria e o abre como o duplo clique na árvore.</summary>
    private void ShowObjectPicker(string kind)
    {
        // FirstOrDefault on the tuple list returns a default tuple with a null Label when kind is
        // unknown. The kind itself is then used as the title.
        var label = Categories.FirstOrDefault(c => c.Kind == kind).Label ?? kind;
        if (!_objects.TryGetValue(kind, out var objects) || objects.Count == 0)
        {
            // Shows whether the empty list comes from having no connection or from an empty
            // category.
            SetStatus(_client == null ? "Conecte a uma base para listar os objetos." : $"Nenhum objeto em {label}.", false);
            return;
        }
        var sorted = objects.OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var obj = PickFromList(label, sorted, o => o.Qualified, "");
        // The picked object opens through the same path as a double-click in the tree.
        if (obj != null) _ = OpenObjectDefinitionAsync(new NodeTag { Type = NodeType.Object, Kind = kind, Obj = obj, Loaded = true });
    }

    /// <summary>Janelinha de busca: caixa de filtro (palavras, em qualquer ordem) + lista; Enter/duplo clique escolhe.</summary>
    private T? PickFromList<T>(string title, IReadOnlyList<T> items, Func<T, string> text, string initialFilter)
    {
        // The using statement disposes the dialog after ShowDialog returns.
        using var dlg = new Form
        {
            Text = title, Width = 560, Height = 440, FormBorderStyle = FormBorderStyle.SizableToolWindow,
            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
            KeyPreview = true, BackColor = _theme.Chrome, ForeColor = _theme.ChromeText,
        };
        var box = new TextBox { Dock = DockStyle.Top, Text = initialFilter, BorderStyle = BorderStyle.FixedSingle, BackColor = _theme.ListBack, ForeColor = _theme.ListText };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = _theme.ListBack, ForeColor = _theme.ListText };
        var shown = new List<T>();
        T? result = default;

        // The words are split on spaces, and each one must appear case-insensitively, in any
        // order. "cli ped" matches "dbo.pedido_cliente".
        void Filter()
        {
            var words = box.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // shown is kept in step with the ListBox rows, so a row index maps straight back to
            // its item.
            shown.Clear();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var it in items)
            {
                var s = text(it);
                if (words.All(w => s.Contains(w, StringComparison.OrdinalIgnoreCase))) { shown.Add(it); list.Items.Add(s); }
            }
            list.EndUpdate();
            // The first match is preselected, so Enter works right after typing.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        void Accept()
        {
            // With nothing selected, Enter and double-click do nothing and the dialog stays open.
            if (list.SelectedIndex < 0) return;
            result = shown[list.SelectedIndex];
            dlg.DialogResult = DialogResult.OK;
        }

        box.TextChanged += (_, _) => Filter();
        list.DoubleClick += (_, _) => Accept();
        // KeyPreview lets the dialog handle Escape, Enter and the arrow keys while the text box
        // has focus.
        dlg.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { dlg.DialogResult = DialogResult.Cancel; e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { Accept(); e.Handled = e.SuppressKeyPress = true; }
            else if ((e.KeyCode is Keys.Down or Keys.Up) && box.Focused && list.Items.Count > 0)
            {
                // The selection is clamped at both ends. Down on the last of 5 rows stays on index
                // 4, and Up on row 0 stays at 0.
                list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, list.Items.Count - 1);
                e.Handled = true;
            }
        };
        dlg.Controls.Add(list);
        // The list goes in first, so the filter box docks at the top and the list fills what is
        // left.
        dlg.Controls.Add(box);
        // The caret is placed after any initial filter, so typing continues from it.
        dlg.Shown += (_, _) => { box.Focus(); box.SelectionStart = box.TextLength; };
        Filter();
        // Cancel, Escape or closing the window returns default, which is null for reference types
        // and an empty tuple for the command list.
        return dlg.ShowDialog(this) == DialogResult.OK ? result : default;
    }

    // ===== Assistente: dialeto e contexto =====

    private string DialectName() => (_client?.Dialect ?? _connItem?.Dialect) switch
    {
        SqlDialect.Sybase => "Sybase SQL Anywhere",
        SqlDialect.MySql => "MySQL",
        SqlDialect.Postgres => "PostgreSQL",
        _ => "SQL",
    };

    /// <summary>Contexto do assistente: conexão, nomes do catálogo, tabelas com as suas colunas e o SQL do editor.</summary>
    private async Task<string> BuildAssistantContextAsync()
    {
        // The context is plain text lines: the connection, the name lists, the columns of each
        // table, and then the editor SQL.
        var sb = new StringBuilder();
        sb.AppendLine($"Conexão: {_connName ?? "(nenhuma)"} ({DialectName()})");
        var tables = AutocompleteTables();
        if (tables.Count > 0) sb.AppendLine("Tabelas e views: " + string.Join(", ", tables));
        var routines = ObjectsOfKinds(new[] { "procedures", "functions" }).ToList();
        if (routines.Count > 0) sb.AppendLine("Procedures e functions: " + string.Join(", ", routines));

        var sql = Active?.Editor.Text ?? "";
        // Columns are fetched one table at a time, in order, so building the context takes longer
        // as the table count grows.
        foreach (var table in tables)
        {
            IReadOnlyList<string>? cols = null;
            // If one table's columns fail, only that table is skipped. The rest of the context is
            // still built.
            try { cols = await GetAutocompleteColumnsAsync(table); }
            catch { /* sem colunas dessa tabela no contexto */ }
            if (cols is { Count: > 0 }) sb.AppendLine($"Colunas de {table}: {string.Join(", ", cols)}");
        }
        // The editor SQL goes last, and only when it is not blank.
        if (!string.IsNullOrWhiteSpace(sql))
        {
            sb.AppendLine();
            sb.AppendLine("SQL do editor:");
            sb.AppendLine(sql);
        }
        return sb.ToString();
    }

    // ===== Clientes: restaurar base =====

    private void FillClientCombo()
    {
        // The typed text is saved because clearing Items would otherwise lose what the user
        // entered.
        var typed = _clientCombo.Text;
        _clientCombo.Items.Clear();
        foreach (var c in _clients.Clients.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            _clientCombo.Items.Add(c);
        _clientCombo.Text = typed;
    }

    private void OpenClientManager()
    {
        // The status callback may run off the UI thread. It is marshalled with BeginInvoke when
        // needed.
        using var f = new ClientManagerForm(_clients, _theme, (text, error) =>
        {
            if (InvokeRequired) BeginInvoke(() => SetStatus(text, error));
            else SetStatus(text, error);
        });
        f.ShowDialog(this);
        // The combo is refilled after the manager closes, so added or removed clients show up.
        FillClientCombo();
    }

    /// <summary>
    /// Restaura o cliente escolhido. Clique: usa o backup mais recente que já está na pasta local
    /// (sem backup local, vai à rede); seta: sempre busca o mais recente na pasta de rede.
    /// </summary>
    private async Task RestoreSelectedClientAsync(bool forceNetwork)
    {
        var name = _clientCombo.Text.Trim();
        // The selected item wins. Otherwise the typed name is matched case-insensitively against
        // the saved clients.
        var client = _clientCombo.SelectedItem as ClientProfile
            ?? _clients.Clients.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (client == null) { SetStatus("Selecione um cliente para restaurar (Ferramentas → Clientes).", true); return; }

        var source = client;
        // For a local restore, a copy is made whose NetworkBackupPath points at the local folder,
        // so the restore service reads the local backups. The saved profile is left unchanged.
        if (!forceNetwork && HasLocalBackup(client))
            source = new ClientProfile
            {
                Name = client.Name, NetworkBackupPath = client.LocalRestoreFolder, LocalRestoreFolder = client.LocalRestoreFolder,
                ServiceName = client.ServiceName, DatabaseFileName = client.DatabaseFileName,
                DictionaryFile = client.DictionaryFile, DsnName = client.DsnName,
            };

        _restoreClientButton.Enabled = false;
        BeginBackgroundLoad();
        // Progress<T> captures the UI context when it is created here, so status updates from the
        // background restore return to the UI thread.
        var progress = new Progress<string>(line => SetStatus($"Restauração {client.Name}: {line}", false));
        // The restore runs on a thread-pool thread. Exceptions are reported in the status bar, and
        // the button is enabled again whatever the outcome.
        try { await Task.Run(() => ClientRestoreService.RestoreAsync(source, _clients.Restore, progress)); }
        catch (Exception ex) { SetStatus($"Restauração {client.Name}: ERRO {ex.Message}", true); }
        finally
        {
            _restoreClientButton.Enabled = true;
            EndBackgroundLoad();
        }
    }

    private static bool HasLocalBackup(ClientProfile client)
    {
        try
        {
            // A local backup counts only if the folder exists and BackupSelector picks a latest
            // file from its contents. Any I/O exception counts as no backup, which sends the
            // restore to the network.
            return Directory.Exists(client.LocalRestoreFolder) &&
                   BackupSelector.SelectLatest(new DirectoryInfo(client.LocalRestoreFolder).GetFiles()
                       .Select(f => new BackupFile(f.Name, f.FullName, f.LastWriteTime))) != null;
        }
        catch { return false; }
    }
}
