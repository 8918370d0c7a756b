namespace AlviFen.App;

/// <summary>
/// Professional color table driven by the active theme — overrides the
/// light-blue hover built into System.Windows.Forms.ToolStrip /
/// ContextMenuStrip when UseSystemColors=true (which is default).
/// </summary>
public sealed class ThemedColorTable : System.Windows.Forms.ProfessionalColorTable
{
    private readonly System.Drawing.Color _back;
    private readonly System.Drawing.Color _border;
    private readonly System.Drawing.Color _hover;
    public ThemedColorTable(Theme theme, System.Drawing.Color? back = null)
    {
        // A caller can pass its own background to tint one strip differently; otherwise the
        // theme's chrome color is used.
        _back = back ?? theme.Chrome;   // sidebar/banner/tbar tint
        _border = theme.Border;
        _hover = theme.SelectionBack;
        // Entries not overridden here fall back to the base table, and this keeps them from using
        // system colors.
        UseSystemColors = false;
    }

    /// <summary>
    /// Begin, middle and end share one color, so the gradient renders flat.
    /// </summary>
    public override System.Drawing.Color ToolStripGradientBegin => _back;
    public override System.Drawing.Color ToolStripGradientMiddle => _back;
    public override System.Drawing.Color ToolStripGradientEnd => _back;
    public override System.Drawing.Color MenuStripGradientBegin => _back;
    public override System.Drawing.Color MenuStripGradientEnd => _back;
    /// <summary>
    /// Border and separators share the theme's border color so dividers match the strip outline.
    /// </summary>
    public override System.Drawing.Color ToolStripBorder => _border;
    public override System.Drawing.Color ImageMarginGradientBegin => _back;
    public override System.Drawing.Color ImageMarginGradientMiddle => _back;
    public override System.Drawing.Color ImageMarginGradientEnd => _back;

    // Button selected/pressed/checked — flat hover renders this.
    public override System.Drawing.Color ButtonSelectedGradientBegin => _hover;
    public override System.Drawing.Color ButtonSelectedGradientMiddle => _hover;
    public override System.Drawing.Color ButtonSelectedGradientEnd => _hover;
    public override System.Drawing.Color ButtonSelectedHighlight => _hover;

    // ContextMenu item highlight.
    public override System.Drawing.Color MenuItemSelected => _hover;
    public override System.Drawing.Color MenuItemSelectedGradientBegin => _hover;
    public override System.Drawing.Color MenuItemSelectedGradientEnd => _hover;

    // Separator color so toolbar dividers also fit theme.
    public override System.Drawing.Color SeparatorDark => _border;
    public override System.Drawing.Color SeparatorLight => _border;
}
