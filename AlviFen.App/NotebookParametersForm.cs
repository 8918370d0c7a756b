/*
 * Dialog that collects one value per debug parameter for a notebook run. The grid gets one row per
 * parameter, prefilled with any earlier value matched by name. On OK, the value column is read
 * back into Values as name/value pairs in grid order. An empty cell, which the header labels as
 * NULL, is carried as an empty string.
 */
using AlviFen.Core.Debugging;

namespace AlviFen.App;

/// Valores dos parâmetros da procedure para o Notebook Debug (um por linha).
public sealed class NotebookParametersForm : Form
{
    /// <summary>
    /// Starts empty and is replaced only by the OK handler, so after Cancel it holds no pairs.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Values { get; private set; } = Array.Empty<KeyValuePair<string, string>>();

    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.CellSelect,
        EditMode = DataGridViewEditMode.EditOnEnter, EnableHeadersVisualStyles = false, BorderStyle = BorderStyle.None,
    };

    public NotebookParametersForm(IReadOnlyList<DebugParameter> parameters, IReadOnlyDictionary<string, string> currentValues, Theme t)
    {
        Text = "Parâmetros do Notebook";
        Width = 560; Height = 380;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ShowInTaskbar = false;

        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Parâmetro", ReadOnly = true, FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo", ReadOnly = true, FillWeight = 25 });
        // Only this column is editable; the first two hold the name and the type and are
        // read-only.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valor (vazio = NULL)", FillWeight = 45 });
        foreach (var p in parameters)
            _grid.Rows.Add(p.Name, p.Type, currentValues.TryGetValue(p.Name, out var v) ? v : "");

        var ok = new Button { Text = "OK", Width = 100, DialogResult = DialogResult.OK };
        ok.Click += (_, _) =>
        {
            // Commits the cell still being edited; without this, a value typed without leaving the
            // cell would be missed by the read below.
            _grid.EndEdit();
            // Column 0 is the name and column 2 the value, and a null cell becomes an empty
            // string. ToList takes a snapshot, so Values no longer depends on the grid.
            Values = _grid.Rows.Cast<DataGridViewRow>()
                .Select(r => new KeyValuePair<string, string>((string)r.Cells[0].Value, r.Cells[2].Value?.ToString() ?? ""))
                .ToList();
        };
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        Controls.Add(_grid);
        Controls.Add(buttons);
        CancelButton = cancel;
        // Once the form is visible, this moves the cursor to the first row's value cell so typing
        // can start there. It is skipped when there are no parameters.
        Shown += (_, _) => { if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[2]; };

        BackColor = t.Chrome; ForeColor = t.ChromeText;
        _grid.BackgroundColor = t.ListBack;
        _grid.GridColor = t.Border;
        _grid.DefaultCellStyle.BackColor = t.ListBack;
        _grid.DefaultCellStyle.ForeColor = t.ListText;
        _grid.DefaultCellStyle.SelectionBackColor = t.SelectionBack;
        _grid.DefaultCellStyle.SelectionForeColor = t.SelectionText;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = t.Chrome;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = t.ChromeText;
    }
}
