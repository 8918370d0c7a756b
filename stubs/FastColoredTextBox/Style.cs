// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
namespace FastColoredTextBoxNS;

/// <summary>Estilo aplicado a trechos do texto (ver Range.SetStyle).</summary>
public abstract class Style
{
}

/// <summary>Cor do texto, cor de fundo e estilo da fonte de um trecho.</summary>
public sealed class TextStyle : Style
{
    public Brush? ForeBrush { get; set; }
    public Brush? BackgroundBrush { get; set; }
    public FontStyle FontStyle { get; set; }

    public TextStyle(Brush? foreBrush, Brush? backgroundBrush, FontStyle fontStyle)
    {
        ForeBrush = foreBrush;
        BackgroundBrush = backgroundBrush;
        FontStyle = fontStyle;
    }
}
