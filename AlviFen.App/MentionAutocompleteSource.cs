/*
 * Builds the completion list shown after an '@' typed in the editor, using the SQL around the
 * caret to decide what to offer. Each enumeration rereads the editor text and caret, then finds
 * the statement between semicolons that holds the mention. If the last clause keyword before the
 * '@' is from or join, it offers '#' names from the text plus tables. Otherwise it offers columns
 * of the tables named in that statement, and with no such tables it offers the '#' names plus all
 * objects. MentionItem then filters these entries by what was typed after the '@'.
 */
using System.Text.RegularExpressions;
using FastColoredTextBoxNS;

namespace AlviFen.App;

/// Autocomplete sensível ao contexto após '@': objetos de banco, colunas
/// e variáveis de memória (#nome).
public sealed class MentionAutocompleteSource : System.Collections.Generic.IEnumerable<AutocompleteItem>
{
    /// <summary>
    /// Group 1 takes the table name after from or join and drops an optional one-part schema
    /// prefix, so "join dbo.Orders o" captures Orders.
    /// </summary>
    private static readonly Regex FromJoin = new(
        @"\b(?:from|join)\s+(?:\w+\.)?(\w+)(?:\s+(?:as\s+)?(\w+))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly FastColoredTextBox _tb;
    private readonly System.Func<System.Collections.Generic.IReadOnlyList<string>> _tables;
    private readonly System.Func<System.Collections.Generic.IReadOnlyList<string>> _objects;
    /// <summary>
    /// Returns null when a table's columns are not known yet; ColumnsOf then calls _requestColumns
    /// for that table instead.
    /// </summary>
    private readonly System.Func<string, System.Collections.Generic.IReadOnlyList<string>?> _cachedColumns;
    private readonly System.Action<string> _requestColumns;

    public MentionAutocompleteSource(
        FastColoredTextBox tb,
        System.Func<System.Collections.Generic.IReadOnlyList<string>> tables,
        System.Func<System.Collections.Generic.IReadOnlyList<string>> objects,
        System.Func<string, System.Collections.Generic.IReadOnlyList<string>?> cachedColumns,
        System.Action<string> requestColumns)
    {
        _tb = tb;
        _tables = tables;
        _objects = objects;
        _cachedColumns = cachedColumns;
        _requestColumns = requestColumns;
    }

    public System.Collections.Generic.IEnumerator<AutocompleteItem> GetEnumerator()
    {
        var text = _tb.Text;
        // SelectionStart is clamped so the text indexing below stays within range.
        var caret = System.Math.Clamp(_tb.SelectionStart, 0, text.Length);

        // Token atual = prefixo de identificador até o cursor.
        var tokenStart = caret;
        while (tokenStart > 0 && IsIdent(text[tokenStart - 1])) tokenStart--;
        // The character just before the identifier prefix must be '@'. With "select @cu" and the
        // caret after "cu", tokenStart lands on 'c' and mentionAt on '@'. An empty prefix right
        // after '@' also qualifies.
        var mentionAt = tokenStart - 1;
        if (mentionAt < 0) yield break;

        if (text[mentionAt] != '@') yield break;

        // Escopo = statement (entre ';') atual.
        var scopeStart = mentionAt > 0 ? text.LastIndexOf(';', mentionAt - 1) : -1;
        scopeStart = scopeStart < 0 ? 0 : scopeStart + 1;
        // The statement ends at the first ';' at or after the caret, so tables typed after the
        // caret in the same statement still count.
        var semi = caret < text.Length ? text.IndexOf(';', caret) : -1;
        var scopeEnd = semi < 0 ? text.Length : semi;
        var stmt = text.Substring(scopeStart, scopeEnd - scopeStart);

        // Após from/join (sem tabela extra) → tabelas disponíveis.
        var before = text.Substring(scopeStart, mentionAt - scopeStart);
        // Only text before the '@' decides the clause. In "select * from Orders where @" the last
        // keyword is where, so columns are offered rather than tables.
        var kw = LastClauseKeyword(before);
        if (kw == "from" || kw == "join")
        {
            foreach (var item in TempItems()) yield return item;
            foreach (var t in _tables()) yield return new MentionItem(t);
            yield break;
        }

        // Demais contextos: colunas das tabelas FROM/JOIN, se conhecidas.
        var tables = ParseFromTables(stmt);
        if (tables.Count > 0)
        {
            foreach (var item in ColumnsOf(tables)) yield return item;
            yield break;
        }

        // Fallback (ex.: output params de EXEC, sem tabela) → todos os objetos.
        foreach (var item in TempItems()) yield return item;
        foreach (var o in _objects()) yield return new MentionItem(o);
    }

    /// Colunas das tabelas informadas, sem duplicatas (cache; pede o que falta).
    private System.Collections.Generic.List<AutocompleteItem> ColumnsOf(
        System.Collections.Generic.IEnumerable<string> tables)
    {
        // Tables are deduplicated and columns merged case-insensitively, so an Id column shared by
        // two joined tables appears once. The list is built eagerly, in table order.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var list = new System.Collections.Generic.List<AutocompleteItem>();
        foreach (var t in tables.Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            var cols = _cachedColumns(t);
            // An uncached table triggers a request and contributes nothing now. Its columns appear
            // only on a later enumeration, once the cache can answer.
            if (cols is null) { _requestColumns(t); continue; }
            foreach (var c in cols)
                if (seen.Add(c)) list.Add(new MentionItem(c));
        }
        return list;
    }

    /// Variáveis declaradas no documento (#nome), sem duplicatas.
    private System.Collections.Generic.IEnumerable<AutocompleteItem> TempItems()
    {
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Scans the whole editor text, not just the current statement, and keeps the first
        // spelling met for each name.
        foreach (Match t in Regex.Matches(_tb.Text, @"#\w+"))
            if (seen.Add(t.Value)) yield return new MentionItem(t.Value);
    }

    /// Tabelas listadas após from/join, sem duplicatas.
    private System.Collections.Generic.List<string> ParseFromTables(string stmt)
    {
        var list = new System.Collections.Generic.List<string>();
        foreach (Match m in FromJoin.Matches(stmt))
        {
            var tbl = m.Groups[1].Value;
            if (!list.Any(x => x.Equals(tbl, System.StringComparison.OrdinalIgnoreCase)))
                list.Add(tbl);
        }
        return list;
    }

    /// Última palavra-chave de cláusula no texto (from/join/where/select/...).
    private static string LastClauseKeyword(string textBeforeToken)
    {
        var matches = ClauseKw.Matches(textBeforeToken);
        // Returns the lowercase form of the last match, or an empty string when no keyword
        // appears; that falls through to the column or object cases.
        return matches.Count == 0 ? "" : matches[^1].Value.ToLowerInvariant();
    }

    /// <summary>
    /// Word boundaries keep names such as fromDate or orders from matching from or or.
    /// </summary>
    private static readonly Regex ClauseKw = new(
        @"\b(from|join|where|select|set|on|and|or|group|order|having|update|delete|values|into|by)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The backward walk over the prefix stops at any other character, such as '.' or a space.
    /// </summary>
    private static bool IsIdent(char c) => char.IsLetterOrDigit(c) || c == '_';

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// Compara apenas o fragmento após o último '@' (menção atual).
internal sealed class MentionItem : AutocompleteItem
{
    public MentionItem(string text) : base(text) { }

    public override CompareResult Compare(string fragmentText)
    {
        // Filters on the text after the last '@' in the fragment; with nothing typed yet, every
        // item stays visible.
        var at = fragmentText.LastIndexOf('@');
        var frag = at < 0 ? fragmentText : fragmentText[(at + 1)..];
        if (frag.Length == 0) return CompareResult.Visible;
        // This is a case-insensitive substring test, not a prefix test: the fragment "@name" keeps
        // both Name and customer_name.
        return Text.IndexOf(frag, System.StringComparison.OrdinalIgnoreCase) >= 0
            ? CompareResult.Visible
            : CompareResult.Hidden;
    }
}
