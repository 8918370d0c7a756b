namespace AlviFen.App;

/// <summary>Uma ocorrência da busca no editor (posição em caracteres + linha para a lista).</summary>
public sealed record SqlTextMatch(int Index, int Length, int Line, string Preview)
{
    public override string ToString() => $"linha {Line}: {Preview}";
}

/// <summary>Busca simples de texto no SQL do editor (Localizar no SQL).</summary>
public static class SqlTextSearch
{
    private const int PreviewLimit = 200;

    public static IEnumerable<SqlTextMatch> Find(string text, string query, bool matchCase)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query)) yield break;
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int line = 1, lineStart = 0, scanned = 0;
        for (int i = text.IndexOf(query, comparison); i >= 0; i = text.IndexOf(query, i + query.Length, comparison))
        {
            for (; scanned < i; scanned++)
                if (text[scanned] == '\n') { line++; lineStart = scanned + 1; }
            int lineEnd = text.IndexOf('\n', i);
            var preview = text.Substring(lineStart, (lineEnd < 0 ? text.Length : lineEnd) - lineStart).Trim();
            if (preview.Length > PreviewLimit) preview = preview[..PreviewLimit] + "…";
            yield return new SqlTextMatch(i, query.Length, line, preview);
        }
    }
}
