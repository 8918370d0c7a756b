/*
 * Finds every occurrence of the typed text in a FastColoredTextBox's content and lets the user
 * step through them, selecting each one in the editor. Typing or toggling case sensitivity calls
 * RebuildMatches, which reruns SqlTextSearch.Find over the whole editor text and refills the list.
 * Changing the list selection drives GoToSelected, which copies the match's Index and Length into
 * the editor selection. _matches and the list items are filled in the same order, so a list index
 * is also a match index. When the form is shown, a non-blank editor selection seeds the search
 * box.
 */
using FastColoredTextBoxNS;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AlviFen.App;

public sealed class EditorSearchForm : Form
{
    private readonly FastColoredTextBox _editor;
    private readonly PlaceholderTextBox _search = new();
    private readonly Label _count = new();
    private readonly ListBox _list = new();
    private readonly Button _prev = new() { Text = "Anterior", Width = 86 };
    private readonly Button _next = new() { Text = "Próximo", Width = 86 };
    private readonly Button _close = new() { Text = "Fechar", Width = 86 };
    private readonly CheckBox _matchCase = new() { Text = "Diferenciar maiúsc./minúsc.", AutoSize = true };
    /// <summary>
    /// Results of the last search. SelectRelative wraps around its count, so it must always be
    /// rebuilt together with the list items.
    /// </summary>
    private List<SqlTextMatch> _matches = [];

    public EditorSearchForm(FastColoredTextBox editor, Theme theme)
    {
        _editor = editor;
        Text = "Localizar no SQL";
        Width = 720;
        Height = 420;
        MinimumSize = new System.Drawing.Size(520, 260);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // Lets the form's own KeyDown handler see Escape and F3 even while a child control has
        // focus.
        KeyPreview = true;

        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 88, ColumnCount = 4, RowCount = 2, Padding = new Padding(10) };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        _search.Dock = DockStyle.Fill;
        _search.PlaceholderText = "Digite parte do texto...";
        // Every change to the text reruns the full search and jumps to the first match.
        _search.TextChanged += (_, _) => RebuildMatches(true);
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { SelectRelative(1); e.Handled = true; }
            else if (e.KeyCode == Keys.Down && _list.Items.Count > 0) { _list.Focus(); e.Handled = true; }
        };
        _prev.Click += (_, _) => SelectRelative(-1);
        _next.Click += (_, _) => SelectRelative(1);
        _close.Click += (_, _) => Close();
        _matchCase.CheckedChanged += (_, _) => RebuildMatches(true);
        _count.Dock = DockStyle.Fill;
        _count.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        top.Controls.Add(_search, 0, 0);
        top.Controls.Add(_prev, 1, 0);
        top.Controls.Add(_next, 2, 0);
        top.Controls.Add(_close, 3, 0);
        top.Controls.Add(_matchCase, 0, 1);
        top.Controls.Add(_count, 1, 1);
        top.SetColumnSpan(_count, 3);

        _list.Dock = DockStyle.Fill;
        _list.IntegralHeight = false;
        _list.DoubleClick += (_, _) => GoToSelected(focusEditor: true);
        // A plain selection change (arrow keys, click, SelectRelative) only moves the editor
        // selection and keeps focus here. Double-click or Enter also hands focus to the editor.
        _list.SelectedIndexChanged += (_, _) => GoToSelected(focusEditor: false);
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { GoToSelected(focusEditor: true); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
        };

        // The later-added top panel is docked first and claims the top strip, and _list then fills
        // the remaining area.
        Controls.Add(_list);
        Controls.Add(top);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
            else if (e.KeyCode == Keys.F3) { SelectRelative(e.Shift ? -1 : 1); e.Handled = true; }
        };
        ApplyTheme(theme);
        Shown += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_editor.SelectedText))
            {
                // Trimmed so that whitespace around the selection does not become part of the
                // pattern.
                _search.Text = _editor.SelectedText.Trim();
            }
            _search.Focus();
            _search.SelectAll();
            // Runs the search even when the box text did not change and TextChanged therefore
            // never fired.
            RebuildMatches(selectFirst: true);
        };
    }

    private void RebuildMatches(bool selectFirst)
    {
        _matches = SqlTextSearch.Find(_editor.Text, _search.Text, _matchCase.Checked).ToList();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var match in _matches) _list.Items.Add(match);
        _list.EndUpdate();
        _count.Text = _matches.Count == 0 ? "Nenhuma ocorrência" : $"{_matches.Count} ocorrência(s)";
        _prev.Enabled = _next.Enabled = _matches.Count > 0;
        // Items.Clear resets the selection to -1, so setting 0 here raises SelectedIndexChanged
        // and moves the editor to the first match.
        if (selectFirst && _matches.Count > 0) _list.SelectedIndex = 0;
    }

    private void SelectRelative(int direction)
    {
        if (_matches.Count == 0) return;
        var current = _list.SelectedIndex;
        // With 5 matches, going -1 from index 0 gives (0-1+5)%5 = 4, and going +1 from 4 gives 0.
        // With nothing selected, it starts at 0 whatever the direction.
        var next = current < 0 ? 0 : (current + direction + _matches.Count) % _matches.Count;
        _list.SelectedIndex = next;
        // The explicit call also covers the case where the index did not change, such as a single
        // match, when no selection event fires.
        GoToSelected(focusEditor: false);
    }

    private void GoToSelected(bool focusEditor)
    {
        if (_list.SelectedItem is not SqlTextMatch match) return;
        try
        {
            _editor.SelectionStart = match.Index;
            _editor.SelectionLength = match.Length;
            // Scrolls the editor so the new selection is in view.
            _editor.DoSelectionVisible();
            if (focusEditor) _editor.Focus();
        }
        catch
        {
            // A área foi editada após a busca; a próxima pesquisa recalcula os índices.
        }
    }

    private void ApplyTheme(Theme theme)
    {
        BackColor = theme.Chrome;
        ForeColor = theme.ChromeText;
        _search.BackColor = theme.ListBack;
        _search.ForeColor = theme.ListText;
        _list.BackColor = theme.ListBack;
        _list.ForeColor = theme.ListText;
        _count.ForeColor = theme.ChromeText;
        _matchCase.ForeColor = theme.ChromeText;
        Font = new System.Drawing.Font("Segoe UI", 9f);
        _search.Font = Font;
        _list.Font = new System.Drawing.Font("Consolas", 9f);
    }
}
