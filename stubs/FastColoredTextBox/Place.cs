// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
namespace FastColoredTextBoxNS;

/// <summary>Posição no texto: caractere e linha (base 0).</summary>
public struct Place
{
    public int iChar;
    public int iLine;

    public Place(int iChar, int iLine)
    {
        this.iChar = iChar;
        this.iLine = iLine;
    }

    /// <summary>Ordena por linha e depois por caractere.</summary>
    internal static int Compare(Place a, Place b)
        => a.iLine != b.iLine ? a.iLine.CompareTo(b.iLine) : a.iChar.CompareTo(b.iChar);
}
