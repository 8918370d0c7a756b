// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
using System.Text.RegularExpressions;

namespace FastColoredTextBoxNS;

/// <summary>Fonte de itens do menu; re-enumerada a cada tecla (as fontes do App dependem do contexto).</summary>
public sealed class AutocompleteListView
{
    internal IEnumerable<AutocompleteItem> Source { get; private set; } = [];

    internal AutocompleteListView() { }

    public void SetAutocompleteItems(IEnumerable<AutocompleteItem> items) => Source = items;
}

/// <summary>
/// Lista de sugestões sob a caret. Fica dentro do formulário do editor (não rouba o foco): o fragmento
/// antes da caret (caracteres de SearchPattern) filtra os itens por Compare; Enter (ou Tab) troca o fragmento
/// pelo texto do item; Esc fecha.
/// </summary>
public class AutocompleteMenu : Control
{
    /// <summary>
    /// The list height is fixed at ten rows, whereas the library's AutocompleteMenu is a
    /// ToolStripDropDown popup.
    /// </summary>
    private const int MaxVisibleItems = 10;

    private readonly FastColoredTextBox _tb;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    private readonly List<AutocompleteItem> _items = [];
    /// <summary>
    /// Tooltips use a plain Label placed beside the list, which stays until the selection changes
    /// or the list closes. The library shows item tooltips through a WinForms ToolTip.
    /// </summary>
    private readonly Label _tip = new() { AutoSize = true, BorderStyle = BorderStyle.FixedSingle, Visible = false, Padding = new Padding(3) };
    private Place _fragStart, _fragEnd, _openStart;
    private int _selected, _hovered = -1, _top;
    private bool _forced, _choosing;

    public AutocompleteListView Items { get; } = new();
    public int MinFragmentLength { get; set; } = 2;
    public bool AllowTabKey { get; set; }
    public int AppearInterval { get => _timer.Interval; set => _timer.Interval = Math.Max(1, value); }
    public string SearchPattern { get; set; } = @"[\w\.]";
    public Color SelectedColor { get; set; } = Color.Orange;
    public Color HoveredColor { get; set; } = Color.Red;

    public AutocompleteMenu(FastColoredTextBox tb)
    {
        _tb = tb;
        SetStyle(ControlStyles.Selectable, false);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Visible = false;
        BackColor = Color.White;
        ForeColor = Color.Black;
        Cursor = Cursors.Default;
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            if (_tb.Focused) Build(Visible && _forced, refresh: Visible);
        };
        tb.KeyDown += OnTbKeyDown;
        tb.KeyPress += (_, e) =>
        {
            if (e.KeyChar >= ' ' && !Visible) _timer.Start();
        };
        tb.TextChanged += (_, _) => { if (Visible && !_choosing) Build(_forced, refresh: true); };
        tb.MouseDown += (_, _) => Close();
        tb.LostFocus += (_, _) => BeginInvokeIfCreated(() => { if (!_tb.Focused) Close(); });
        tb.Disposed += (_, _) => { _timer.Dispose(); _tip.Dispose(); Dispose(); };
    }

    /// <summary>Mostra a lista agora; forçada, aparece mesmo com fragmento menor que MinFragmentLength.</summary>
    public void Show(bool forced)
    {
        _timer.Stop();
        Build(forced);
    }

    private void BeginInvokeIfCreated(Action a)
    {
        if (_tb.IsHandleCreated) _tb.BeginInvoke(a);
        else a();
    }

    /// <summary>Fragmento em volta da caret: caracteres que casam com SearchPattern.</summary>
    private string Fragment()
    {
        var caret = _tb.Selection.Start;
        var s = _tb.Lines[caret.iLine];
        var rx = new Regex(SearchPattern);
        int a = caret.iChar, b = caret.iChar;
        while (a > 0 && rx.IsMatch(s[a - 1].ToString())) a--;
        while (b < s.Length && rx.IsMatch(s[b].ToString())) b++;
        _fragStart = new Place(a, caret.iLine);
        _fragEnd = new Place(b, caret.iLine);
        return s.Substring(a, b - a);
    }

    /// <summary>Monta a lista; ao atualizar (refresh), fecha se a caret saiu do fragmento em que abriu.</summary>
    private void Build(bool forced, bool refresh = false)
    {
        var fragment = Fragment();
        if (refresh && (_fragStart.iLine != _openStart.iLine || _fragStart.iChar != _openStart.iChar)) { Close(); return; }
        if (!forced && fragment.Length < MinFragmentLength) { Close(); return; }
        _items.Clear();
        foreach (var item in Items.Source)
            if (item.Compare(fragment) != CompareResult.Hidden) _items.Add(item);
        if (_items.Count == 0) { Close(); return; }
        _forced = forced;
        _selected = 0;
        _top = 0;
        _hovered = -1;
        _openStart = _fragStart;
        ShowList();
    }

    private int ItemHeight => Font.Height + 4;

    private void ShowList()
    {
        var form = _tb.FindForm();
        if (form == null) return;
        // The menu and its tip become child controls of the editor's form, so they are placed and
        // clipped within that form's client area. The library's menu is a ToolStripDropDown popup
        // that can extend past the form.
        if (Parent != form) { form.Controls.Add(this); form.Controls.Add(_tip); }
        var width = 180;
        using (var g = CreateGraphics())
            foreach (var item in _items.Take(200))
                width = Math.Max(width, (int)g.MeasureString(item.Text, Font).Width + 24);
        width = Math.Min(width, 420);
        var height = Math.Min(_items.Count, MaxVisibleItems) * ItemHeight + 2;
        var caret = _tb.PlaceToPoint(_fragStart);
        var below = form.PointToClient(_tb.PointToScreen(new Point(caret.X, caret.Y + _tb.CharHeight)));
        var x = Math.Max(0, Math.Min(below.X, form.ClientSize.Width - width));
        var y = below.Y + height <= form.ClientSize.Height ? below.Y : Math.Max(0, below.Y - _tb.CharHeight - height);
        Bounds = new Rectangle(x, y, width, height);
        Visible = true;
        BringToFront();
        ShowTip();
        Invalidate();
    }

    private void Close()
    {
        _timer.Stop();
        _forced = false;
        if (!Visible) return;
        Visible = false;
        _tip.Visible = false;
    }

    private void ShowTip()
    {
        var item = _selected < _items.Count ? _items[_selected] : null;
        if (item == null || string.IsNullOrEmpty(item.ToolTipTitle) && string.IsNullOrEmpty(item.ToolTipText))
        {
            _tip.Visible = false;
            return;
        }
        _tip.Text = string.Join(Environment.NewLine, new[] { item.ToolTipTitle, item.ToolTipText }.Where(t => !string.IsNullOrEmpty(t)));
        _tip.BackColor = BackColor;
        _tip.ForeColor = ForeColor;
        _tip.Location = new Point(Right + 2, Top + (_selected - _top) * ItemHeight);
        _tip.Visible = true;
        _tip.BringToFront();
    }

    private void SelectItem(int index)
    {
        _selected = Math.Clamp(index, 0, _items.Count - 1);
        var rows = Math.Min(_items.Count, MaxVisibleItems);
        if (_selected < _top) _top = _selected;
        else if (_selected >= _top + rows) _top = _selected - rows + 1;
        ShowTip();
        Invalidate();
    }

    /// <summary>
    /// This puts the item's Text in place of the fragment without raising the Selecting or Selected
    /// events that the library's menu raises, so a handler cannot cancel or follow a choice.
    /// </summary>
    private void Choose()
    {
        if (_selected >= _items.Count) return;
        var item = _items[_selected];
        Close();
        _choosing = true;
        try
        {
            _tb.Selection.Start = _fragStart;
            _tb.Selection.End = _fragEnd;
            _tb.InsertText(item.Text);
        }
        finally
        {
            _choosing = false;
        }
        _tb.Focus();
    }

    private void OnTbKeyDown(object? sender, KeyEventArgs e)
    {
        if (!Visible) return;
        if (e.Handled) { Close(); return; }   // outra lista do editor já tratou a tecla: uma tecla, uma lista
        switch (e.KeyCode)
        {
            case Keys.Up: SelectItem(_selected - 1); break;
            case Keys.Down: SelectItem(_selected + 1); break;
            case Keys.PageUp: SelectItem(_selected - MaxVisibleItems); break;
            case Keys.PageDown: SelectItem(_selected + MaxVisibleItems); break;
            case Keys.Enter when !e.Control && !e.Alt: Choose(); break;
            case Keys.Tab when AllowTabKey: Choose(); break;
            case Keys.Escape: Close(); break;
            case Keys.Left: case Keys.Right: case Keys.Home: case Keys.End: Close(); return;
            default: return;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        using var fore = new SolidBrush(ForeColor);
        using var sel = new SolidBrush(SelectedColor);
        using var hov = new SolidBrush(HoveredColor);
        var rows = Math.Min(_items.Count - _top, MaxVisibleItems);
        for (var r = 0; r < rows; r++)
        {
            var i = _top + r;
            var rect = new Rectangle(1, 1 + r * ItemHeight, Width - 2, ItemHeight);
            if (i == _selected) g.FillRectangle(sel, rect);
            else if (i == _hovered) g.FillRectangle(hov, rect);
            g.DrawString(_items[i].Text, Font, fore, rect.X + 4, rect.Y + 2);
        }
        using var border = new Pen(Color.FromArgb(128, ForeColor));
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    private int IndexAt(Point p) => _top + (p.Y - 1) / ItemHeight;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = IndexAt(e.Location);
        if (i != _hovered && i < _items.Count) { _hovered = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (IndexAt(e.Location) < _items.Count) SelectItem(IndexAt(e.Location));
        _tb.Focus();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (IndexAt(e.Location) < _items.Count) { SelectItem(IndexAt(e.Location)); Choose(); }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        _top = Math.Clamp(_top - Math.Sign(e.Delta), 0, Math.Max(0, _items.Count - MaxVisibleItems));
        Invalidate();
    }
}
