namespace AlviFen.App;

/// <summary>Localizar coluna da grade (Ctrl+Shift+F): filtra enquanto digita; devolve o índice na lista recebida.</summary>
public sealed class ColumnFinderForm : Form
{
    private readonly IReadOnlyList<string> _columns;
    private readonly TextBox _filter = new() { Dock = DockStyle.Top };
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly List<int> _shown = [];

    public int SelectedIndex { get; private set; } = -1;

    public ColumnFinderForm(IReadOnlyList<string> columnNames, Theme theme)
    {
        _columns = columnNames;
        Text = "Localizar coluna";
        Width = 360; Height = 420;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        KeyPreview = true;

        _filter.TextChanged += (_, _) => Refill();
        _list.DoubleClick += (_, _) => Accept();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Accept(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            else if ((e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) && _filter.Focused && _list.Items.Count > 0)
            {
                int i = _list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1);
                _list.SelectedIndex = Math.Clamp(i, 0, _list.Items.Count - 1);
                e.Handled = true;
            }
        };

        Controls.Add(_list);
        Controls.Add(_filter);
        BackColor = theme.Chrome; ForeColor = theme.ChromeText;
        _filter.BackColor = _list.BackColor = theme.ListBack;
        _filter.ForeColor = _list.ForeColor = theme.ListText;
        Refill();
    }

    private void Refill()
    {
        string f = _filter.Text.Trim();
        _shown.Clear();
        _list.BeginUpdate();
        _list.Items.Clear();
        for (int i = 0; i < _columns.Count; i++)
        {
            if (f.Length > 0 && _columns[i].IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0) continue;
            _shown.Add(i);
            _list.Items.Add(_columns[i]);
        }
        _list.EndUpdate();
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void Accept()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _shown.Count) return;
        SelectedIndex = _shown[_list.SelectedIndex];
        DialogResult = DialogResult.OK;
        Close();
    }
}
