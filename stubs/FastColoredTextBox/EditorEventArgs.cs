// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
namespace FastColoredTextBoxNS;

/// <summary>Texto alterado: linhas inteiras tocadas pela edição.</summary>
public sealed class TextChangedEventArgs : EventArgs
{
    public Range ChangedRange { get; }
    public TextChangedEventArgs(Range changedRange) => ChangedRange = changedRange;
}

/// <summary>Texto prestes a entrar (colar); o handler pode trocá-lo.</summary>
public sealed class TextChangingEventArgs : EventArgs
{
    public string? InsertingText { get; set; }
}

public sealed class LineInsertedEventArgs : EventArgs
{
    public int Index { get; }
    public int Count { get; }
    public LineInsertedEventArgs(int index, int count) { Index = index; Count = count; }
}

public sealed class LineRemovedEventArgs : EventArgs
{
    public int Index { get; }
    public int Count { get; }
    public LineRemovedEventArgs(int index, int count) { Index = index; Count = count; }
}

/// <summary>Pintura de uma linha visível: retângulo da linha e o Graphics do controle.</summary>
public sealed class PaintLineEventArgs : PaintEventArgs
{
    public int LineIndex { get; }
    public Rectangle LineRect { get; }

    public PaintLineEventArgs(int lineIndex, Rectangle lineRect, Graphics graphics, Rectangle clipRect)
        : base(graphics, clipRect)
    {
        LineIndex = lineIndex;
        LineRect = lineRect;
    }
}
