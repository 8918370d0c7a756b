// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
using System.Text;

namespace FastColoredTextBoxNS;

/// <summary>
/// Editor de código: guarda o próprio texto (linhas), pinta em fonte monoespaçada com estilos por
/// caractere, medianiz à esquerda com números de linha, seleção em Place e em deslocamento de caracteres.
/// </summary>
public class FastColoredTextBox : UserControl
{
    private const int MinLeftIndent = 8;
    private const int TabColumns = 4;

    private readonly List<string> _lines = [""];
    private readonly List<uint[]> _marks = [[]];
    private readonly List<Style> _styles = [];
    private readonly List<(int Line, int Start, int Length)> _rows = [];
    private readonly List<int> _lineFirstRow = [];
    private readonly VScrollBar _vbar = new() { TabStop = false, Visible = false, Cursor = Cursors.Default };
    private readonly HScrollBar _hbar = new() { TabStop = false, Visible = false, Cursor = Cursors.Default };
    private readonly Dictionary<FontStyle, Font> _fonts = [];
    private readonly List<(string Text, Place Caret)> _undo = [];
    private readonly List<(string Text, Place Caret)> _redo = [];
    private Place _caret, _anchor;
    private Font? _baseFont;
    private float _cw = 8;
    private int _ch = 16;
    private int _maxWidth;
    private float _preferredX = -1;
    private bool _lastWasTyping;
    private bool _mouseSelecting;
    private bool _wordWrap;
    private bool _showLineNumbers = true;
    private int _leftPadding;
    private Padding _paddings;
    private ReplaceForm? _replaceForm;

    public event EventHandler<PaintLineEventArgs>? PaintLine;
    public event EventHandler<LineInsertedEventArgs>? LineInserted;
    public event EventHandler<LineRemovedEventArgs>? LineRemoved;
    public event EventHandler<TextChangingEventArgs>? Pasting;
    public new event EventHandler<TextChangedEventArgs>? TextChanged;

    public FastColoredTextBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Selection = new Range(this, default, default, isSelection: true);
        Cursor = Cursors.IBeam;
        BackColor = Color.White;
        ForeColor = Color.Black;
        Font = new Font(FontFamily.GenericMonospace, 9.75f);
        _vbar.ValueChanged += (_, _) => Invalidate();
        _hbar.ValueChanged += (_, _) => Invalidate();
        Controls.Add(_vbar);
        Controls.Add(_hbar);
        RebuildRows();
    }

    // ── Propriedades ────────────────────────────────────────────────

    public bool WordWrap { get => _wordWrap; set { _wordWrap = value; RebuildRows(); Invalidate(); } }
    public bool ShowLineNumbers { get => _showLineNumbers; set { _showLineNumbers = value; RebuildRows(); Invalidate(); } }
    public bool AutoIndent { get; set; } = true;
    public int LeftPadding { get => _leftPadding; set { _leftPadding = value; RebuildRows(); Invalidate(); } }
    public Padding Paddings { get => _paddings; set { _paddings = value; RebuildRows(); Invalidate(); } }
    public Color IndentBackColor { get; set; } = Color.White;
    public Color LineNumberColor { get; set; } = Color.Teal;
    public Color CurrentLineColor { get; set; } = Color.Transparent;
    public Color CaretColor { get; set; } = Color.Black;
    public Color SelectionColor { get; set; } = Color.FromArgb(60, Color.Blue);
    public Color ServiceLinesColor { get; set; } = Color.Silver;

    public int LinesCount => _lines.Count;
    public IList<string> Lines => _lines.AsReadOnly();
    public int CharWidth => (int)Math.Round(_cw);
    public int CharHeight => _ch;

    /// <summary>Largura da medianiz (LeftPadding + números de linha), em pixels.</summary>
    public int LeftIndent => _leftPadding + (_showLineNumbers
        ? (2 + (int)Math.Log10(Math.Max(1, _lines.Count))) * CharWidth + MinLeftIndent + 1
        : MinLeftIndent);

    /// <summary>Seleção: Start é a caret, End é a âncora.</summary>
    public Range Selection { get; }

    /// <summary>O documento inteiro.</summary>
    public Range Range => new(this, new Place(0, 0), new Place(_lines[^1].Length, _lines.Count - 1));

    public override string Text
    {
        get => string.Join(Environment.NewLine, _lines);
        set
        {
            value ??= "";
            if (value == Text && value != "") return;
            PushUndo(_undo);
            _redo.Clear();
            SetAllText(value);
            SetSelection(new Place(0, 0), new Place(0, 0));
            DoCaretVisible();
        }
    }

    public string SelectedText
    {
        get => GetText(SelMin, SelMax);
        set => Replace(SelMin, SelMax, value ?? "", false);
    }

    public int SelectionStart
    {
        get => PlaceToPosition(SelMin);
        set { var p = PositionToPlace(value); SetSelection(p, p); }
    }

    public int SelectionLength
    {
        get => PlaceToPosition(SelMax) - PlaceToPosition(SelMin);
        set { if (value > 0) SetSelection(SelMin, PositionToPlace(PlaceToPosition(SelMin) + value)); }
    }

    internal Place CaretPlace => _caret;
    internal Place AnchorPlace => _anchor;
    internal IReadOnlyList<string> TextLines => _lines;
    internal IReadOnlyList<uint[]> StyleMarks => _marks;
    private Place SelMin => Place.Compare(_caret, _anchor) <= 0 ? _caret : _anchor;
    private Place SelMax => Place.Compare(_caret, _anchor) <= 0 ? _anchor : _caret;
    private bool HasSelection => Place.Compare(_caret, _anchor) != 0;

    // ── Operações públicas ──────────────────────────────────────────

    /// <summary>Insere o texto no lugar da seleção (ou na caret).</summary>
    public void InsertText(string text) => Replace(SelMin, SelMax, text ?? "", false);

    public void Clear() => Text = "";

    /// <summary>Rola até a caret, centralizando-a se estiver fora da área visível.</summary>
    public void DoSelectionVisible()
    {
        var row = RowOf(_caret);
        if (row < FirstRow || row >= FirstRow + VisibleRows)
            SetFirstRow(row - VisibleRows / 2);
        DoCaretVisible();
    }

    /// <summary>Posição do texto sob o ponto (coordenadas do controle).</summary>
    public Place PointToPlace(Point point)
    {
        var r = Math.Clamp(FirstRow + (int)Math.Floor((point.Y - _paddings.Top) / (double)_ch), 0, _rows.Count - 1);
        var (line, start, len) = _rows[r];
        var s = _lines[line];
        var x = point.X - TextLeft + _hbar.Value;
        float cx = 0;
        var i = start;
        for (; i < start + len; i++)
        {
            var w = ColumnsOf(s[i]) * _cw;
            if (x < cx + w / 2) break;
            cx += w;
        }
        var lastRowOfLine = r + 1 >= _rows.Count || _rows[r + 1].Line != line;
        if (i == start + len && !lastRowOfLine && i > start) i--;
        return new Place(i, line);
    }

    public void ShowReplaceDialog()
    {
        if (_replaceForm == null || _replaceForm.IsDisposed) _replaceForm = new ReplaceForm(this);
        if (HasSelection && SelMin.iLine == SelMax.iLine) _replaceForm.FindText = SelectedText;
        if (!_replaceForm.Visible) _replaceForm.Show(FindForm());
        _replaceForm.Activate();
    }

    // ── Modelo de texto ─────────────────────────────────────────────

    internal Place ClampPlace(Place p)
    {
        var line = Math.Clamp(p.iLine, 0, _lines.Count - 1);
        return new Place(Math.Clamp(p.iChar, 0, _lines[line].Length), line);
    }

    internal string GetText(Place a, Place b)
    {
        if (a.iLine == b.iLine) return _lines[a.iLine].Substring(a.iChar, b.iChar - a.iChar);
        var sb = new StringBuilder(_lines[a.iLine].Substring(a.iChar));
        for (var i = a.iLine + 1; i < b.iLine; i++) sb.Append(Environment.NewLine).Append(_lines[i]);
        return sb.Append(Environment.NewLine).Append(_lines[b.iLine], 0, b.iChar).ToString();
    }

    private int PlaceToPosition(Place p)
    {
        p = ClampPlace(p);
        var pos = 0;
        for (var i = 0; i < p.iLine; i++) pos += _lines[i].Length + Environment.NewLine.Length;
        return pos + p.iChar;
    }

    private Place PositionToPlace(int pos)
    {
        pos = Math.Max(0, pos);
        for (var i = 0; i < _lines.Count; i++)
        {
            if (pos <= _lines[i].Length) return new Place(pos, i);
            pos -= _lines[i].Length + Environment.NewLine.Length;
            if (pos < 0) return new Place(_lines[i].Length, i);
        }
        return new Place(_lines[^1].Length, _lines.Count - 1);
    }

    internal int StyleIndex(Style style)
    {
        var i = _styles.IndexOf(style);
        if (i >= 0) return i;
        if (_styles.Count >= 32) throw new InvalidOperationException("Número máximo de estilos (32) excedido.");
        _styles.Add(style);
        return _styles.Count - 1;
    }

    internal void SetSelection(Place caret, Place anchor)
    {
        _caret = ClampPlace(caret);
        _anchor = ClampPlace(anchor);
        _preferredX = -1;
        _lastWasTyping = false;
        Invalidate();
    }

    /// <summary>Troca o trecho [a, b] pelo texto; avisa linhas removidas/inseridas e TextChanged.</summary>
    internal void Replace(Place a, Place b, string text, bool typing)
    {
        a = ClampPlace(a);
        b = ClampPlace(b);
        if (Place.Compare(a, b) > 0) (a, b) = (b, a);
        if (!(typing && _lastWasTyping)) PushUndo(_undo);
        _redo.Clear();
        ApplyReplace(a, b, text);
        _lastWasTyping = typing;
    }

    private void ApplyReplace(Place a, Place b, string text)
    {
        var parts = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var prefix = _lines[a.iLine].Substring(0, a.iChar);
        var suffix = _lines[b.iLine].Substring(b.iChar);
        var prefixMarks = _marks[a.iLine].Take(a.iChar);
        var suffixMarks = _marks[b.iLine].Skip(b.iChar).ToArray();
        var removed = b.iLine - a.iLine;
        var inserted = parts.Length - 1;
        // Quando o trecho começa no início de uma linha com conteúdo depois, a linha "anda" com o texto.
        var eventIndex = a.iChar == 0 && suffix.Length > 0 ? a.iLine : a.iLine + 1;

        var newLines = new List<string>();
        var newMarks = new List<uint[]>();
        for (var i = 0; i < parts.Length; i++)
        {
            var s = parts[i];
            IEnumerable<uint> m = new uint[s.Length];
            if (i == 0) { s = prefix + s; m = prefixMarks.Concat(m); }
            if (i == parts.Length - 1) { s += suffix; m = m.Concat(suffixMarks); }
            newLines.Add(s);
            newMarks.Add(m.ToArray());
        }
        _lines.RemoveRange(a.iLine, removed + 1);
        _marks.RemoveRange(a.iLine, removed + 1);
        _lines.InsertRange(a.iLine, newLines);
        _marks.InsertRange(a.iLine, newMarks);

        var last = a.iLine + inserted;
        var caret = new Place(_lines[last].Length - suffix.Length, last);
        _caret = _anchor = caret;
        _preferredX = -1;
        RebuildRows();
        if (removed > 0) LineRemoved?.Invoke(this, new LineRemovedEventArgs(eventIndex, removed));
        if (inserted > 0) LineInserted?.Invoke(this, new LineInsertedEventArgs(eventIndex, inserted));
        TextChanged?.Invoke(this, new TextChangedEventArgs(
            new Range(this, new Place(0, a.iLine), new Place(_lines[last].Length, last))));
        DoCaretVisible();
        Invalidate();
    }

    /// <summary>Troca o documento inteiro editando só o trecho que difere (as linhas iguais ficam).</summary>
    private void SetAllText(string text)
    {
        var cur = Text;
        var min = Math.Min(cur.Length, text.Length);
        var p = 0;
        while (p < min && cur[p] == text[p]) p++;
        var q = 0;
        while (q < min - p && cur[cur.Length - 1 - q] == text[text.Length - 1 - q]) q++;
        ApplyReplace(PositionToPlace(p), PositionToPlace(cur.Length - q), text.Substring(p, text.Length - q - p));
    }

    private void PushUndo(List<(string Text, Place Caret)> stack)
    {
        stack.Add((Text, _caret));
        if (stack.Count > 100) stack.RemoveAt(0);
    }

    private void Restore(List<(string Text, Place Caret)> from, List<(string Text, Place Caret)> to)
    {
        if (from.Count == 0) return;
        var (text, caret) = from[^1];
        from.RemoveAt(from.Count - 1);
        PushUndo(to);
        SetAllText(text);
        SetSelection(caret, caret);
        DoCaretVisible();
    }

    // ── Linhas visuais (quebra de linha) e rolagem ──────────────────

    private static int ColumnsOf(char c) => c == '\t' ? TabColumns : 1;
    private int TextLeft => LeftIndent + _paddings.Left;
    private int TextAreaWidth => ClientSize.Width - (_vbar.Visible ? _vbar.Width : 0);
    private int TextAreaHeight => ClientSize.Height - (_hbar.Visible ? _hbar.Height : 0);
    private int VisibleRows => Math.Max(1, (TextAreaHeight - _paddings.Top) / _ch);
    private int FirstRow => _vbar.Visible ? _vbar.Value : 0;

    private void RebuildRows()
    {
        for (var pass = 0; pass < 2; pass++)
        {
            _rows.Clear();
            _lineFirstRow.Clear();
            var wrapCols = _wordWrap ? Math.Max(8, (int)((TextAreaWidth - TextLeft - _cw) / _cw)) : int.MaxValue;
            var maxCols = 0;
            for (var i = 0; i < _lines.Count; i++)
            {
                var s = _lines[i];
                _lineFirstRow.Add(_rows.Count);
                var start = 0;
                while (s.Length - start > wrapCols)
                {
                    var brk = s.LastIndexOf(' ', start + wrapCols - 1, wrapCols - 1);
                    var len = brk > start ? brk - start + 1 : wrapCols;
                    _rows.Add((i, start, len));
                    start += len;
                }
                _rows.Add((i, start, s.Length - start));
                var cols = 0;
                foreach (var c in s) cols += ColumnsOf(c);
                maxCols = Math.Max(maxCols, cols);
            }
            _maxWidth = (int)(maxCols * _cw) + TextLeft + CharWidth * 2;
            var vbarWas = _vbar.Visible;
            UpdateScrollBars();
            if (vbarWas == _vbar.Visible || !_wordWrap) break;
        }
    }

    private void UpdateScrollBars()
    {
        var needH = !_wordWrap && _maxWidth > ClientSize.Width;
        _hbar.Visible = needH;
        var needV = _rows.Count > VisibleRows;
        _vbar.Visible = needV;
        _vbar.SetBounds(ClientSize.Width - _vbar.Width, 0, _vbar.Width, TextAreaHeight);
        _hbar.SetBounds(0, ClientSize.Height - _hbar.Height, TextAreaWidth, _hbar.Height);
        _vbar.Maximum = Math.Max(0, _rows.Count - 1);
        _vbar.LargeChange = VisibleRows;
        if (!needV) _vbar.Value = 0;
        else if (_vbar.Value > MaxFirstRow) _vbar.Value = MaxFirstRow;
        _hbar.Maximum = Math.Max(0, _maxWidth);
        _hbar.LargeChange = Math.Max(1, TextAreaWidth);
        _hbar.SmallChange = Math.Max(1, CharWidth);
        if (!needH) _hbar.Value = 0;
        else if (_hbar.Value > _hbar.Maximum - _hbar.LargeChange + 1) _hbar.Value = Math.Max(0, _hbar.Maximum - _hbar.LargeChange + 1);
    }

    private int MaxFirstRow => Math.Max(0, _rows.Count - VisibleRows);

    private void SetFirstRow(int row)
    {
        if (_vbar.Visible) _vbar.Value = Math.Clamp(row, 0, MaxFirstRow);
    }

    private int RowOf(Place p)
    {
        var r = _lineFirstRow[p.iLine];
        while (r + 1 < _rows.Count && _rows[r + 1].Line == p.iLine && _rows[r + 1].Start <= p.iChar) r++;
        return r;
    }

    private float XInRow(int row, int iChar)
    {
        var (line, start, _) = _rows[row];
        var s = _lines[line];
        float x = 0;
        for (var i = start; i < iChar && i < s.Length; i++) x += ColumnsOf(s[i]) * _cw;
        return x;
    }

    /// <summary>Canto superior esquerdo da posição, em coordenadas do controle.</summary>
    internal Point PlaceToPoint(Place p)
    {
        p = ClampPlace(p);
        var row = RowOf(p);
        return new Point((int)(TextLeft + XInRow(row, p.iChar)) - _hbar.Value,
            _paddings.Top + (row - FirstRow) * _ch);
    }

    private void DoCaretVisible()
    {
        var row = RowOf(_caret);
        if (row < FirstRow) SetFirstRow(row);
        else if (row >= FirstRow + VisibleRows) SetFirstRow(row - VisibleRows + 1);
        if (!_hbar.Visible) return;
        var x = (int)XInRow(row, _caret.iChar);
        var view = TextAreaWidth - TextLeft - CharWidth * 2;
        if (x < _hbar.Value) _hbar.Value = Math.Max(0, x - view / 3);
        else if (x > _hbar.Value + view)
            _hbar.Value = Math.Min(Math.Max(0, _hbar.Maximum - _hbar.LargeChange + 1), x - view + CharWidth * 4);
    }

    // ── Fonte ───────────────────────────────────────────────────────

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        foreach (var f in _fonts.Values) f.Dispose();
        _fonts.Clear();
        using (var bmp = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(bmp))
        {
            var f = Font;
            var narrow = g.MeasureString("iiiiiiiiii", f, PointF.Empty, StringFormat.GenericTypographic).Width;
            var wide = g.MeasureString("WWWWWWWWWW", f, PointF.Empty, StringFormat.GenericTypographic).Width;
            // O editor desenha em grade monoespaçada: fonte proporcional cede lugar à monoespaçada do sistema.
            _baseFont = Math.Abs(narrow - wide) > 1 ? new Font(FontFamily.GenericMonospace, f.Size, f.Style) : f;
            _cw = g.MeasureString(new string('M', 50), _baseFont, PointF.Empty, StringFormat.GenericTypographic).Width / 50f;
        }
        _ch = _baseFont.Height;
        RebuildRows();
        Invalidate();
    }

    private Font FontFor(FontStyle style)
    {
        if (!_fonts.TryGetValue(style, out var f))
            _fonts[style] = f = new Font(_baseFont ?? Font, style);
        return f;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        RebuildRows();
    }

    // ── Pintura ─────────────────────────────────────────────────────

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var left = LeftIndent;
        var textLeft = TextLeft - _hbar.Value;
        var width = TextAreaWidth;
        var first = FirstRow;
        var last = Math.Min(_rows.Count - 1, first + VisibleRows);
        var selMin = SelMin;
        var selMax = SelMax;

        // Medianiz
        var indentLine = left - MinLeftIndent / 2 - 3;
        using (var b = new SolidBrush(IndentBackColor)) g.FillRectangle(b, 0, 0, indentLine, TextAreaHeight);
        if (left > MinLeftIndent)
            using (var p = new Pen(ServiceLinesColor)) g.DrawLine(p, indentLine, 0, indentLine, TextAreaHeight);

        g.SetClip(new Rectangle(left, 0, Math.Max(0, width - left), TextAreaHeight));
        using var selBrush = new SolidBrush(SelectionColor);
        using var curLineBrush = new SolidBrush(CurrentLineColor);
        using var fore = new SolidBrush(ForeColor);
        for (var r = first; r <= last; r++)
        {
            var (line, start, len) = _rows[r];
            var y = _paddings.Top + (r - first) * _ch;
            var s = _lines[line];
            if (line == _caret.iLine && CurrentLineColor.A > 0)
                g.FillRectangle(curLineBrush, left, y, width - left, _ch);

            // Seleção
            if (HasSelection && line >= selMin.iLine && line <= selMax.iLine)
            {
                var from = line == selMin.iLine ? Math.Max(start, selMin.iChar) : start;
                var to = line == selMax.iLine ? Math.Min(start + len, selMax.iChar) : start + len;
                var x1 = textLeft + XInRow(r, from);
                var x2 = textLeft + XInRow(r, to);
                var lastRowOfLine = r + 1 >= _rows.Count || _rows[r + 1].Line != line;
                if (line < selMax.iLine && lastRowOfLine) x2 += _cw;
                if (x2 > x1) g.FillRectangle(selBrush, x1, y, x2 - x1, _ch);
            }

            // Texto, em trechos de mesmo estilo
            var marks = _marks[line];
            var x = textLeft + 0f;
            var i = start;
            while (i < start + len)
            {
                var j = i;
                var cols = 0;
                while (j < start + len && marks[j] == marks[i]) cols += ColumnsOf(s[j++]);
                var run = s.Substring(i, j - i).Replace("\t", new string(' ', TabColumns));
                var (foreBrush, backBrush, fontStyle) = Effective(marks[i]);
                if (backBrush != null) g.FillRectangle(backBrush, x, y, cols * _cw, _ch);
                if (x + cols * _cw >= left && x <= width && run.Trim().Length > 0)
                    g.DrawString(run, FontFor(fontStyle), foreBrush ?? fore, x, y, StringFormat.GenericTypographic);
                x += cols * _cw;
                i = j;
            }
        }
        g.ResetClip();

        // Números de linha e PaintLine, uma vez por linha visível
        using var numBrush = new SolidBrush(LineNumberColor);
        using var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Far };
        for (var r = first; r <= last; r++)
        {
            var (line, start, _) = _rows[r];
            if (start != 0 && r != first) continue;
            var y = _paddings.Top + (r - first) * _ch;
            if (_showLineNumbers && start == 0)
                g.DrawString((line + 1).ToString(), FontFor(FontStyle.Regular), numBrush,
                    new RectangleF(0, y, left - MinLeftIndent - 2 + CharWidth / 2f, _ch + 4), sf);
            var rowsOfLine = (line + 1 < _lineFirstRow.Count ? _lineFirstRow[line + 1] : _rows.Count) - _lineFirstRow[line];
            var top = _paddings.Top + (_lineFirstRow[line] - first) * _ch;
            PaintLine?.Invoke(this, new PaintLineEventArgs(line, new Rectangle(left, top, width - left, _ch * rowsOfLine), g, e.ClipRectangle));
        }

        // Caret
        if (Focused)
        {
            var cr = RowOf(_caret);
            if (cr >= first && cr <= last)
            {
                var cx = textLeft + XInRow(cr, _caret.iChar);
                var cy = _paddings.Top + (cr - first) * _ch;
                if (cx >= left)
                    using (var p = new Pen(CaretColor, 2)) g.DrawLine(p, cx, cy, cx, cy + _ch - 1);
            }
        }
        base.OnPaint(e);
    }

    /// <summary>O estilo registrado primeiro tem prioridade (como na biblioteca original).</summary>
    private (Brush? Fore, Brush? Back, FontStyle Style) Effective(uint mask)
    {
        Brush? foreBrush = null, back = null;
        var style = FontStyle.Regular;
        var styled = false;
        for (var k = 0; mask != 0 && k < _styles.Count; k++)
        {
            if ((mask & (1u << k)) == 0 || _styles[k] is not TextStyle ts) continue;
            if (!styled && ts.ForeBrush != null) { foreBrush = ts.ForeBrush; style = ts.FontStyle; styled = true; }
            back ??= ts.BackgroundBrush;
        }
        return (foreBrush, back, style);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // ── Teclado ─────────────────────────────────────────────────────

    protected override bool IsInputKey(Keys keyData)
    {
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
            case Keys.Tab: case Keys.Enter: case Keys.Home: case Keys.End:
            case Keys.PageUp: case Keys.PageDown: case Keys.Escape:
                return true;
        }
        return base.IsInputKey(keyData);
    }

    protected override bool IsInputChar(char charCode) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        var shift = e.Shift;
        var ctrl = e.Control && !e.Alt;
        switch (e.KeyCode)
        {
            case Keys.Left:
                if (HasSelection && !shift) { var p = SelMin; SetSelection(p, p); }
                else MoveCaret(ctrl ? WordLeft(_caret) : CharLeft(_caret), shift);
                break;
            case Keys.Right:
                if (HasSelection && !shift) { var p = SelMax; SetSelection(p, p); }
                else MoveCaret(ctrl ? WordRight(_caret) : CharRight(_caret), shift);
                break;
            case Keys.Up: MoveRows(-1, shift); break;
            case Keys.Down: MoveRows(1, shift); break;
            case Keys.PageUp: MoveRows(-VisibleRows, shift); break;
            case Keys.PageDown: MoveRows(VisibleRows, shift); break;
            case Keys.Home:
                if (ctrl) MoveCaret(new Place(0, 0), shift);
                else
                {
                    var s = _lines[_caret.iLine];
                    var indent = s.Length - s.TrimStart().Length;
                    MoveCaret(new Place(_caret.iChar == indent ? 0 : indent, _caret.iLine), shift);
                }
                break;
            case Keys.End:
                MoveCaret(ctrl ? new Place(_lines[^1].Length, _lines.Count - 1) : new Place(_lines[_caret.iLine].Length, _caret.iLine), shift);
                break;
            case Keys.Back:
                if (HasSelection) Replace(SelMin, SelMax, "", false);
                else if (Place.Compare(_caret, default) > 0) Replace(ctrl ? WordLeft(_caret) : CharLeft(_caret), _caret, "", false);
                break;
            case Keys.Delete:
                if (shift && HasSelection) Cut();
                else if (HasSelection) Replace(SelMin, SelMax, "", false);
                else Replace(_caret, ctrl ? WordRight(_caret) : CharRight(_caret), "", false);
                break;
            case Keys.Enter when !e.Control && !e.Alt:
                var line = _lines[SelMin.iLine];
                var ws = AutoIndent ? line.Substring(0, line.Length - line.TrimStart().Length) : "";
                if (ws.Length > SelMin.iChar) ws = ws.Substring(0, SelMin.iChar);
                Replace(SelMin, SelMax, "\n" + ws, false);
                break;
            case Keys.Tab when !e.Control && !e.Alt:
                // Shift+Tab is swallowed here with no edit, and Tab over a selection that spans
                // several lines replaces that selection with spaces. The library instead removes
                // one indent level on Shift+Tab and adds one to every selected line on Tab.
                if (!shift) Replace(SelMin, SelMax, new string(' ', TabColumns - _caret.iChar % TabColumns), true);
                break;
            case Keys.A when ctrl: SetSelection(new Place(_lines[^1].Length, _lines.Count - 1), new Place(0, 0)); break;
            case Keys.C when ctrl: Copy(); break;
            case Keys.Insert when ctrl: Copy(); break;
            case Keys.Insert when shift: Paste(); break;
            case Keys.X when ctrl: Cut(); break;
            case Keys.V when ctrl: Paste(); break;
            case Keys.Z when ctrl: Restore(_undo, _redo); break;
            case Keys.Y when ctrl: Restore(_redo, _undo); break;
            // Any key not listed above is left unhandled. Unlike the library's default hotkeys,
            // Ctrl+F and Ctrl+H do not open the find or replace dialogs here, and Insert does not
            // toggle overwrite mode.
            default: return;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled || e.KeyChar < ' ' || e.KeyChar == '\x7f') return;
        Replace(SelMin, SelMax, e.KeyChar.ToString(), true);
        e.Handled = true;
    }

    private void MoveCaret(Place p, bool extend)
    {
        var keep = _preferredX;
        SetSelection(p, extend ? _anchor : p);
        _preferredX = keep;
        DoCaretVisible();
    }

    private void MoveRows(int delta, bool extend)
    {
        var row = RowOf(_caret);
        if (_preferredX < 0) _preferredX = XInRow(row, _caret.iChar);
        var target = Math.Clamp(row + delta, 0, _rows.Count - 1);
        var x = _preferredX;
        Place p;
        if (target == row) p = delta < 0 ? new Place(0, 0) : new Place(_lines[^1].Length, _lines.Count - 1);
        else
        {
            var (line, start, len) = _rows[target];
            var s = _lines[line];
            var i = start;
            float cx = 0;
            for (; i < start + len; i++)
            {
                var w = ColumnsOf(s[i]) * _cw;
                if (x < cx + w / 2) break;
                cx += w;
            }
            var lastRowOfLine = target + 1 >= _rows.Count || _rows[target + 1].Line != line;
            if (i == start + len && !lastRowOfLine && i > start) i--;
            p = new Place(i, line);
        }
        MoveCaret(p, extend);
        _preferredX = x;
    }

    private Place CharLeft(Place p)
        => p.iChar > 0 ? new Place(p.iChar - 1, p.iLine)
            : p.iLine > 0 ? new Place(_lines[p.iLine - 1].Length, p.iLine - 1) : p;

    private Place CharRight(Place p)
        => p.iChar < _lines[p.iLine].Length ? new Place(p.iChar + 1, p.iLine)
            : p.iLine < _lines.Count - 1 ? new Place(0, p.iLine + 1) : p;

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private Place WordLeft(Place p)
    {
        if (p.iChar == 0) return CharLeft(p);
        var s = _lines[p.iLine];
        var i = p.iChar;
        while (i > 0 && char.IsWhiteSpace(s[i - 1])) i--;
        if (i > 0 && IsWordChar(s[i - 1])) while (i > 0 && IsWordChar(s[i - 1])) i--;
        else if (i > 0) i--;
        return new Place(i, p.iLine);
    }

    private Place WordRight(Place p)
    {
        var s = _lines[p.iLine];
        if (p.iChar >= s.Length) return CharRight(p);
        var i = p.iChar;
        if (IsWordChar(s[i])) while (i < s.Length && IsWordChar(s[i])) i++;
        else i++;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return new Place(i, p.iLine);
    }

    private void Copy()
    {
        if (HasSelection) Clipboard.SetText(SelectedText);
    }

    private void Cut()
    {
        if (!HasSelection) return;
        Copy();
        Replace(SelMin, SelMax, "", false);
    }

    private void Paste()
    {
        if (!Clipboard.ContainsText()) return;
        var args = new TextChangingEventArgs { InsertingText = Clipboard.GetText() };
        Pasting?.Invoke(this, args);
        if (args.InsertingText != null) Replace(SelMin, SelMax, args.InsertingText, false);
    }

    // ── Mouse ───────────────────────────────────────────────────────

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var p = PointToPlace(e.Location);
        if (e.Button == MouseButtons.Left)
        {
            SetSelection(p, (ModifierKeys & Keys.Shift) != 0 ? _anchor : p);
            _mouseSelecting = true;
        }
        else if (e.Button == MouseButtons.Right && !(HasSelection && Place.Compare(p, SelMin) >= 0 && Place.Compare(p, SelMax) <= 0))
            SetSelection(p, p);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_mouseSelecting || e.Button != MouseButtons.Left) return;
        SetSelection(PointToPlace(e.Location), _anchor);
        DoCaretVisible();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _mouseSelecting = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left || e.X < LeftIndent) return;
        var p = PointToPlace(e.Location);
        var s = _lines[p.iLine];
        int a = p.iChar, b = p.iChar;
        while (a > 0 && IsWordChar(s[a - 1])) a--;
        while (b < s.Length && IsWordChar(s[b])) b++;
        SetSelection(new Place(b, p.iLine), new Place(a, p.iLine));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        SetFirstRow(FirstRow - Math.Sign(e.Delta) * 3);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var f in _fonts.Values) f.Dispose();
            _replaceForm?.Dispose();
        }
        base.Dispose(disposing);
    }
}
