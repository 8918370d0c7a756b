/*
 * Shows recorded executions in a modal dialog, newest first. It previews the full SQL of the
 * selected row and returns that SQL to the caller through SelectedSql. The constructor sets up the
 * columns, the event handlers and the theme colours, and then calls Fill once. Double-clicking a
 * row and pressing the "Abrir no editor" button both copy the current row's SQL into SelectedSql
 * before the dialog closes with OK. Cancel leaves SelectedSql null. Each list row keeps its
 * HistoryEntry in the item's Tag, and that is how the Current property finds the selected entry.
 */
namespace AlviFen.App;

/// Histórico de execuções: lista; OK devolve o SQL escolhido.
public sealed class HistoryForm : Form
{
    /// <summary>
    /// Assigned only by the double-click handler and the OK button handler. It stays null on
    /// Cancel, and also when OK is pressed with no row selected.
    /// </summary>
    public string? SelectedSql { get; private set; }

    private readonly IReadOnlyList<HistoryEntry> _entries;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly TextBox _preview = new() { Dock = DockStyle.Bottom, Height = 140, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9.5f) };

    public HistoryForm(IReadOnlyList<HistoryEntry> entries, Theme t)
    {
        _entries = entries;
        Text = "Histórico de execuções";
        Width = 900; Height = 600;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ShowInTaskbar = false;

        _list.Columns.Add("Quando", 130);
        _list.Columns.Add("Conexão", 120);
        _list.Columns.Add("Aba", 90);
        _list.Columns.Add("Tempo (ms)", 80, HorizontalAlignment.Right);
        _list.Columns.Add("Linhas", 70, HorizontalAlignment.Right);
        _list.Columns.Add("SQL", 380);
        // Line endings are first collapsed to \n and then expanded to \r\n, so the multiline
        // TextBox shows breaks even for mixed or bare-\n text. For example, "a\nb\r\nc" becomes
        // "a\r\nb\r\nc" and is not doubled.
        _list.SelectedIndexChanged += (_, _) => _preview.Text = (Current?.Sql ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        // Setting DialogResult closes the modal form, so a double-click on a row works like OK
        // with that row chosen. A double-click with no row selected does nothing.
        _list.DoubleClick += (_, _) => { if (Current != null) { SelectedSql = Current.Sql; DialogResult = DialogResult.OK; } };

        var ok = new Button { Text = "Abrir no editor", Width = 120, DialogResult = DialogResult.OK };
        // The button's own DialogResult closes the dialog. This handler only records which SQL to
        // return.
        ok.Click += (_, _) => SelectedSql = Current?.Sql;
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        // _list goes in first so that, under WinForms docking, the later bottom-docked controls
        // are placed before it. The button bar ends at the very bottom, the preview sits above it,
        // and the Fill list takes the rest.
        Controls.Add(_list);
        Controls.Add(_preview);
        Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;

        BackColor = t.Chrome; ForeColor = t.ChromeText;
        _list.BackColor = t.ListBack; _list.ForeColor = t.ListText;
        _preview.BackColor = t.EditorBack; _preview.ForeColor = t.EditorText;
        Fill();
    }

    /// <summary>
    /// Reads the HistoryEntry that Fill stored in the item's Tag. Returns null when no row is
    /// selected.
    /// </summary>
    private HistoryEntry? Current => _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as HistoryEntry;

    /// Mais recentes primeiro.
    private void Fill()
    {
        _list.BeginUpdate();
        // HistoryStore.Add appends, so the stored order is oldest first. Reversing it puts the
        // latest run at the top.
        foreach (var e in _entries.Reverse())
        {
            // Splitting with a null separator array splits on any whitespace, and empty pieces are
            // dropped. Rejoining with single spaces turns "SELECT *\r\n  FROM t" into "SELECT *
            // FROM t".
            var oneLine = string.Join(" ", e.Sql.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            var item = new ListViewItem(Tz.Format(e.When)) { Tag = e };
            item.SubItems.Add(e.Connection);
            item.SubItems.Add(e.Tab);
            item.SubItems.Add(e.ElapsedMs.ToString());
            item.SubItems.Add(e.RowCount.ToString());
            // Only the list cell is cut to 300 characters plus an ellipsis. The preview box still
            // shows the full SQL from the entry.
            item.SubItems.Add(oneLine.Length > 300 ? oneLine[..300] + "…" : oneLine);
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        // Highlights the most recent run when the list is not empty.
        if (_list.Items.Count > 0) _list.Items[0].Selected = true;
    }
}
