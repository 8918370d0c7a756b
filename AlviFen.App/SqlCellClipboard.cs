namespace AlviFen.App;

/// <summary>
/// Última célula copiada da grade: texto bruto e literal SQL. Colar o texto bruto no
/// editor insere o literal no lugar.
/// </summary>
public static class SqlCellClipboard
{
    public static string? Raw { get; private set; }
    public static string? Literal { get; private set; }

    /// <summary>
    /// Raw and Literal are always set and cleared together, so both describe the same cell.
    /// </summary>
    public static void Set(string raw, string literal)
    {
        Raw = raw;
        Literal = literal;
    }

    public static void Clear()
    {
        Raw = null;
        Literal = null;
    }
}
