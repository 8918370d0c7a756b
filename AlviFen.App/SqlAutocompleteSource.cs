using System.Collections;
using System.Text.RegularExpressions;
using FastColoredTextBoxNS;

namespace AlviFen.App;

/// <summary>
/// Contexto-ciente: após '#', sugere tabelas temporárias extraídas do próprio editor;
/// após "alias." ou "tabela.", sugere as colunas dessa tabela; após "from|join", sugere tabelas (temp + reais);
/// fora disso, sugere COLUNAS das tabelas do FROM/JOIN da declaração corrente; sem FROM, cai no catálogo geral.
/// </summary>
public sealed class SqlAutocompleteSource : IEnumerable<AutocompleteItem>
{
    /// <summary>
    /// Group 1 is the table name without its schema. Group 2 is an optional alias, which can
    /// capture a keyword such as WHERE, hence NotAliases.
    /// </summary>
    private static readonly Regex FromJoin = new(@"\b(?:from|join)\s+(?:\w+\.)?(\w+)(?:\s+(?:as\s+)?(\w+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ClauseKw = new(@"\b(from|join|where|select|set|on|and|or|group|order|having|update|delete|values|into|by)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly HashSet<string> NotAliases = new(StringComparer.OrdinalIgnoreCase) { "where", "join", "inner", "left", "right", "outer", "on", "as", "and", "or", "group", "order", "having" };

    private readonly FastColoredTextBox _tb;
    private readonly Func<IReadOnlyList<string>> _tables;
    private readonly Func<string, IReadOnlyList<string>?> _cachedColumns;
    private readonly Action<string> _requestColumns;

    public SqlAutocompleteSource(
        FastColoredTextBox tb,
        Func<IReadOnlyList<string>> tables,
        Func<string, IReadOnlyList<string>?> cachedColumns,
        Action<string> requestColumns)
    {
        _tb = tb; _tables = tables; _cachedColumns = cachedColumns; _requestColumns = requestColumns;
    }

    public IEnumerator<AutocompleteItem> GetEnumerator()
    {
        var text = _tb.Text;
        // Clamping keeps the caret inside the text even if the selection position runs past its
        // end.
        var caret = Math.Clamp(_tb.SelectionStart, 0, text.Length);

        // token parcial sob o cursor (letras/dígitos/_)
        int tokenStart = caret; while (tokenStart > 0 && IsIdent(text[tokenStart - 1])) tokenStart--;

        // limite da declaração: do ';' anterior até o próximo ';' — consultas múltiplas na mesma aba
        // não “vazam” umas para as outras (tabelas do FROM, aliases).
        int start = tokenStart > 0 ? text.LastIndexOf(';', tokenStart - 1) : -1;
        start = start < 0 ? 0 : start + 1;
        int end = caret < text.Length ? text.IndexOf(';', caret) : -1;
        if (end < 0) end = text.Length;
        string stmt = text[start..end];

        // identificador antes do token parcial, precedido de '.' → contexto "qualificado": alias/tabela + ponto
        int p = tokenStart - 1;
        // Checked before the '#' and from/join contexts, so a dot always means columns of the
        // table or alias before it.
        if (p >= 0 && text[p] == '.')
        {
            var id = IdentEndingAt(text, p);
            // No identifier before the dot, or an unknown name, yields no columns.
            var qualified = id.Length == 0 ? null : ResolveTable(id, stmt);
            foreach (var item in ColumnsOf(qualified is null ? Array.Empty<string>() : [qualified]))
                yield return item;
            yield break;
        }

        // contexto "#tt" (sozinho ou parcial): tabelas temporárias
        if (p >= 0 && text[p] == '#')
        {
            foreach (var it in TempTableItems())
                yield return it;
            yield break;
        }

        // contexto "from|join" → tabelas (temp primeiro, já que #tt é o caso comum)
        if (LastClauseKeyword(text[start..tokenStart]) is "from" or "join")
        {
            foreach (var it in TempTableItems())
                yield return it;
            foreach (var t in _tables())
                yield return new AutocompleteItem(t);
            yield break;
        }

        // fora do from/join — colunas das tabelas do FROM/JOIN
        var tabs = ParseFromTables(stmt);

        // sem FROM — fallback: tabelas temporárias + catálogo geral de tabelas
        if (tabs.Count == 0)
        {
            foreach (var it in TempTableItems())
                yield return it;
            foreach (var t in _tables())
                yield return new AutocompleteItem(t);
            yield break;
        }

        // colunas: união do cache de cada tabela; sem cache → pede e não escreve nada
        foreach (var it in ColumnsOf(tabs))
            yield return it;
    }

    private List<AutocompleteItem> ColumnsOf(IEnumerable<string> tables)
    {
        // Column names are deduplicated case-insensitively across tables, and the first spelling
        // is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<AutocompleteItem>();
        foreach (var t in tables.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var cols = _cachedColumns(t);
            // An uncached table asks for its columns and contributes nothing now. The request
            // repeats on each enumeration until the cache answers.
            if (cols is null) { _requestColumns(t); continue; }
            foreach (var c in cols)
                if (seen.Add(c)) list.Add(new AutocompleteItem(c));
        }
        return list;
    }

    /// <summary>Tabelas temporárias declaradas no editor (#nome), sem repetição.</summary>
    private IEnumerable<AutocompleteItem> TempTableItems()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Scans the whole editor, not only the current statement, so temp tables from other
        // statements show up too.
        foreach (Match m in Regex.Matches(_tb.Text, @"#\w+"))
            if (seen.Add(m.Value))
                yield return new TempTableItem(m.Value);
    }

    private List<string> ParseFromTables(string stmt)
    {
        var tabs = new List<string>();
        foreach (Match m in FromJoin.Matches(stmt))
        {
            var table = m.Groups[1].Value;
            if (!tabs.Any(x => x.Equals(table, StringComparison.OrdinalIgnoreCase)))
                tabs.Add(table);
        }
        return tabs;
    }

    private static string LastClauseKeyword(string textBeforeToken)
    {
        var matches = ClauseKw.Matches(textBeforeToken);
        return matches.Count == 0 ? "" : matches[^1].Value.ToLowerInvariant();
    }

    /// <summary>Resolve alias→tabela pelo FROM/JOIN da declaração corrente; sem alias, o próprio ident é a tabela.</summary>
    private string? ResolveTable(string id, string stmt)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in FromJoin.Matches(stmt))
        {
            var table = m.Groups[1].Value;
            var alias = m.Groups[2].Value;
            // A keyword caught as an alias is ignored. A table always maps to itself, and a later
            // match for the same alias overwrites the earlier one.
            if (alias.Length > 0 && !NotAliases.Contains(alias)) map[alias] = table;
            map[table] = table;
        }
        // If the name is neither an alias nor a table in the statement, it falls back to a
        // case-insensitive catalog match, or null.
        return map.TryGetValue(id, out var t) ? t : _tables().FirstOrDefault(n => n.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Identificador (letras/dígitos/_) que termina exatamente antes do caractere na posição <paramref name="end"/>.</summary>
    private static string IdentEndingAt(string text, int end)
    {
        int s = end; while (s > 0 && IsIdent(text[s - 1])) s--;
        return text[s..end];
    }

    private static bool IsIdent(char c) => char.IsLetterOrDigit(c) || c == '_';

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Item de autocomplete para tabelas temporárias: casa o nome com ou sem o prefixo '#'.</summary>
internal sealed class TempTableItem : AutocompleteItem
{
    public TempTableItem(string text) : base(text) { ToolTipTitle = "Tabela temporária"; ToolTipText = "Declarada no código"; }

    public override CompareResult Compare(string fragmentText)
    {
        // The leading '#' is removed and matching is a substring test. For example, both "tmp" and
        // "#tmp" show "#tmp_x".
        var f = fragmentText.TrimStart('#');
        if (f.Length == 0) return CompareResult.Visible; // '#' sozinho: mostra todas
        return Text.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 ? CompareResult.Visible : CompareResult.Hidden;
    }
}
