// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
namespace FastColoredTextBoxNS;

/// <summary>Diálogo Localizar e substituir do editor (ShowReplaceDialog).</summary>
internal sealed class ReplaceForm : Form
{
    private readonly FastColoredTextBox _tb;
    private readonly TextBox _find = new() { Width = 260 };
    private readonly TextBox _replace = new() { Width = 260 };
    /// <summary>
    /// Match case is the only search option, and searching is a plain ordinal substring match. The
    /// library's replace dialog also offers whole-word and regular-expression matching.
    /// </summary>
    private readonly CheckBox _matchCase = new() { Text = "Diferenciar maiúsc./minúsc.", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true };

    public string FindText { set => _find.Text = value; }

    public ReplaceForm(FastColoredTextBox tb)
    {
        _tb = tb;
        Text = "Localizar e substituir";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;

        var findNext = new Button { Text = "Localizar próximo", Width = 180 };
        var replace = new Button { Text = "Substituir", Width = 180 };
        var replaceAll = new Button { Text = "Substituir tudo", Width = 180 };
        var close = new Button { Text = "Fechar", Width = 180 };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(8) };
        grid.Controls.Add(new Label { Text = "Localizar:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        grid.Controls.Add(_find, 1, 0);
        grid.Controls.Add(new Label { Text = "Substituir por:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        grid.Controls.Add(_replace, 1, 1);
        grid.Controls.Add(_matchCase, 1, 2);
        grid.Controls.Add(_status, 1, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 190, FlowDirection = FlowDirection.TopDown, Padding = new Padding(4) };
        buttons.Controls.AddRange([findNext, replace, replaceAll, close]);
        Controls.Add(grid);
        Controls.Add(buttons);
        ClientSize = new Size(560, 135);

        findNext.Click += (_, _) => FindNext();
        replace.Click += (_, _) => ReplaceCurrent();
        replaceAll.Click += (_, _) => ReplaceAll();
        close.Click += (_, _) => Hide();
        AcceptButton = findNext;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { Hide(); e.Handled = true; } };
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
    }

    private StringComparison Comparison => _matchCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private bool FindNext()
    {
        var what = _find.Text;
        if (what.Length == 0) return false;
        var text = _tb.Text;
        var from = Math.Min(text.Length, _tb.SelectionStart + _tb.SelectionLength);
        var i = text.IndexOf(what, from, Comparison);
        if (i < 0) i = text.IndexOf(what, 0, Comparison);
        if (i < 0) { _status.Text = "Não encontrado."; return false; }
        _status.Text = "";
        _tb.SelectionStart = i;
        _tb.SelectionLength = what.Length;
        _tb.DoSelectionVisible();
        return true;
    }

    private void ReplaceCurrent()
    {
        if (_find.Text.Length > 0 && string.Equals(_tb.SelectedText, _find.Text, Comparison))
            _tb.SelectedText = _replace.Text;
        FindNext();
    }

    private void ReplaceAll()
    {
        var what = _find.Text;
        if (what.Length == 0) return;
        var text = _tb.Text;
        var hits = new List<int>();
        for (var i = text.IndexOf(what, 0, Comparison); i >= 0; i = text.IndexOf(what, i + what.Length, Comparison))
            hits.Add(i);
        // Do fim para o começo: os deslocamentos anteriores continuam válidos.
        for (var k = hits.Count - 1; k >= 0; k--)
        {
            _tb.SelectionStart = hits[k];
            _tb.SelectionLength = what.Length;
            _tb.SelectedText = _replace.Text;
        }
        _status.Text = $"{hits.Count} ocorrência(s) substituída(s).";
    }
}
