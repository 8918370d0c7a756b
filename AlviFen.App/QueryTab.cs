/*
 * Combines a SQL editor with a stack of result grids in one tab. The constructor wires up the
 * editor: syntax highlighting, table/column and '@' autocomplete, an automatic ';' on Enter,
 * conversion of pasted grid cells, and gutter markers. BindResults creates one ResultGrid per
 * outcome in _grids, and LayoutResultGrids stacks them top-down; RefreshResultNav mirrors that
 * order in the side list, so index i means the same result in both. Grid layout changes (summed
 * columns, column order, collapsed blocks) flow up through OnLayoutChanged to
 * AnalysisLayoutChanged and come back through SetTabLayout. A separate list of up to 50 SQL phases
 * backs UndoEdit, RedoEdit and ShowEditHistory.
 */
using FastColoredTextBoxNS;

namespace AlviFen.App;

/// <summary>Editor SQL + grade(s) de resultado para consulta livre.</summary>
public sealed class QueryTab : TabPage
{
    /// <summary>
    /// Editor sits in Panel1 and results in Panel2; OnSizeChanged sets the splitter position only
    /// once.
    /// </summary>
    private readonly SplitContainer _split;
    public FastColoredTextBox Editor { get; } = new() { Dock = DockStyle.Fill };
    private readonly Panel _resultsHost = new() { Dock = DockStyle.Fill };
    private readonly ListBox _resultNav = new();
    /// <summary>
    /// Top-to-bottom display order of the result blocks; positions in this list are the keys used
    /// by _collapsedResultIndexes and the side list.
    /// </summary>
    private readonly List<ResultGrid> _grids = [];
    private readonly SqlSyntax _syntax;
    private readonly AutocompleteMenu _ac;
    /// <summary>
    /// MinFragmentLength int.MaxValue keeps typing from ever opening this menu, so it appears only
    /// through ShowMentionNames.
    /// </summary>
    private readonly AutocompleteMenu _mentionAc;
    /// <summary>
    /// Read by the MentionItems iterator each time it is enumerated, so replacing this field
    /// changes what a later enumeration yields.
    /// </summary>
    private IReadOnlyList<string> _mentionNames = [];
    private readonly Action<string, bool> _setStatus;
    /// <summary>
    /// Receives this tab plus the SQL built by a grid and returns the modification result.
    /// </summary>
    private readonly Func<QueryTab, string, Task<GridModifyResult>> _executeGridModify;
    private Theme _theme;
    /// <summary>
    /// Set once the splitter has received its initial 60% position, so later resizes keep the
    /// user's position.
    /// </summary>
    private bool _splitInit;
    public string? ConnKey { get; set; }
    /// <summary>
    /// List item under the mouse at MouseDown, or -1 when none; a drag only starts from a valid
    /// item.
    /// </summary>
    private int _navDragIndex = -1;
    /// <summary>Histórico da aba (fases do SQL) — Ctrl+Z / Ctrl+Y.</summary>
    private readonly List<string> _editHistory = [];
    /// <summary>
    /// Index of the current phase in _editHistory; -1 while the history is empty.
    /// </summary>
    private int _editPos = -1;
    /// <summary>Nomes de colunas somadas nas grades.</summary>
    private readonly HashSet<string> _summedCols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Ordem global das colunas conforme arrastes da grade (pasta de trabalho).</summary>
    private List<string> _columnOrder = [];
    /// <summary>
    /// Positions of collapsed result blocks; BindResults applies them by position when results are
    /// rebuilt.
    /// </summary>
    private readonly HashSet<int> _collapsedResultIndexes = [];
    /// <summary>
    /// Manually sized heights keyed by result position; ClearGrid leaves these in place, so they
    /// carry over to the next BindResults.
    /// </summary>
    private readonly Dictionary<int, int> _blockHeights = [];
    private SqlAnalysisMarkers _analysisMarkers = new();
    /// <summary>
    /// Blocks a nested TryAutoSemicolonOnEnter while its own ';' insertion is running.
    /// </summary>
    private bool _autoSemicolonBusy;

    /// <summary>Avisa a pasta de trabalho para guardar o layout do pacote.</summary>
    public event Action? AnalysisLayoutChanged;
    /// <summary>
    /// Raised through NotifyAnalysisMarkersChanged after every marker add, edit, removal or line
    /// shift.
    /// </summary>
    public event Action? AnalysisMarkersChanged;

    public IReadOnlyCollection<string> SummedColumns => _summedCols;
    public IReadOnlyList<string> ColumnOrder => _columnOrder;
    public IReadOnlyCollection<int> CollapsedResultIndexes => _collapsedResultIndexes;
    public IReadOnlyList<SqlAnalysisMarker> AnalysisMarkers => _analysisMarkers.Items;

    /// <summary>Restaura somas e ordem de colunas guardadas (pasta de trabalho).</summary>
    public void SetTabLayout(
        IEnumerable<string>? summed,
        IEnumerable<string>? order,
        IEnumerable<int>? collapsedResults = null)
    {
        // Replaces all three sets outright; a null argument empties its set. Negative collapsed
        // indexes are dropped and take effect only at the next BindResults, while order and sums
        // are pushed to the current grids right away.
        _summedCols.Clear();
        if (summed != null)
            foreach (var c in summed)
                _summedCols.Add(c);
        _columnOrder = order?.ToList() ?? [];
        _collapsedResultIndexes.Clear();
        if (collapsedResults != null)
            foreach (var result in collapsedResults.Where(i => i >= 0))
                _collapsedResultIndexes.Add(result);
        foreach (var g in _grids)
        {
            g.ApplyColumnOrder(_columnOrder);
            g.ApplySummed(_summedCols);
        }
    }

    public void SetAnalysisMarkers(IEnumerable<SqlAnalysisMarker> markers)
    {
        // A null sequence becomes an empty set; Invalidate repaints the gutter dots, and no change
        // event is raised here.
        _analysisMarkers = new SqlAnalysisMarkers(markers ?? Enumerable.Empty<SqlAnalysisMarker>());
        Editor.Invalidate();
    }

    /// <summary>
    /// Sums become the union across all grids, but column order is taken from the first grid only;
    /// with no grids the previous order is kept.
    /// </summary>
    private void OnLayoutChanged()
    {
        _summedCols.Clear();
        foreach (var g in _grids)
        foreach (var c in g.SummedColumnNames())
            _summedCols.Add(c);
        var first = _grids.FirstOrDefault();
        if (first != null)
            _columnOrder = first.ColumnOrder();
        AnalysisLayoutChanged?.Invoke();
    }

    public QueryTab(string title, Theme theme,
        Func<IReadOnlyList<string>> tablesProvider,
        Func<string, IReadOnlyList<string>> cachedColumns,
        Action<string> requestColumns,
        Action<string, bool> setStatus,
        Func<QueryTab, string, Task<GridModifyResult>> executeGridModify)
    {
        Text = title;
        _theme = theme;
        _setStatus = setStatus;
        _executeGridModify = executeGridModify;

        Editor.Font = new Font("Consolas", 11f);
        Editor.WordWrap = false;
        Editor.ShowLineNumbers = true;
        Editor.AutoIndent = true;
        Editor.LeftPadding = 24;
        Editor.Paddings = new Padding(0, 6, 0, 0);

        _resultNav.Dock = DockStyle.Right;
        _resultNav.Width = 240;
        _resultNav.BorderStyle = BorderStyle.FixedSingle;
        _resultNav.IntegralHeight = false;
        _resultNav.Font = new Font("Segoe UI", 8.5f);
        _resultNav.AllowDrop = true;
        _resultNav.Visible = false;   // só aparece com 2+ resultados
        _resultNav.SelectedIndexChanged += OnNavSelectionChanged;
        // IndexFromPoint returns -1 over empty space, which keeps MouseMove from starting a drag.
        _resultNav.MouseDown += (_, e) => _navDragIndex = _resultNav.IndexFromPoint(e.Location);
        _resultNav.MouseMove += (_, e) =>
        {
            // The drag carries the index, but the drop handler reads _navDragIndex rather than the
            // drag data.
            if (e.Button == MouseButtons.Left && _navDragIndex >= 0)
                _resultNav.DoDragDrop(_navDragIndex, DragDropEffects.Move);
        };
        _resultNav.DragOver += (_, e) => e.Effect = DragDropEffects.Move;
        _resultNav.DragDrop += OnResultNavDragDrop;

        // _resultsHost (Fill) is added before _resultNav (Right); WinForms docks later children
        // first, so the list claims the right edge and the host fills what remains.
        var resultsStack = new Panel { Dock = DockStyle.Fill };
        resultsStack.Controls.Add(_resultsHost);
        resultsStack.Controls.Add(_resultNav);

        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal
        };
        _split.Panel1.Controls.Add(Editor);
        _split.Panel2.Controls.Add(resultsStack);
        Controls.Add(_split);

        _syntax = new SqlSyntax(Editor, theme);
        // Only the changed range is re-highlighted on each edit; SetSyntaxNames and ApplyTheme
        // re-highlight everything.
        Editor.TextChanged += (_, e) => _syntax.Highlight(e.ChangedRange);

        Editor.PaintLine += PaintAnalysisMarker;
        Editor.MouseDoubleClick += OnEditorMouseDoubleClick;
        // Inserted or removed lines shift the markers below them, so each dot stays on the same
        // SQL line.
        Editor.LineInserted += (_, e) =>
        {
            _analysisMarkers.ApplyLineInserted(e.Index, e.Count);
            NotifyAnalysisMarkersChanged();
        };
        Editor.LineRemoved += (_, e) =>
        {
            _analysisMarkers.ApplyLineRemoved(e.Index, e.Count);
            NotifyAnalysisMarkersChanged();
        };

        _ac = new AutocompleteMenu(Editor)
        {
            MinFragmentLength = 1,
            AllowTabKey = true,
            AppearInterval = 100,
            SearchPattern = @"[#\w]"  // inclui #tabela (tabelas temporárias)
        };
        // Table and column suggestions; requestColumns is the hook for columns not yet cached.
        _ac.Items.SetAutocompleteItems(new SqlAutocompleteSource(Editor, tablesProvider, cachedColumns, requestColumns));

        // Lista de menção (@): só abre por ShowMentionNames; a escolha substitui "@fragmento".
        _mentionAc = new AutocompleteMenu(Editor)
        {
            MinFragmentLength = int.MaxValue,
            AllowTabKey = true,
            AppearInterval = 100,
            SearchPattern = @"[@\w]"
        };
        _mentionAc.Items.SetAutocompleteItems(MentionItems());

        // Enter simples: ';' automático na linha anterior, depois que a quebra de linha entrou.
        Editor.KeyDown += (_, e) =>
        {
            // At KeyDown the newline is not in the text yet; BeginInvoke runs the check after the
            // editor has processed Enter, when the caret is on the new line.
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None && !e.Handled)
                BeginInvoke(new Action(TryAutoSemicolonOnEnter));
        };

        // Ctrl+V de célula copiada da grade: troca o texto bruto pelo literal SQL.
        Editor.Pasting += (_, e) =>
        {
            // Trailing line breaks are stripped so a clipboard ending in CR/LF still matches the
            // copied raw value; any other pasted text is left as is.
            var pasted = (e.InsertingText ?? "").TrimEnd('\r', '\n');
            var raw = SqlCellClipboard.Raw;
            if (raw == null) return;
            var literal = SqlCellClipboard.Literal;
            if (literal != null && pasted == raw)
                e.InsertingText = literal;
        };

        ApplyTheme(theme);
    }

    /// <summary>Depois de digitar '@': mostra os nomes recebidos junto ao cursor.</summary>
    public void ShowMentionNames(IReadOnlyList<string> names)
    {
        // Names are stored even when empty, but the menu opens only when there is at least one.
        _mentionNames = names;
        if (names.Count > 0) _mentionAc.Show(true);
    }

    private IEnumerable<AutocompleteItem> MentionItems()
    {
        foreach (var name in _mentionNames)
            yield return new MentionItem(name);
    }

    public void AssignAnalysisShortcut(int shortcut)
    {
        // Puts the shortcut on the caret's line and notifies before the note dialog, so cancelling
        // the dialog still keeps the shortcut.
        var marker = _analysisMarkers.SetShortcut(shortcut, CurrentLine());
        NotifyAnalysisMarkersChanged();   // o atalho já vale, mesmo se a nota for cancelada
        EditAnalysisMarker(marker);
    }

    public void GoToAnalysisMarker(SqlAnalysisMarker marker)
    {
        // A marker no longer in the current set is ignored.
        if (!AnalysisMarkers.Contains(marker)) return;
        // The line is clamped because a marker may point past the end after edits; the selection
        // collapses to column 0 of that line.
        var line = Math.Clamp(marker.Line, 0, Math.Max(0, Editor.LinesCount - 1));
        Editor.Selection.Start = new Place(0, line);
        Editor.Selection.End = new Place(0, line);
        Editor.DoSelectionVisible();
        Editor.Focus();
    }

    public string LinePreview(int line)
    {
        if (line < 0 || line >= Editor.LinesCount) return "";
        var text = Editor.Lines[line].Trim();
        // Output is capped at 120 characters: a 200-character line becomes its first 117
        // characters plus "...".
        return text.Length <= 120 ? text : text[..117] + "...";
    }

    /// <summary>
    /// Math.Max(0, ...) keeps the upper bound at least 0, so Clamp does not throw when LinesCount
    /// is 0.
    /// </summary>
    private int CurrentLine()
        => Math.Clamp(Editor.Selection.Start.iLine, 0, Math.Max(0, Editor.LinesCount - 1));

    private void PaintAnalysisMarker(object? sender, PaintLineEventArgs e)
    {
        var marker = _analysisMarkers.MarkerAtLine(e.LineIndex);
        if (marker == null) return;

        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        const int diameter = 11;
        const int x = 6;
        // Centres the 11px dot in the line: with CharHeight 17, (17-11)/2 = 3, so y = Top+3; short
        // lines still get at least 1px.
        var y = e.LineRect.Top + Math.Max(1, (Editor.CharHeight - diameter) / 2);
        using var brush = new SolidBrush(Color.FromArgb(220, 230, 45, 45));
        using var pen = new Pen(Color.FromArgb(255, 255, 190, 190));
        e.Graphics.FillEllipse(brush, x, y, diameter, diameter);
        e.Graphics.DrawEllipse(pen, x, y, diameter, diameter);
        // The shortcut digit is centred in a box one pixel larger than the dot on each side.
        if (marker.Shortcut is int shortcut)
        {
            using var digitFont = new Font("Segoe UI", 6f, FontStyle.Bold);
            using var digitBrush = new SolidBrush(Color.White);
            var rect = new RectangleF(x - 1, y - 1, diameter + 2, diameter + 2);
            using var sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            e.Graphics.DrawString(shortcut.ToString(), digitFont, digitBrush, rect, sf);
        }
    }

    private void OnEditorMouseDoubleClick(object? sender, MouseEventArgs e)
    {
        // Only a left double-click inside the marker gutter counts; double-clicks on text keep
        // their normal editor behaviour.
        if (e.Button != MouseButtons.Left || !IsAnalysisGutterHit(e.X)) return;
        var line = Math.Clamp(Editor.PointToPlace(e.Location).iLine, 0, Math.Max(0, Editor.LinesCount - 1));
        var existing = _analysisMarkers.MarkerAtLine(line);
        if (existing == null)
        {
            // A first double-click only creates an empty marker; a double-click on an existing
            // marker opens its note dialog.
            _analysisMarkers.AddOrGetLine(line);
            NotifyAnalysisMarkersChanged();
            _setStatus($"Marcador criado na linha {line + 1}. Dê duplo clique nele para anotar.", false);
            return;
        }
        EditAnalysisMarker(existing);
    }

    private bool IsAnalysisGutterHit(int x)
        => x <= Math.Max(24, Editor.LeftIndent - Editor.CharWidth * 2);

    private void EditAnalysisMarker(SqlAnalysisMarker marker)
    {
        using var dialog = new MarkerNoteForm(marker, LinePreview(marker.Line), _theme);
        // Cancel leaves the marker untouched and raises no event.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        if (dialog.DeleteRequested) _analysisMarkers.Remove(marker);
        else marker.Note = dialog.Note;
        NotifyAnalysisMarkersChanged();
    }

    private void NotifyAnalysisMarkersChanged()
    {
        Editor.Invalidate();
        AnalysisMarkersChanged?.Invoke();
    }

    /// <summary>
    /// Ao confirmar uma nova linha, acrescenta “;” ao fim da linha anterior se ela
    /// começa um comando e ainda não termina com ponto e vírgula.
    /// </summary>
    public void TryAutoSemicolonOnEnter()
    {
        if (_autoSemicolonBusy) return;
        try
        {
            // Quem chama já inseriu a quebra de linha; a caret está na linha nova.
            var prevLine = Editor.Selection.Start.iLine - 1;
            if (prevLine < 0 || prevLine >= Editor.LinesCount) return;
            var prev = Editor.Lines[prevLine];
            // SqlAutoSemicolon.ShouldAppend decides whether the previous line starts a command and
            // lacks ';'.
            if (!SqlAutoSemicolon.ShouldAppend(prev)) return;

            _autoSemicolonBusy = true;
            // Insere no fim da linha anterior e depois volta a caret onde estava.
            var saved = Editor.Selection.Start;
            // Moves the caret to the end of the previous line so InsertText lands there; the saved
            // place is on the next line, so its column is unaffected by the ';'.
            Editor.Selection.Start = new Place(prev.Length, prevLine);
            Editor.InsertText(";");
            Editor.Selection.Start = saved;
            Editor.Selection.End = saved;
        }
        catch
        {
            // Nunca quebra a digitação por causa da regra estética.
        }
        finally
        {
            // Clears the guard even when the insertion throws.
            _autoSemicolonBusy = false;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Runs the first time the split is taller than 60px and gives the editor 60%, e.g. 500px
        // gives 300px. SplitterDistance can throw when out of range, hence the empty catch.
        if (!_splitInit && _split.Height > 60)
        {
            _splitInit = true;
            try { _split.SplitterDistance = (int)(_split.Height * 0.6); } catch { }
        }
    }

    public void SetSyntaxNames(IEnumerable<string> tables, IEnumerable<string> functions)
    {
        // New table and function names change how existing text is coloured, so the whole text is
        // re-highlighted.
        _syntax.SetNames(tables, functions);
        _syntax.HighlightAll();
    }

    // ── Fases (Ctrl+Z / Ctrl+Y / histórico) ───────────────────────────

    /// <summary>Grava o SQL atual como fase.</summary>
    public void SnapshotEditor()
    {
        // Blank text and text identical to the current phase are not recorded. From any earlier
        // position, later phases are dropped first: with [A,B,C] at position 0, saving D gives
        // [A,D] at position 1.
        var t = Editor.Text;
        if (string.IsNullOrWhiteSpace(t)) return;
        if (_editPos >= 0 && _editPos < _editHistory.Count && _editHistory[_editPos] == t)
            return; // idêntico ao atual

        if (_editPos < _editHistory.Count - 1)
            _editHistory.RemoveRange(_editPos + 1, _editHistory.Count - _editPos - 1);
        _editHistory.Add(t);
        // Caps the history at 50 by dropping the oldest phase, after which _editPos becomes 49.
        if (_editHistory.Count > 50)
            _editHistory.RemoveAt(0);
        _editPos = _editHistory.Count - 1;
    }

    /// <summary>Volta uma fase (Ctrl+Z no editor).</summary>
    public void UndoEdit()
    {
        // Unsaved editor text is recorded first so Redo can return to it: with [A,B] at position 1
        // and the editor showing C, the list becomes [A,B,C] and Undo shows B.
        var t = Editor.Text;
        if (!string.IsNullOrWhiteSpace(t) &&
            (_editPos < 0 || _editPos >= _editHistory.Count || _editHistory[_editPos] != t))
            SnapshotEditor();

        if (_editPos <= 0) { _setStatus("Não há fase anterior nesta aba.", false); return; }
        _editPos--;
        Editor.Text = _editHistory[_editPos];
        Editor.Focus();
    }

    /// <summary>Avança uma fase (Ctrl+Y no editor).</summary>
    public void RedoEdit()
    {
        // Steps forward without recording the current editor text.
        if (_editPos < 0 || _editPos >= _editHistory.Count - 1) { _setStatus("Não há fase seguinte nesta aba.", false); return; }
        _editPos++;
        Editor.Text = _editHistory[_editPos];
        Editor.Focus();
    }

    /// <summary>Lista as fases e volta à escolhida.</summary>
    public void ShowEditHistory()
    {
        if (_editHistory.Count == 0) { _setStatus("Esta aba ainda não tem histórico.", false); return; }
        using var dlg = new EditHistoryForm(_editHistory, _theme);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Selected == null) return;
        // The current text is recorded before the switch, which may drop later phases or the
        // oldest one; if the chosen text is no longer in the list, IndexOf gives -1 and the
        // position falls back to the last phase.
        SnapshotEditor();
        Editor.Text = dlg.Selected;
        var idx = _editHistory.IndexOf(dlg.Selected);
        _editPos = idx >= 0 ? idx : _editHistory.Count - 1;
        Editor.Focus();
    }

    /// <summary>Exibe os resultados, um ResultGrid por resultado (em ordem).</summary>
    /// <param name="sources">Id da conexão de onde veio cada resultado (na mesma ordem).</param>
    public void BindResults(List<QueryOutcome> results, IReadOnlyList<string>? sources = null)
    {
        // Gives an empty source when sources is null or shorter than results.
        string SrcOf(int i) => sources != null && i < sources.Count ? sources[i] : "";
        // Removes the previous grids; saved heights and collapsed positions survive for the new
        // blocks.
        ClearGrid();
        if (results.Count == 0) return;

        for (int i = 0; i < results.Count; i++)
        {
            // NewResultGrid appends to _grids, so result i ends up at _grids[i].
            var rg = NewResultGrid(results[i], ResultTitle(results[i], i + 1, results.Count, SrcOf(i)), SrcOf(i));
            // The closure keeps the bind-time position, so a manual height stays keyed to that
            // position even if the grid is later moved.
            int capturedIdx = i;
            // A manually saved height wins; otherwise the height comes from the outcome's row
            // count.
            rg.PreferredHeight = _blockHeights.TryGetValue(capturedIdx, out var savedHeight)
                ? savedHeight
                : BlockHeight(results[capturedIdx]);
            // raiseEvent false keeps the restore from triggering OnResultGridCollapseChanged for
            // each grid.
            if (_collapsedResultIndexes.Contains(capturedIdx))
                rg.SetCollapsed(true, raiseEvent: false);
            rg.SizeChanged += (_, _) =>
            {
                // Só guarda tamanho manual quando o bloco está expandido no
                // empilhamento normal (Dock=Top).
                if (rg.Dock == DockStyle.Top && !rg.IsCollapsed)
                {
                    _blockHeights[capturedIdx] = rg.Height;
                    rg.PreferredHeight = rg.Height;
                }
            };
            rg.CloseRequested += CloseResultGrid;
            rg.CollapseChanged += OnResultGridCollapseChanged;
        }
        LayoutResultGrids();
    }

    /// <summary>Empilha as grades de resultado dentro do host.</summary>
    private void LayoutResultGrids()
    {
        // Suspending layout avoids a relayout for every control removed and added.
        _resultsHost.SuspendLayout();
        // Tira do host as grades e descarta separadores e painéis avulsos.
        foreach (Control c in _resultsHost.Controls.Cast<Control>().ToList())
        {
            _resultsHost.Controls.Remove(c);
            // Grids are detached but not disposed so they can be re-added; stray splitters and
            // panels are disposed.
            if ((c is Splitter || c is Panel) && c is not ResultGrid) c.Dispose();
        }
        _resultsHost.AutoScroll = true;

        // Insere com Dock=Top em ordem reversa, para que a primeira grade
        // fique no topo.
        for (int i = _grids.Count - 1; i >= 0; i--)
        {
            var g = _grids[i];
            g.Dock = DockStyle.Top;
            // Each block's height comes from its collapsed state, preferred height and whether it
            // shows totals.
            g.Height = ResultGrid.LayoutHeight(
                g.IsCollapsed,
                g.PreferredHeight,
                g.HasTotals);
            _resultsHost.Controls.Add(g);
        }
        _resultsHost.ResumeLayout();
        // Rebuilt last so the side list follows the new grid order.
        RefreshResultNav();
    }

    /// <summary>Mantém a lista lateral sincronizada com as grades (mesma ordem).</summary>
    private void RefreshResultNav()
    {
        // The selection is restored by position, not by grid, after the items are rebuilt.
        var sel = _resultNav.SelectedIndex;
        _resultNav.BeginUpdate();
        _resultNav.Items.Clear();
        foreach (var g in _grids)
            _resultNav.Items.Add(g.Title);
        _resultNav.EndUpdate();

        // The side list appears only with two or more results.
        _resultNav.Visible = _grids.Count >= 2;
        if (sel >= 0 && sel < _resultNav.Items.Count)
        {
            _resultNav.SelectedIndexChanged -= OnNavSelectionChanged;   // só restaura a seleção: não navega (expandiria a grade recolhida)
            _resultNav.SelectedIndex = sel;
            _resultNav.SelectedIndexChanged += OnNavSelectionChanged;
        }
    }

    /// <summary>Vai ao resultado selecionado na lista lateral.</summary>
    private void GoToSelectedResult()
    {
        var i = _resultNav.SelectedIndex;
        if (i < 0 || i >= _grids.Count) return;
        var rg = _grids[i];
        // raiseEvent true expands the block through OnResultGridCollapseChanged, which also
        // relayouts and saves the collapsed set.
        if (rg.IsCollapsed) rg.SetCollapsed(false, raiseEvent: true);
        // Any exception from ScrollControlIntoView is swallowed.
        try { _resultsHost.ScrollControlIntoView(rg); } catch { }
        // Marks only the chosen grid as active.
        for (var k = 0; k < _grids.Count; k++)
            _grids[k].SetActive(k == i);
    }

    /// <summary>Clique numa grade de resultado: sincroniza a seleção da lista.</summary>
    private void SelectInNav(ResultGrid rg)
    {
        // Called from a grid's Activated event; grids not in _grids are ignored.
        var i = _grids.IndexOf(rg);
        if (i < 0) return;
        for (var k = 0; k < _grids.Count; k++)
            _grids[k].SetActive(k == i);
        // The handler is detached while setting the index, so the click does not re-run
        // navigation.
        if (_resultNav.SelectedIndex != i && i < _resultNav.Items.Count)
        {
            _resultNav.SelectedIndexChanged -= OnNavSelectionChanged;
            _resultNav.SelectedIndex = i;
            _resultNav.SelectedIndexChanged += OnNavSelectionChanged;
        }
    }

    private void OnNavSelectionChanged(object? sender, EventArgs e) => GoToSelectedResult();

    /// <summary>Sobe/desce a grade de resultado ativa na aba atual.</summary>
    public void MoveSelectedResult(int delta)
    {
        if (_grids.Count < 2) return;
        // Source is the focused grid, then the side-list selection, then the first grid. With 3
        // grids, the last one focused and delta +1, the target clamps to 2, equal to the source,
        // so nothing moves.
        var from = _grids.FindIndex(g => g.GridFocused);
        if (from < 0) from = _resultNav.SelectedIndex;
        if (from < 0) from = 0;
        var to = Math.Clamp(from + delta, 0, _grids.Count - 1);
        if (to == from || !ResultReorder.Move(_grids, from, to)) return;
        LayoutResultGrids();           // re-empilha as grades na nova ordem
        // The selection handler is attached here, so this also runs GoToSelectedResult, expanding
        // and scrolling to the moved block.
        _resultNav.SelectedIndex = to; // sincroniza a lista lateral
        _setStatus($"Resultado movido para a posição {to + 1}.", false);
    }

    /// <summary>Solta uma grade na lista lateral para reordenar (drag-and-drop nativo do WinForms).</summary>
    private void OnResultNavDragDrop(object? sender, DragEventArgs e)
    {
        // Read and reset right away so a stale index cannot drive a later drop.
        var from = _navDragIndex;
        _navDragIndex = -1;
        if (from < 0) return;
        // DragEventArgs holds screen coordinates, hence PointToClient.
        var to = _resultNav.IndexFromPoint(_resultNav.PointToClient(new Point(e.X, e.Y)));
        if (to < 0) to = _grids.Count - 1; // soltou fora da lista → vai pro fim
        if (!ResultReorder.Move(_grids, from, to)) return;
        LayoutResultGrids();
        _resultNav.SelectedIndex = to;
        _setStatus($"Resultado movido para a posição {to + 1}.", false);
    }

    private void CloseResultGrid(ResultGrid rg)
    {
        // Events are unhooked before the grid is disposed; a grid not in the list is ignored.
        if (!_grids.Remove(rg)) return;
        rg.CloseRequested -= CloseResultGrid;
        rg.CollapseChanged -= OnResultGridCollapseChanged;
        rg.LayoutChanged -= OnLayoutChanged;
        rg.Activated -= SelectInNav;
        // Relayout detaches the grid from the host before Dispose.
        LayoutResultGrids();
        rg.Dispose();
        // Collapsed positions are recomputed after the shift, and OnLayoutChanged rebuilds sums
        // and order and raises the layout event.
        SyncCollapsedResultIndexes();
        OnLayoutChanged();
    }

    private void OnResultGridCollapseChanged(ResultGrid rg)
    {
        SyncCollapsedResultIndexes();
        LayoutResultGrids();
        AnalysisLayoutChanged?.Invoke();
        _setStatus(
            rg.IsCollapsed ? "Resultado recolhido. Clique em + para expandir." : "Resultado expandido.",
            false);
    }

    /// <summary>
    /// Rebuilt from current positions so the stored indexes match the new order after a close or
    /// collapse.
    /// </summary>
    private void SyncCollapsedResultIndexes()
    {
        _collapsedResultIndexes.Clear();
        for (var i = 0; i < _grids.Count; i++)
            if (_grids[i].IsCollapsed) _collapsedResultIndexes.Add(i);
    }

    private ResultGrid NewResultGrid(QueryOutcome outcome, string title, string source)
    {
        // A grid can report status, insert SQL into this editor and run modification SQL through
        // the owner, bound to this tab.
        var rg = new ResultGrid(
            _setStatus,
            InsertSqlFromGrid,
            sql => _executeGridModify(this, sql));
        rg.Bind(outcome, title, source);
        rg.ApplyTheme(_theme);
        // A new grid takes on the tab-wide column order and summed columns.
        rg.ApplyColumnOrder(_columnOrder);
        rg.ApplySummed(_summedCols);
        rg.LayoutChanged += OnLayoutChanged;
        rg.Activated += SelectInNav;
        _grids.Add(rg);
        return rg;
    }

    private void InsertSqlFromGrid(string sql)
    {
        // Blank SQL is ignored; the snapshot lets Undo return to the text before the insert.
        if (string.IsNullOrWhiteSpace(sql)) return;
        SnapshotEditor();
        Editor.SelectedText = sql;
        Editor.Focus();
    }

    private static int BlockHeight(QueryOutcome o)
    {
        // Non-row outcomes get 64px. Row outcomes count at most 16 rows at 22px each, clamped to
        // [MinimumExpandedHeight, 460]: 5 rows give 174, and 16 or more give 416.
        if (o.Kind != QueryOutcome.ResultKind.Rows) return 64;
        var rows = (int)Math.Min(o.RowCount, 16);
        return Math.Clamp(64 + rows * 22, ResultGrid.MinimumExpandedHeight, 460);
    }

    public void ClearGrid()
    {
        // Disposes every host control, grids included, before emptying the list; saved heights and
        // collapsed positions are kept.
        foreach (Control c in _resultsHost.Controls.Cast<Control>().ToList())
            c.Dispose();
        _resultsHost.Controls.Clear();
        _grids.Clear();
        RefreshResultNav();
    }

    public void OpenColumnFinder()
    {
        // Targets the focused grid, or the single grid when there is only one.
        var g = _grids.FirstOrDefault(x => x.GridFocused)
                ?? (_grids.Count == 1 ? _grids[0] : null);
        if (g is null)
        {
            _setStatus("Clique numa coluna da grade e tecle Ctrl+Shift+F.", false);
            return;
        }
        g.ShowColumnFinder();
    }

    /// <summary>F6 — soma a coluna da grade focada (ou remove a soma).</summary>
    public void SumCurrentGridColumn()
    {
        // Same target rule as OpenColumnFinder.
        var g = _grids.FirstOrDefault(x => x.GridFocused)
                ?? (_grids.Count == 1 ? _grids[0] : null);
        if (g is null)
        {
            _setStatus("Clique numa coluna da grade e tecle F6 para somar.", false);
            return;
        }
        g.SumCurrentColumn();
    }

    private static string ResultTitle(QueryOutcome o, int index, int total, string source = "")
    {
        // Numbered only with several results, e.g. "Resultado 2 — src — 10 linha(s)  ·  35 ms";
        // any kind other than rows or non-query is shown as an error.
        var baseTitle = total > 1 ? $"Resultado {index}" : "Resultado";
        var src = string.IsNullOrWhiteSpace(source) ? "" : " — " + source;
        return o.Kind switch
        {
            QueryOutcome.ResultKind.Rows =>
                $"{baseTitle}{src} — {o.RowCount} linha(s)" + (o.Truncated ? " (limitado)" : "") +
                $"  ·  {o.ElapsedMs} ms",
            QueryOutcome.ResultKind.NonQuery =>
                $"{baseTitle}{src} — {o.AffectedRows} registro(s) afetado(s)  ·  {o.ElapsedMs} ms",
            _ => $"{baseTitle}{src} — Erro: {o.Error}"
        };
    }

    public void ApplyTheme(Theme t)
    {
        _theme = t;
        BackColor = t.Chrome;
        _split.BackColor = t.Border;
        _resultsHost.BackColor = t.GridBack;
        _resultNav.BackColor = t.ListBack;
        _resultNav.ForeColor = t.ListText;

        Editor.BackColor = t.EditorBack;
        Editor.ForeColor = t.EditorText;
        Editor.IndentBackColor = t.Chrome;
        Editor.LineNumberColor = t.IsDark ? Color.FromArgb(133, 133, 133) : Color.Teal;
        Editor.CurrentLineColor = t.AltRowBack;
        Editor.CaretColor = t.EditorText;
        Editor.SelectionColor = t.SelectionBack;
        Editor.ServiceLinesColor = t.Border;
        // Colours come from the theme, so all text is re-highlighted.
        _syntax.SetTheme(t);
        _syntax.HighlightAll();

        _ac.BackColor = t.ListBack;
        _ac.ForeColor = t.ListText;
        _ac.SelectedColor = t.SelectionBack;
        _ac.HoveredColor = t.AltRowBack;
        _mentionAc.BackColor = t.ListBack;
        _mentionAc.ForeColor = t.ListText;
        _mentionAc.SelectedColor = t.SelectionBack;
        _mentionAc.HoveredColor = t.AltRowBack;

        // Existing grids follow the new theme; NewResultGrid applies it to grids created later.
        foreach (var g in _grids)
            g.ApplyTheme(t);
    }
}
