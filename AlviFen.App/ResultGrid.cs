/*
 * Shows one query result as a collapsible, resizable framed panel with a title bar, an optional
 * totals line and a virtual DataGridView that reads cells on demand from a list of string rows.
 * Bind loads a QueryOutcome and resets sort, totals and edit state. Context menus on the headers
 * and cells work from the selection through SelectedGridColumns, which turns it into
 * GridSelectedColumn lists for GridSqlBuilder to make SQL, clipboard text or Excel HTML. When
 * Modify is on, edits become UPDATE statements run through the host's callback, and the row list
 * is kept or rolled back depending on the result. The host is told about closing, collapsing,
 * activation and layout changes through events, and it restores saved sums and column order with
 * ApplySummed and ApplyColumnOrder after Bind.
 */
namespace AlviFen.App;

using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using AlviFen.Core.Exporting;
using AlviFen.Core.Ipc;
using Timer = System.Windows.Forms.Timer;

// Cada query gera um ResultGrid: um quadro com cabeçalho (título), botões de recolher e
// fechar, e sua própria grade com scroll.
//
// A grade é virtual: o DataGridView só renderiza as células visíveis a partir de uma lista
// de linhas. Exportação CSV sempre usa a lista completa, independente do que está na tela.
public sealed class ResultGrid : UserControl
{
    /// <summary>
    /// Height of the title bar, and so the height of a collapsed panel before totals are added.
    /// </summary>
    public const int CollapsedHeight = 28;
    /// <summary>
    /// Tall enough for the two lines that HeaderText writes, the column name above its type, since
    /// header wrapping is on and resizing is off.
    /// </summary>
    public const int ColumnHeaderHeight = 58;
    public const int MinimumExpandedHeight = 160;

    /// <summary>
    /// Height of the visible grip panel under the grid; BottomResizeGrip below is the separate hit
    /// band at the bottom of the grid and of the panel itself.
    /// </summary>
    public const int ResizeGripHeight = 8;
    private const int TotalsHeight = 22;
    private const int BottomResizeGrip = 10;
    /// <summary>
    /// Horizontal step between indicator dots; it sets both where DrawIndicatorDot places each dot
    /// and how much header padding IndicatorTextPadding leaves for them.
    /// </summary>
    private const int IndicatorDotSpacing = 10;

    private readonly Label _header;
    private readonly Button _collapse;
    private readonly Button _close;
    private readonly Label _totals;
    private readonly Panel _resizeGrip;
    private readonly DataGridView _grid;
    /// <summary>
    /// Host callback that shows a status message; the bool is true for errors.
    /// </summary>
    private readonly Action<string, bool> _setStatus;
    private readonly Action<string> _insertSql;
    /// <summary>
    /// Runs a generated UPDATE against the database; when it is null, Modify is never offered.
    /// </summary>
    private readonly Func<string, Task<GridModifyResult>>? _executeModify;

    private bool _active;
    /// <summary>
    /// Backing store for the virtual grid, in display order; sorting reorders this list in place,
    /// and CSV, TSV and totals always read the whole list.
    /// </summary>
    private List<string[]> _rows = new();
    private List<string> _colNames = new();
    private List<string> _colTypes = new();
    private List<ColumnIndicators> _colIndicators = new();
    /// <summary>
    /// Indexes into _colNames of the columns whose totals are shown; these are model indexes, not
    /// display positions, so they stay valid when the user drags columns.
    /// </summary>
    private readonly HashSet<int> _summed = new();
    private int _sortColumn = -1;           // -1 = ordem natural (saída da query)
    private bool _sortAscending = true;
    /// <summary>
    /// The one open cell or message viewer, closed before a new one opens.
    /// </summary>
    private TextViewerForm? _viewer;
    private Theme _theme = Theme.Dark;
    /// <summary>
    /// Table name that Bind receives, trimmed; it drives Modify and the table name in generated
    /// SQL, with "Tabela" used when it is blank.
    /// </summary>
    private string _source = "";
    private bool _modifyEnabled;
    /// <summary>
    /// Set while an UPDATE is awaited, so a second cell push during that time is ignored.
    /// </summary>
    private bool _pushingCellValue;
    /// <summary>
    /// Set when CellMouseDown has already opened the column menu, so the header click that follows
    /// does not open it again.
    /// </summary>
    private bool _columnMenuOnMouseDown;
    private bool _resizingFromBottom;
    private int _resizeStartY;
    private int _resizeStartHeight;
    /// <summary>
    /// Stays true from the constructor until the first ApplyColumnOrder call, so columns added
    /// during Bind do not raise LayoutChanged before the host applies a saved order.
    /// </summary>
    private bool _suppressLayoutEvents;

    public event Action<ResultGrid>? CloseRequested;
    public event Action<ResultGrid>? CollapseChanged;
    public event Action<ResultGrid>? Activated;

    public string Title => _header.Text;

    public void SetActive(bool active)
    {
        _active = active;
        // The header is colored from the current theme, so ApplyTheme calls the same helper to
        // keep an active panel highlighted.
        ApplyHeaderColors();
    }

    private void ApplyHeaderColors()
    {
        _header.BackColor = _active ? _theme.SelectionBack : _theme.HeaderBack;
        _header.ForeColor = _active ? _theme.SelectionText : _theme.HeaderText;
    }

    public int PreferredHeight { get; set; }
    public bool IsCollapsed { get; private set; }
    public bool HasTotals => _summed.Count > 0;
    /// <summary>
    /// Raised when sums or column order change, so the host can save or re-lay out the panel;
    /// ApplySummed and ApplyColumnOrder restore state without raising it.
    /// </summary>
    public event Action? LayoutChanged;

    public List<string> SummedColumnNames()
        => _summed.Where(i => i < _colNames.Count).Select(i => _colNames[i]).ToList();

    public List<string> ColumnOrder()
        => _grid.Columns.Cast<DataGridViewColumn>()
            .OrderBy(c => c.DisplayIndex)
            .Select(c => ColumnName(c.Index))
            .ToList();

    public void ApplySummed(IEnumerable<string> names)
    {
        // Names are matched without regard to case; saved names with no matching column are
        // dropped.
        var wanted = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _summed.Clear();
        for (int i = 0; i < _colNames.Count; i++)
            if (wanted.Contains(_colNames[i])) _summed.Add(i);
        RecomputeTotals();
    }

    public void ApplyColumnOrder(IReadOnlyList<string> order)
    {
        // A later Bind resets neither the saved order nor this flag, so the host calls this after
        // each Bind to make the grid report drags.
        if (order.Count == 0 || _grid.Columns.Count == 0) { _suppressLayoutEvents = false; return; }   // sem ordem salva: a grade já pronta passa a avisar
        _suppressLayoutEvents = true;
        try
        {
            int di = 0;
            foreach (string name in order)
            {
                // Looks the column up by name, so a saved order still works when the query returns
                // columns in another sequence or leaves some out.
                var col = _grid.Columns.Cast<DataGridViewColumn>()
                    .FirstOrDefault(c => ColumnName(c.Index) == name);
                if (col is null) continue;
                // Names in the saved list that match nothing do not advance di; the clamp keeps
                // the index in range when the saved list is longer than the grid, and any
                // exception from the grid is ignored.
                try { col.DisplayIndex = Math.Min(di, _grid.Columns.Count - 1); } catch { }
                di++;
            }
        }
        finally { _suppressLayoutEvents = false; }
    }

    public ResultGrid(
        Action<string, bool> setStatus,
        Action<string> insertSql,
        Func<string, Task<GridModifyResult>>? executeModify = null)
    {
        _setStatus = setStatus;
        _insertSql = insertSql;
        _executeModify = executeModify;
        // Turned off again only by ApplyColumnOrder.
        _suppressLayoutEvents = true;

        // Cabeçalho (título + recolher/fechar), totais, alça de redimensionar e a grade virtual.
        _header = new Label { Dock = DockStyle.Top, Height = CollapsedHeight, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        _collapse = new Button { Text = "-", Dock = DockStyle.Right, Width = 28, FlatStyle = FlatStyle.Flat, TabStop = false };
        _close = new Button { Text = "✕", Dock = DockStyle.Right, Width = 28, FlatStyle = FlatStyle.Flat, TabStop = false };
        _collapse.FlatAppearance.BorderSize = 0; _close.FlatAppearance.BorderSize = 0;
        _header.Controls.Add(_collapse); _header.Controls.Add(_close);
        _header.ContextMenuStrip = new ContextMenuStrip();
        _header.ContextMenuStrip.Items.Add("Copiar mensagem", null, OnCopyMessageClick);
        _header.ContextMenuStrip.Items.Add("Ver mensagem...", null, OnViewMessageClick);
        _totals = new Label { Dock = DockStyle.Bottom, Height = TotalsHeight, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Visible = false };
        // HSplit cursor marks it as a vertical resize handle.
        _resizeGrip = new Panel { Dock = DockStyle.Bottom, Height = ResizeGripHeight, Cursor = Cursors.HSplit };
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, VirtualMode = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            AllowUserToOrderColumns = true, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = ColumnHeaderHeight,
        };
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.RowTemplate.Height = 22;

        _header.Click += OnTitleClick;
        _header.DoubleClick += OnTitleDoubleClick;
        _collapse.Click += OnCollapseClick;
        _close.Click += OnCloseClick;
        _totals.DoubleClick += OnTotalsDoubleClick;
        // The resize handlers are attached to the grip, the grid and the panel itself, so dragging
        // works from the grip and from the bottom band of the grid or panel.
        foreach (Control c in new Control[] { _resizeGrip, _grid, this })
        {
            c.MouseMove += OnResizeGripMouseMove;
            c.MouseDown += OnResizeGripMouseDown;
            c.MouseUp += OnResizeGripMouseUp;
        }
        _grid.CellPainting += OnCellPainting;
        _grid.CellValueNeeded += OnCellValueNeeded;
        _grid.CellValuePushed += OnCellValuePushed;
        // Left click sorts. For a right click the menu opens here only when CellMouseDown has not
        // already opened it, and the flag is cleared after every header click so it never carries
        // over to the next one.
        _grid.ColumnHeaderMouseClick += (s, e) =>
        {
            if (e.Button == MouseButtons.Left) OnColumnHeaderClick(s, e);
            else if (e.Button == MouseButtons.Right && !_columnMenuOnMouseDown) ShowColumnMenu(e.ColumnIndex);   // Mono: sem CellMouseDown no cabeçalho
            _columnMenuOnMouseDown = false;
        };
        _grid.CellMouseDown += OnCellMouseDown;
        _grid.CellDoubleClick += OnCellDoubleClick;
        _grid.KeyDown += OnGridKeyDown;
        _grid.Enter += OnGridEnter;
        _grid.ColumnDisplayIndexChanged += OnColumnLayoutChanged;

        // The Fill grid is added first so the docking pass gives it only the space left after the
        // header, grip and totals dock to their edges.
        Controls.Add(_grid);
        Controls.Add(_totals);
        Controls.Add(_resizeGrip);
        Controls.Add(_header);
    }

    public void Bind(QueryOutcome outcome, string title, string source = "")
    {
        _header.Text = title;
        // Expands without raising CollapseChanged, since a new result is shown expanded and the
        // host is the one binding it.
        SetCollapsed(false, false);
        _source = source.Trim();
        // Modify is reset on every Bind; the user has to turn it on again for each new result.
        _modifyEnabled = false;
        _grid.ReadOnly = true;
        // RowCount goes to zero before the columns are cleared, so the virtual grid stops asking
        // for cells of the previous result.
        _grid.RowCount = 0;
        _grid.Columns.Clear();
        _sortColumn = -1;
        _summed.Clear();
        _totals.Visible = false;

        if (outcome.Kind == QueryOutcome.ResultKind.Rows)
        {
            // Holds the outcome's own row list, so later sorting and successful edits change that
            // list too.
            _rows = outcome.Rows;
            // Empty column names become "(col)" so headers, menus and generated SQL always have
            // some text.
            _colNames = outcome.Columns.Select(c => string.IsNullOrEmpty(c.Name) ? "(col)" : c.Name).ToList();
            _colTypes = outcome.Columns.Select(c => c.DisplayType).ToList();
            _colIndicators = outcome.Columns.Select(ColumnIndicators.From).ToList();
            DataGridViewColumn[] cols = new DataGridViewColumn[outcome.Columns.Count];
            for (int i = 0; i < outcome.Columns.Count; i++)
            {
                var indicators = _colIndicators[i];
                // Left padding pushes the header text to the right of the PK/FK/index dots that
                // OnCellPainting draws.
                int headerTextPadding = IndicatorTextPadding(indicators);
                cols[i] = new DataGridViewTextBoxColumn
                {
                    HeaderText = HeaderText(i),
                    SortMode = DataGridViewColumnSortMode.Programmatic,
                };
                cols[i].HeaderCell.Style.Padding = new Padding(headerTextPadding, 0, 0, 0);
                cols[i].HeaderCell.ToolTipText = MetadataIndicatorTooltip(indicators);
            }
            // AddRange is skipped for an empty array, for a rows result that has no columns.
            if (cols.Length > 0) _grid.Columns.AddRange(cols);
            _grid.RowCount = _rows.Count;
            _grid.Visible = true;
            try
            {
                // Sizes only to the cells on screen, so a large result does not cause a value
                // request for every row; any failure is ignored and default widths stay.
                _grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
            }
            catch
            {
            }
            if (_grid.Columns.Count > 0)
                try { _grid.FirstDisplayedScrollingColumnIndex = 0; } catch { }
        }
        else
        {
            // For an outcome without rows, such as a message, all column state is emptied so later
            // index checks see no columns, and only the header text remains.
            _rows = new List<string[]>();
            _colNames = new List<string>();
            _colTypes = new List<string>();
            _colIndicators = new List<ColumnIndicators>();
            _grid.Visible = false;
        }
    }

    /// <summary>
    /// Public forms that take a ColumnInfo directly and reuse the same rules as the header
    /// painting.
    /// </summary>
    public static int MetadataIndicatorCount(ColumnInfo column)
        => MetadataIndicatorCount(ColumnIndicators.From(column));

    public static string MetadataIndicatorTooltip(ColumnInfo column)
        => MetadataIndicatorTooltip(ColumnIndicators.From(column));

    private static int MetadataIndicatorCount(ColumnIndicators indicators)
        => (indicators.PrimaryKey ? 1 : 0)
            + (indicators.ForeignKey ? 1 : 0)
            + (indicators.Indexed ? 1 : 0);

    private static string MetadataIndicatorTooltip(ColumnIndicators indicators)
    {
        var parts = new List<string>();
        if (indicators.PrimaryKey) parts.Add("PK: chave primária");
        if (indicators.ForeignKey) parts.Add("FK: chave estrangeira");
        if (indicators.Indexed) parts.Add("IDX: participa de índice");
        // Joins only the flags that are set, so a column with no flags gets an empty tooltip.
        return string.Join(" | ", parts);
    }

    private static int IndicatorTextPadding(ColumnIndicators indicators)
    {
        int count = MetadataIndicatorCount(indicators);
        // Each dot is 7 pixels wide at a 10-pixel step from a 5-pixel start; with two flags the
        // padding is 6 + 2 × 10 = 26, and the second dot ends at 15 + 7 = 22, so the text starts
        // clear of it.
        return count == 0 ? 0 : 6 + (count * IndicatorDotSpacing);
    }

    private void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Only header cells (RowIndex -1) for known columns are painted here; data cells and the
        // top-left corner keep default painting.
        if (e.RowIndex != -1 || e.ColumnIndex < 0 || e.ColumnIndex >= _colIndicators.Count) return;

        var indicators = _colIndicators[e.ColumnIndex];
        if (MetadataIndicatorCount(indicators) == 0) return;
        if (e.Graphics is null) return;

        // Draws the normal header first (background, wrapped text, sort glyph), then the dots on
        // top, and sets Handled so the grid does not paint over them.
        e.Paint(e.ClipBounds, e.PaintParts);
        DrawHeaderIndicators(e.Graphics, e.CellBounds, indicators);
        e.Handled = true;
    }

    private static void DrawHeaderIndicators(Graphics g, Rectangle bounds, ColumnIndicators indicators)
    {
        int x = bounds.Left + 5;
        int y = bounds.Top + 8;
        // Dots are always drawn in the order PK, FK, index, each moving x by one step, so their
        // position depends on which flags are set.
        if (indicators.PrimaryKey) DrawIndicatorDot(g, ref x, y, Color.FromArgb(224, 64, 64));
        if (indicators.ForeignKey) DrawIndicatorDot(g, ref x, y, Color.FromArgb(242, 190, 54));
        if (indicators.Indexed) DrawIndicatorDot(g, ref x, y, Color.FromArgb(70, 150, 245));
    }

    private static void DrawIndicatorDot(Graphics g, ref int x, int y, Color color)
    {
        // A new brush and pen for each dot, released as soon as the dot is drawn.
        using var brush = new SolidBrush(color);
        using var border = new Pen(Color.FromArgb(180, 20, 20, 20));
        g.FillEllipse(brush, x, y, 7, 7);
        g.DrawEllipse(border, x, y, 7, 7);
        x += IndicatorDotSpacing;
    }

    /// <summary>
    /// Height the host should give the panel. Collapsed with totals is 28 + 22 = 50 so the totals
    /// line, docked top when collapsed, stays visible; expanded, a preferred 100 becomes the 160
    /// minimum.
    /// </summary>
    public static int LayoutHeight(bool isCollapsed, int preferredHeight, bool hasTotals = false)
        => isCollapsed
            ? CollapsedHeight + (hasTotals ? TotalsHeight : 0)
            : Math.Max(preferredHeight, MinimumExpandedHeight);

    public static bool IsBottomResizeGripHit(int height, int y)
        => height > BottomResizeGrip && y >= height - BottomResizeGrip;

    private void ToggleCollapsed()
    {
        SetCollapsed(!IsCollapsed, raiseEvent: true);
    }

    public void SetCollapsed(bool collapsed, bool raiseEvent = true)
    {
        IsCollapsed = collapsed;
        ApplyCollapsedState();
        // Bind passes false so loading a result does not notify the host; the header double-click
        // and the collapse button pass true.
        if (raiseEvent) CollapseChanged?.Invoke(this);
    }

    private void ApplyCollapsedState()
    {
        _collapse.Text = IsCollapsed ? "+" : "-";
        // Grid and grip stay hidden when there are no rows, even when expanded, so a message-only
        // result shows just its header.
        _grid.Visible = !IsCollapsed && _rows.Count > 0;
        _resizeGrip.Visible = !IsCollapsed && _rows.Count > 0;
        // Collapsed, the totals line moves to the top under the header so it shows inside the
        // collapsed height that LayoutHeight reserves.
        _totals.Dock = IsCollapsed ? DockStyle.Top : DockStyle.Bottom;
        _totals.Visible = _summed.Count > 0;
    }

    private void OnCellValueNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        // The grid can ask for rows outside the list while RowCount is being changed; those cells
        // and short rows stay empty.
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
        var row = _rows[e.RowIndex];
        if (e.ColumnIndex >= 0 && e.ColumnIndex < row.Length) e.Value = row[e.ColumnIndex];
    }

    private void OnColumnHeaderClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        int col = e.ColumnIndex;
        // Sorting is ignored on an empty result; the same column flips direction, and a new column
        // starts ascending.
        if (col < 0 || _rows.Count == 0) return;

        if (_sortColumn == col) _sortAscending = !_sortAscending;
        else { _sortColumn = col; _sortAscending = true; }

        // The column's reported type decides whether cells are compared as dates or as numbers.
        bool dateColumn = IsDateTimeType(col < _colTypes.Count ? _colTypes[col] : "");
        // Sorts the backing list itself, so CSV, TSV and totals follow the new order and the
        // virtual grid only needs to repaint.
        _rows.Sort((a, b) =>
        {
            string? x = col < a.Length ? a[col] : null;
            string? y = col < b.Length ? b[col] : null;
            int c = CompareCell(x, y, dateColumn);
            return _sortAscending ? c : -c;
        });

        // The glyph is cleared on every column first so only the sorted column shows an arrow.
        foreach (DataGridViewColumn c in _grid.Columns) c.HeaderCell.SortGlyphDirection = SortOrder.None;
        _grid.Columns[col].HeaderCell.SortGlyphDirection = _sortAscending ? SortOrder.Ascending : SortOrder.Descending;
        _grid.Invalidate();
    }

    public static int CompareCell(string? x, string? y, bool dateColumn)
    {
        // Order of tests: identical strings are equal; null or empty sorts before any value; then
        // dates or numbers; and text without case as the last resort.
        if (string.Equals(x, y, StringComparison.Ordinal)) return 0;
        if (x is null or "") return y is null or "" ? 0 : -1;
        if (y is null or "") return 1;
        if (dateColumn)
        {
            bool xd = TryDate(x, out var xdt), yd = TryDate(y, out var ydt);
            // Two parseable dates compare as dates. When only one parses, the parsed one sorts
            // after the other; when neither parses, the comparison falls through to text.
            if (xd && yd) return xdt.CompareTo(ydt);
            if (xd != yd) return xd ? 1 : -1;
        }
        else
        {
            // Both sides must parse as numbers, so "10" sorts after "9" instead of before it as
            // text would; a number against text falls back to text.
            if (TryNum(x, out double xn) && TryNum(y, out double yn)) return xn.CompareTo(yn);
        }
        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDateTimeType(string columnType)
    {
        string lc = (columnType ?? "").ToLowerInvariant();
        // A substring test, so type names such as datetime, timestamp or a time zone type all
        // count as date columns.
        return lc.Contains("date") || lc.Contains("time");
    }

    public static bool TryDate(string? s, out DateTime dt)
    {
        dt = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        // Tries pt-BR first so slash dates are read day-first, then the invariant culture for
        // ISO-style and month-first text.
        return DateTime.TryParse(s, PtBr, DateTimeStyles.None, out dt)
            || DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
    }

    private void OnCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        // Right-click on a header opens the column menu here and sets the flag that makes the
        // header click handler skip its own menu.
        if (e.RowIndex == -1 && e.ColumnIndex >= 0)
        {
            _columnMenuOnMouseDown = true;
            ShowColumnMenu(e.ColumnIndex);
            return;
        }
        if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
        {
            // A right-click on an unselected cell makes it the only selection, so the menu acts on
            // it; on a selected cell the current multi-cell selection is kept for the menu.
            if (!_grid[e.ColumnIndex, e.RowIndex].Selected)
            {
                _grid.ClearSelection();
                _grid.CurrentCell = _grid[e.ColumnIndex, e.RowIndex];
                _grid[e.ColumnIndex, e.RowIndex].Selected = true;
            }
            BuildGridMenu(e.ColumnIndex, e.RowIndex).Show(Cursor.Position);
        }
    }

    private void OnResizeGripMouseMove(object? sender, MouseEventArgs e)
    {
        // While dragging, height follows the cursor's screen Y from where the drag started, so it
        // keeps working when the pointer leaves the control; the floor is 80 pixels.
        if (_resizingFromBottom)
        {
            int delta = Cursor.Position.Y - _resizeStartY;
            PreferredHeight = Math.Max(80, _resizeStartHeight + delta);
            Height = PreferredHeight;
            return;
        }

        // Resizing is offered only when the panel is docked to the top; otherwise the cursor is
        // reset to the default arrow.
        if (Dock == DockStyle.Top && sender is Control gripControl && IsResizeGripHit(gripControl, e.Y))
        {
            gripControl.Cursor = Cursors.HSplit;
            return;
        }

        if (sender is Control control)
            control.Cursor = Cursors.Default;
    }

    private void OnResizeGripMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || Dock != DockStyle.Top ||
            sender is not Control gripControl || !IsResizeGripHit(gripControl, e.Y))
            return;

        _resizingFromBottom = true;
        _resizeStartY = Cursor.Position.Y;
        _resizeStartHeight = Height;
        // Mouse capture makes later moves and the release go to the same control even when the
        // pointer leaves it.
        gripControl.Capture = true;
        gripControl.Cursor = Cursors.HSplit;
    }

    private void OnResizeGripMouseUp(object? sender, MouseEventArgs e)
    {
        // Ends the drag and releases capture; releases with no drag in progress are ignored.
        if (!_resizingFromBottom) return;
        _resizingFromBottom = false;
        if (sender is Control control) control.Capture = false;
    }

    private bool IsResizeGripHit(Control control, int y)
        => ReferenceEquals(control, _resizeGrip) || IsBottomResizeGripHit(control.Height, y);

    private void ShowColumnMenu(int col)
    {
        var menu = new ContextMenuStrip();
        // Column menus pass -1 as the row hint, so the rows come from the selection or the current
        // cell.
        menu.Items.Add(BuildGenerateMenu(col, -1));
        menu.Items.Add(BuildCopySpecialMenu(col, -1));
        menu.Items.Add(BuildExportMenu(col, -1));
        AddModifyMenuItem(menu);
        menu.Items.Add(new ToolStripSeparator());

        bool already = _summed.Contains(col);
        menu.Items.Add(already ? "Remover soma da coluna" : "Somar coluna (total)", null, (_, _) =>
        {
            // Toggles: Remove returns false when the column was not summed, and then it is added.
            if (!_summed.Remove(col)) _summed.Add(col);
            RecomputeTotals();
            LayoutChanged?.Invoke();
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Auto-ajustar largura", null, (_, _) =>
        {
            // Sizes to all cells of this column, so every row is measured, not just the visible
            // ones.
            try { _grid.AutoResizeColumn(col, DataGridViewAutoSizeColumnMode.AllCells); }
            catch { }
        });
        menu.Items.Add("Auto-ajustar todas as colunas", null, (_, _) =>
        {
            try { _grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells); }
            catch { }
        });
        if (_summed.Count > 0)
            menu.Items.Add("Limpar todos os totais", null, (_, _) => { _summed.Clear(); RecomputeTotals(); LayoutChanged?.Invoke(); });
        menu.Show(Cursor.Position);
    }

    private void RecomputeTotals()
    {
        // With no sums the totals line is hidden and emptied, which also returns the space it
        // took.
        if (_summed.Count == 0)
        {
            _totals.Visible = false;
            _totals.Text = "";
            return;
        }
        var parts = new List<string>();
        // Columns are listed in model index order, not display order, and every row is read, not
        // only the ones on screen.
        foreach (int i in _summed.OrderBy(i => i))
        {
            double sum = 0;
            int n = 0;
            foreach (var row in _rows)
            {
                // Only cells that parse as numbers count; n reports how many did. For "10", "abc"
                // and "2.5" the sum is 12.5 with n = 2, shown in an English culture as "Σ name:
                // 12.5 (2)".
                if (i < row.Length && TryNum(row[i], out double d)) { sum += d; n++; }
            }
            string name = i < _colNames.Count ? _colNames[i] : $"col{i}";
            parts.Add($"Σ {name}: {sum.ToString("#,##0.######", System.Globalization.CultureInfo.CurrentCulture)} ({n})");
        }
        _totals.Text = string.Join("      ", parts);
        // Reapplies visibility, which shows the totals line and moves it top or bottom according
        // to the collapsed state.
        ApplyCollapsedState();
    }

    private static bool TryNum(string? s, out double d)
    {
        d = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        // Tries invariant parsing first, then the current culture with any style. In a culture
        // where the comma is the decimal mark, "1,5" fails the invariant pass (Float allows no
        // group separators) and is read as 1.5 by the second.
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)
            || double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d);
    }

    private void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count || e.ColumnIndex < 0) return;
        var row = _rows[e.RowIndex];
        string? value = e.ColumnIndex < row.Length ? row[e.ColumnIndex] : null;
        string columnName = ColumnName(e.ColumnIndex);
        // Only one viewer is kept; the old one is closed before the new one opens.
        try { _viewer?.Close(); } catch { }
        var viewer = new TextViewerForm(columnName, value);
        // Clears the field only when this same viewer closes, so an older viewer closing late does
        // not clear the newer one.
        viewer.FormClosed += (_, _) => { if (ReferenceEquals(_viewer, viewer)) _viewer = null; };
        _viewer = viewer;
        viewer.Show(FindForm());
    }

    public bool GridFocused => _grid.Focused;

    public void ShowColumnFinder()
    {
        if (_grid.Columns.Count == 0 || _colNames.Count == 0) return;
        // The anchor is the current cell's column, else the first selected cell's; with neither,
        // the target is the last display position.
        var finderAnchor = _grid.CurrentCell?.OwningColumn
            ?? (_grid.SelectedCells.Count > 0 ? _grid.SelectedCells[0].OwningColumn : null);
        int preservedDisplayIndex = finderAnchor is null
            ? _grid.Columns.Count - 1
            : finderAnchor.DisplayIndex;
        using var finder = new ColumnFinderForm(_colNames, _theme);
        if (finder.ShowDialog(FindForm()) != DialogResult.OK) return;
        // SelectedIndex points into _colNames, which matches the grid's column index because Bind
        // creates the columns in that order.
        if (finder.SelectedIndex < 0 || finder.SelectedIndex >= _grid.Columns.Count) return;
        var chosen = _grid.Columns[finder.SelectedIndex];
        chosen.Visible = true;
        try
        {
            // Places the chosen column just before the anchor column; the column is made visible
            // first in case it was hidden.
            chosen.DisplayIndex = ColumnMoveTarget(
                chosen.DisplayIndex,
                preservedDisplayIndex,
                _grid.Columns.Count);
        }
        catch { }
        _grid.Focus();
    }

    public void SumCurrentColumn()
    {
        if (_grid.Columns.Count == 0 || _rows.Count == 0)
        {
            _setStatus("Nada para somar nesta grade.", false);
            return;
        }

        // Unlike the column menu item, this only adds sums and never removes one already there.
        int current = _grid.CurrentCell?.ColumnIndex ?? -1;
        var indexes = SelectedColumnIndexes(current);
        if (indexes.Count == 0)
        {
            _setStatus("Selecione uma coluna da grade para somar.", false);
            return;
        }

        foreach (int index in indexes)
            _summed.Add(index);

        RecomputeTotals();
        LayoutChanged?.Invoke();

        string names = string.Join(", ", indexes.Select(ColumnName));
        _setStatus("Total aplicado: " + names + ".", false);
    }

    public static int ColumnMoveTarget(int chosenDisplayIndex, int currentDisplayIndex, int columnCount)
    {
        // Moving a column from the left shifts every column after it one place left, so one is
        // taken off. With the chosen column at 1 and the anchor at 4 the target is 3; from 5 to an
        // anchor at 2 it is 2; both end just before the anchor.
        int target = chosenDisplayIndex < currentDisplayIndex
            ? currentDisplayIndex - 1
            : currentDisplayIndex;
        // The Math.Max keeps the range valid when there are no columns.
        return Math.Clamp(target, 0, Math.Max(0, columnCount - 1));
    }

    /// <summary>
    /// Copy of the names given to the CSV writer.
    /// </summary>
    private List<string> Headers() => new(_colNames);

    private ContextMenuStrip BuildGridMenu(int colHint, int rowHint)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(BuildGenerateMenu(colHint, rowHint));
        menu.Items.Add(BuildCopySpecialMenu(colHint, rowHint));
        menu.Items.Add("Copiar", null, (_, _) => CopySelectedRaw(colHint, rowHint));
        menu.Items.Add("Copiar valor para SQL (texto/data/número)", null, (_, _) => CopyCellForSql());
        AddModifyMenuItem(menu);
        menu.Items.Add(BuildExportMenu(colHint, rowHint));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exportar CSV...", null, (_, _) => ExportCsv());
        menu.Items.Add("Copiar para Excel (TSV)", null, (_, _) => CopyTsv());
        menu.Items.Add("Ver célula...", null, (_, _) =>
        {
            var cell = _grid.CurrentCell;
            if (cell is not null)
                OnCellDoubleClick(_grid, new DataGridViewCellEventArgs(cell.ColumnIndex, cell.RowIndex));
        });
        return menu;
    }

    private ToolStripMenuItem BuildGenerateMenu(int colHint, int rowHint)
    {
        var generate = new ToolStripMenuItem("Generate");
        AddGenerate(generate, "SELECT", GridSqlOperation.Select, colHint, rowHint);
        AddGenerate(generate, "INSERT", GridSqlOperation.Insert, colHint, rowHint);
        AddGenerate(generate, "UPDATE", GridSqlOperation.Update, colHint, rowHint);
        AddGenerate(generate, "DELETE", GridSqlOperation.Delete, colHint, rowHint);
        AddGenerate(generate, "WHERE IN ()", GridSqlOperation.WhereIn, colHint, rowHint);
        AddGenerate(generate, "ORDER BY", GridSqlOperation.OrderBy, colHint, rowHint);
        AddGenerate(generate, "GROUP BY", GridSqlOperation.GroupBy, colHint, rowHint);
        AddGenerate(generate, "CREATE TABLE", GridSqlOperation.CreateTable, colHint, rowHint);
        return generate;
    }

    private void AddGenerate(ToolStripMenuItem parent, string text, GridSqlOperation operation, int colHint, int rowHint)
    {
        parent.DropDownItems.Add(text, null, (_, _) =>
        {
            // Columns and rows are read when the item is clicked, not when the menu is built.
            var columns = SelectedGridColumns(colHint, rowHint);
            string sql = GridSqlBuilder.BuildScript(SourceOrTable(), columns, operation);
            InsertGeneratedSql(sql);
        });
    }

    private ToolStripMenuItem BuildCopySpecialMenu(int colHint, int rowHint)
    {
        var copySpecial = new ToolStripMenuItem("Copy Special");
        AddCopySpecial(copySpecial, "Copy With Column Name(s)", GridCopySpecialKind.WithColumnNames, colHint, rowHint);
        AddCopySpecial(copySpecial, "Copy Column Name(s)", GridCopySpecialKind.ColumnNames, colHint, rowHint);
        AddCopySpecial(copySpecial, "Copy Column Name(s) and Types", GridCopySpecialKind.ColumnNamesAndTypes, colHint, rowHint);
        copySpecial.DropDownItems.Add(new ToolStripSeparator());
        AddCopySpecial(copySpecial, "Copy As Formatted Text", GridCopySpecialKind.FormattedText, colHint, rowHint);
        AddCopySpecial(copySpecial, "Copy As Delimited", GridCopySpecialKind.Delimited, colHint, rowHint);
        AddCopySpecial(copySpecial, "Copy As XML", GridCopySpecialKind.Xml, colHint, rowHint);
        AddCopySpecial(copySpecial, "Copy As HTML", GridCopySpecialKind.Html, colHint, rowHint);
        copySpecial.DropDownItems.Add(new ToolStripSeparator());
        AddCopySpecial(copySpecial, "Copy Result Query", GridCopySpecialKind.ResultQuery, colHint, rowHint);
        return copySpecial;
    }

    private void AddCopySpecial(ToolStripMenuItem parent, string text, GridCopySpecialKind kind, int colHint, int rowHint)
    {
        parent.DropDownItems.Add(text, null, (_, _) =>
        {
            var columns = SelectedGridColumns(colHint, rowHint);
            string value = GridSqlBuilder.BuildCopySpecial(SourceOrTable(), columns, kind);
            // The status text names the menu item and how many columns were used.
            CopyText(value, $"{text}: {columns.Count} coluna(s).");
        });
    }

    private ToolStripMenuItem BuildExportMenu(int colHint, int rowHint)
    {
        var export = new ToolStripMenuItem("Export To");
        export.DropDownItems.Add("Excel", null, (_, _) => ExportSelectionToExcel(colHint, rowHint));
        export.DropDownItems.Add("Excel (smart)", null, (_, _) => ExportSelectionToExcel(colHint, rowHint));
        export.DropDownItems.Add("Excel (as displayed)", null, (_, _) => ExportSelectionToExcel(colHint, rowHint));
        export.DropDownItems.Add("File (csv, xml, html) ...", null, (_, _) => ExportCsv());
        export.DropDownItems.Add("File (as Inserts) ...", null, (_, _) =>
        {
            // Generates INSERT statements for the selected cells and saves them as UTF-8 with a
            // byte-order mark.
            var sql = GridSqlBuilder.BuildScript(SourceOrTable(), SelectedGridColumns(colHint, rowHint), GridSqlOperation.Insert);
            using var dlg = new SaveFileDialog { Filter = "SQL (*.sql)|*.sql|Todos (*.*)|*.*", FileName = "inserts.sql" };
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            File.WriteAllText(dlg.FileName, sql, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            _setStatus("Exportado: " + dlg.FileName, false);
        });
        return export;
    }

    private void AddModifyMenuItem(ContextMenuStrip menu)
    {
        // Offered only when the builder accepts the source as a table it can update and the host
        // gave a modify callback; the text shows whether Modify is on.
        if (!GridSqlBuilder.CanModifySource(_source) || _executeModify is null)
            return;

        string text = _modifyEnabled ? "Stop Modify " + _source + " Data" : "Modify " + _source + " Data";
        menu.Items.Add(text, null, (_, _) => ToggleModify());
    }

    private void ToggleModify()
    {
        if (!GridSqlBuilder.CanModifySource(_source) || _executeModify is null)
        {
            _setStatus("Modify só está disponível em SELECT simples de uma tabela.", false);
            return;
        }

        _modifyEnabled = !_modifyEnabled;
        // ReadOnly follows the Modify state, so the grid allows editing, and so pushes values,
        // only while it is on.
        _grid.ReadOnly = !_modifyEnabled;
        _setStatus(_modifyEnabled
            ? "Modify ativo para " + _source + ": edite uma célula para gravar no banco."
            : "Modify desativado.", false);
    }

    private async void OnCellValuePushed(object? sender, DataGridViewCellValueEventArgs e)
    {
        // Ignored while an earlier update is still awaited, when Modify is off or when there is no
        // callback.
        if (_pushingCellValue || !_modifyEnabled || _executeModify is null)
            return;
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count || e.ColumnIndex < 0 || e.ColumnIndex >= _colNames.Count)
            return;

        // A copy of the row taken before the edit, so the UPDATE sees the old values of every
        // column to find the row.
        var row = _rows[e.RowIndex].ToArray();
        string? oldValue = e.ColumnIndex < row.Length ? row[e.ColumnIndex] : null;
        string? newValue = e.Value?.ToString();
        // Unchanged text sends no statement.
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal))
            return;

        string sql = GridSqlBuilder.BuildCellUpdate(_source, AllColumns(), row, e.ColumnIndex, newValue);
        _pushingCellValue = true;
        try
        {
            var result = await _executeModify(sql);
            if (result.Success)
            {
                // The list is changed only after the database confirms the update; on failure the
                // old value is written back and the error shown.
                _rows[e.RowIndex][e.ColumnIndex] = newValue!;
                _setStatus(result.Message, false);
            }
            else
            {
                _rows[e.RowIndex][e.ColumnIndex] = oldValue!;
                _setStatus(result.Message, true);
            }
        }
        finally
        {
            // The flag is cleared and the cell repainted even if the callback throws, so the grid
            // shows what the list holds.
            _pushingCellValue = false;
            try { _grid.InvalidateCell(e.ColumnIndex, e.RowIndex); } catch { }
        }
    }

    private void InsertGeneratedSql(string sql)
    {
        // The builder returns blank text when there is nothing to build from, such as no column
        // selected.
        if (string.IsNullOrWhiteSpace(sql))
        {
            _setStatus("Selecione uma coluna ou célula da grade.", false);
            return;
        }
        _insertSql(sql);
        _setStatus("SQL gerado no editor.", false);
    }

    private void CopyText(string text, string status)
    {
        // Empty text is not copied, so the clipboard keeps its earlier contents.
        if (string.IsNullOrEmpty(text))
        {
            _setStatus("Nada para copiar.", false);
            return;
        }
        try
        {
            // Clipboard access can fail, for example when another program holds it; the error is
            // shown instead of raised.
            Clipboard.SetText(text);
            _setStatus(status, false);
        }
        catch (Exception ex)
        {
            _setStatus("Erro ao copiar: " + ex.Message, true);
        }
    }

    private void CopySelectedRaw(int colHint, int rowHint)
    {
        var columns = SelectedGridColumns(colHint, rowHint);
        // "Copiar" uses the same delimited text as Copy Special's delimited item for the selected
        // columns and rows.
        CopyText(GridSqlBuilder.BuildCopySpecial(SourceOrTable(), columns, GridCopySpecialKind.Delimited), $"{columns.Count} coluna(s) copiada(s).");
    }

    private void ExportSelectionToExcel(int colHint, int rowHint)
    {
        var columns = SelectedGridColumns(colHint, rowHint);
        if (columns.Count == 0)
        {
            _setStatus("Selecione uma área da grade para exportar.", false);
            return;
        }

        // Writes HTML with an .xls extension to the temp folder and opens it through the shell;
        // the timestamp makes names unique to the second.
        string path = Path.Combine(Path.GetTempPath(), $"AlviFen-{DateTime.Now:yyyyMMdd-HHmmss}.xls");
        try
        {
            File.WriteAllText(path, GridSqlBuilder.BuildExcelHtml(columns), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            _setStatus($"Aberto no Excel: {columns.Count} coluna(s).", false);
        }
        catch (Exception ex)
        {
            // When writing or opening fails, the delimited selection goes to the clipboard as a
            // fallback and the error is shown.
            try { Clipboard.SetText(GridSqlBuilder.BuildCopySpecial(SourceOrTable(), columns, GridCopySpecialKind.Delimited)); } catch { }
            _setStatus("Não consegui abrir o Excel; copiei a seleção em TSV. " + ex.Message, true);
        }
    }

    private List<GridSelectedColumn> SelectedGridColumns(int colHint, int rowHint)
    {
        // Columns follow display order and rows follow the current order of _rows, so the output
        // matches what the grid shows.
        var columnIndexes = SelectedColumnIndexes(colHint);
        var rowIndexes = SelectedRowIndexes(rowHint);
        return columnIndexes.Select(c => new GridSelectedColumn(
            ColumnName(c),
            ColumnType(c),
            rowIndexes.Select(r => CellValue(r, c)).ToList()
        )).ToList();
    }

    private IReadOnlyList<GridSelectedColumn> AllColumns()
        => Enumerable.Range(0, _colNames.Count)
            .Select(i => new GridSelectedColumn(ColumnName(i), ColumnType(i), Array.Empty<string?>()))
            .ToList();

    private List<int> SelectedColumnIndexes(int colHint)
    {
        var indexes = new HashSet<int>();
        // Joins selected cells and whole selected columns, then falls back to the hint and then to
        // the current cell; a HashSet removes repeats.
        foreach (DataGridViewCell cell in _grid.SelectedCells)
            if (cell.ColumnIndex >= 0) indexes.Add(cell.ColumnIndex);
        foreach (DataGridViewColumn col in _grid.SelectedColumns)
            if (col.Index >= 0) indexes.Add(col.Index);
        if (indexes.Count == 0 && colHint >= 0) indexes.Add(colHint);
        if (indexes.Count == 0 && _grid.CurrentCell is not null) indexes.Add(_grid.CurrentCell.ColumnIndex);
        // Drops out-of-range indexes and orders by display position, so dragged columns come out
        // in their on-screen order.
        return indexes.Where(i => i >= 0 && i < _colNames.Count).OrderBy(i => _grid.Columns[i].DisplayIndex).ToList();
    }

    private List<int> SelectedRowIndexes(int rowHint)
    {
        var indexes = new HashSet<int>();
        foreach (DataGridViewCell cell in _grid.SelectedCells)
            if (cell.RowIndex >= 0) indexes.Add(cell.RowIndex);
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (row.Index >= 0) indexes.Add(row.Index);
        // The same fallbacks as for columns; row indexes are sorted ascending, which is the order
        // of _rows as shown.
        if (indexes.Count == 0 && rowHint >= 0) indexes.Add(rowHint);
        if (indexes.Count == 0 && _grid.CurrentCell is not null && _grid.CurrentCell.RowIndex >= 0)
            indexes.Add(_grid.CurrentCell.RowIndex);
        return indexes.Where(i => i >= 0 && i < _rows.Count).OrderBy(i => i).ToList();
    }

    private string SourceOrTable()
        => string.IsNullOrWhiteSpace(_source) ? "Tabela" : _source;

    private string HeaderText(int index)
    {
        string type = ColumnType(index);
        string name = ColumnName(index);
        // Adds the type as a second line when there is one; the header is tall and wraps to fit
        // it.
        return string.IsNullOrWhiteSpace(type) ? name : name + "\r\n" + type;
    }

    private string ColumnName(int index)
        => index >= 0 && index < _colNames.Count ? _colNames[index] : "Valor";

    private string ColumnType(int index)
        => index >= 0 && index < _colTypes.Count ? _colTypes[index] : "";

    private string? CellValue(int row, int col)
        => row >= 0 && row < _rows.Count && col >= 0 && col < _rows[row].Length ? _rows[row][col] : null;

    private void ExportCsv()
    {
        // Exports the whole result no matter what is selected, using the culture's list separator
        // (for example ';' in pt-BR, ',' in en-US) and ',' if it is empty.
        if (_grid.Columns.Count == 0) { _setStatus("Nada para exportar.", false); return; }
        using var dlg = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv|Todos (*.*)|*.*",
            FileName = "resultado.csv",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        string listSeparator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        char sep = listSeparator.Length > 0 ? listSeparator[0] : ',';
        try
        {
            string content = CsvExporter.ToDelimited(Headers(), _rows, sep);
            // Written as UTF-8 with a byte-order mark.
            File.WriteAllText(dlg.FileName, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            _setStatus($"Exportado: {dlg.FileName} ({_rows.Count} linha(s)).", false);
        }
        catch (Exception ex)
        {
            _setStatus("Erro ao exportar: " + ex.Message, true);
        }
    }

    // Ctrl+C na grade: captura também o valor formatado para SQL em SqlCellClipboard.
    // Não substitui o Ctrl+C normal da grade.
    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        // Handled is not set, so the grid still runs its own copy after this.
        if (!(e.Control && e.KeyCode == Keys.C))
            return;

        var (value, dbTypeName, hasCell) = CurrentCell();
        // With no cell or more than one cell selected, the stored SQL value is cleared so it
        // cannot be pasted for the wrong cell.
        if (!hasCell || _grid.SelectedCells.Count > 1)
        {
            SqlCellClipboard.Clear();
            return;
        }

        // Stores the raw text together with the SQL literal built from it for the column's type.
        SqlCellClipboard.Set(value, SqlValueFormatter.ToSqlLiteral(value, dbTypeName));
    }

    // Item do menu da célula — copia a mesma string formatada para o clipboard do sistema.
    private void CopyCellForSql()
    {
        var (value, dbTypeName, hasCell) = CurrentCell();
        if (!hasCell)
        {
            _setStatus("Selecione uma célula.", false);
            return;
        }

        // The literal is built from the cell text and the column's type, for example quoted text
        // against a bare number.
        string sql = SqlValueFormatter.ToSqlLiteral(value, dbTypeName);
        try { Clipboard.SetText(sql); }
        catch (Exception ex) { _setStatus("Erro ao copiar: " + ex.Message, true); return; }

        // Stored only after the system clipboard write worked; both parts are the literal, since
        // that is what was copied.
        SqlCellClipboard.Set(sql, sql);

        _setStatus("Copiado p/ SQL: " + sql, false);
    }

    // Célula atual -> (texto bruto da célula, tipo da coluna, encontrou uma célula válida?).
    private (string value, string dbTypeName, bool hasCell) CurrentCell()
    {
        var current = _grid.CurrentCell;
        // Returns hasCell false for no cell, for a row outside the list or a negative column; a
        // null value becomes an empty string.
        if (current is null)
            return ("", "", false);

        int row = current.RowIndex;
        int col = current.ColumnIndex;
        if (row < 0 || row >= _rows.Count || col < 0)
            return ("", "", false);

        string value = col < _rows[row].Length ? _rows[row][col] ?? "" : "";
        string dbTypeName = col < _colTypes.Count ? _colTypes[col] : "";
        return (value, dbTypeName, true);
    }

    private void CopyTsv()
    {
        if (_rows.Count == 0) { _setStatus("Nada para copiar.", false); return; }
        // Cleared so the stored SQL value from an earlier single-cell copy does not stay with the
        // new clipboard text.
        SqlCellClipboard.Clear();
        // All rows with headers, tab-separated.
        try { Clipboard.SetText(CsvExporter.ToDelimited(Headers(), _rows, '\t')); _setStatus($"{_rows.Count} linha(s) copiada(s) — cole no Excel.", false); }
        catch (Exception ex) { _setStatus("Erro ao copiar: " + ex.Message, true); }
    }

    public void ApplyTheme(Theme t)
    {
        _theme = t;
        BackColor = t.Chrome;
        ApplyHeaderColors();
        _collapse.BackColor = t.HeaderBack; _collapse.ForeColor = t.HeaderText;
        _collapse.FlatAppearance.MouseOverBackColor = t.IsDark ? Color.FromArgb(60, 70, 85) : Color.Gainsboro;
        _close.BackColor = t.HeaderBack;
        _close.ForeColor = t.IsDark ? Color.FromArgb(255, 145, 125) : Color.Firebrick;
        _close.FlatAppearance.MouseOverBackColor = t.IsDark ? Color.FromArgb(90, 60, 60) : Color.MistyRose;
        _totals.BackColor = t.HeaderBack; _totals.ForeColor = t.IsDark ? Color.FromArgb(120, 220, 150) : Color.DarkGreen;
        _resizeGrip.BackColor = t.IsDark ? Color.FromArgb(58, 105, 180) : Color.SteelBlue;
        _grid.BackgroundColor = t.GridBack;
        // Header colors from the theme show only when the visual styles for headers are off.
        _grid.EnableHeadersVisualStyles = false;
        _grid.GridColor = t.GridLines;
        _grid.DefaultCellStyle.BackColor = t.GridBack; _grid.DefaultCellStyle.ForeColor = t.GridText;
        _grid.DefaultCellStyle.SelectionBackColor = t.SelectionBack; _grid.DefaultCellStyle.SelectionForeColor = t.SelectionText;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = t.AltRowBack; _grid.AlternatingRowsDefaultCellStyle.ForeColor = t.GridText;
        _grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = t.SelectionBack; _grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = t.SelectionText;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = t.HeaderBack; _grid.ColumnHeadersDefaultCellStyle.ForeColor = t.HeaderText;
        // Selection color equals the header background, so headers do not change color when their
        // column is selected.
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = t.HeaderBack;
    }

    /// <summary>
    /// Used by TryDate so dates with slashes are read day-first before the invariant culture is
    /// tried.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private void OnTitleDoubleClick(object? sender, EventArgs e) => ToggleCollapsed();

    private void OnTitleClick(object? sender, EventArgs e) => Activated?.Invoke(this);

    private void OnCopyMessageClick(object? sender, EventArgs e) => CopyText(_header.Text, "Mensagem copiada.");

    private void OnViewMessageClick(object? sender, EventArgs e)
    {
        try { _viewer?.Close(); } catch { }
        var viewer = new TextViewerForm("Mensagem do resultado", _header.Text);
        viewer.FormClosed += (_, _) => { if (ReferenceEquals(_viewer, viewer)) _viewer = null; };
        _viewer = viewer;
        viewer.Show(FindForm());
    }

    private void OnCollapseClick(object? sender, EventArgs e) => ToggleCollapsed();

    private void OnCloseClick(object? sender, EventArgs e) => CloseRequested?.Invoke(this);

    /// <summary>
    /// Double-clicking the totals line collapses or expands, like the title bar.
    /// </summary>
    private void OnTotalsDoubleClick(object? sender, EventArgs e) => ToggleCollapsed();

    private void OnGridEnter(object? sender, EventArgs e) => Activated?.Invoke(this);

    private void OnColumnLayoutChanged(object? sender, DataGridViewColumnEventArgs e)
    {
        // Drag reordering raises LayoutChanged only after ApplyColumnOrder has turned the
        // suppression off.
        if (!_suppressLayoutEvents) LayoutChanged?.Invoke();
    }

    /// <summary>
    /// The three per-column flags kept once per Bind, so painting and tooltips do not go back to
    /// the ColumnInfo list.
    /// </summary>
    private sealed record ColumnIndicators(bool PrimaryKey, bool ForeignKey, bool Indexed)
    {
        public static ColumnIndicators From(ColumnInfo column)
            => new(column.IsPrimaryKey, column.IsForeignKey, column.IsIndexed);
    }
}
