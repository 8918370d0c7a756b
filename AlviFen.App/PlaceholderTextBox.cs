namespace AlviFen.App;

/// <summary>
/// TextBox com texto de dica enquanto vazia (o net48 não tem TextBox.PlaceholderText e o
/// EM_SETCUEBANNER não funciona no Mono): a dica é um Label cinza dentro da caixa.
/// </summary>
public class PlaceholderTextBox : TextBox
{
    /// <summary>
    /// The (1,1) offset keeps the hint inside the border.
    /// </summary>
    private readonly Label _hint = new() { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };

    public PlaceholderTextBox()
    {
        // The label would otherwise swallow clicks meant for the box.
        _hint.Click += (_, _) => Focus();
        Controls.Add(_hint);
    }

    public string PlaceholderText { get => _hint.Text; set => _hint.Text = value; }

    /// <summary>
    /// The hint depends only on emptiness, not on focus.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { _hint.Visible = TextLength == 0; base.OnTextChanged(e); }
    protected override void OnBackColorChanged(EventArgs e) { _hint.BackColor = BackColor; base.OnBackColorChanged(e); }
    protected override void OnFontChanged(EventArgs e) { _hint.Font = Font; base.OnFontChanged(e); }
}
