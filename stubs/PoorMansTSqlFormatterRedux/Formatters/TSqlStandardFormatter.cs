// Pequena substituição da biblioteca PoorMansTSqlFormatterRedux, escrita a partir dos
// chamadores do AlviFen (SqlPrettyPrinter); não é a biblioteca original.

using System.Text;
using PoorMansTSqlFormatterRedux.Interfaces;

namespace PoorMansTSqlFormatterRedux.Formatters;

/// <summary>
/// Formatador por linhas: cada cláusula na sua linha, listas e condições expandidas,
/// sub-consultas e grupos de condições indentados por uma pilha de parênteses.
/// </summary>
public sealed class TSqlStandardFormatter(TSqlStandardFormatterOptions options) : ISqlTreeFormatter
{
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "BEGIN", "BETWEEN", "BY", "CASCADE", "CASE", "CHECK",
        "COLUMN", "COMMIT", "CONSTRAINT", "CREATE", "CROSS", "DECLARE", "DEFAULT", "DELETE", "DESC", "DISTINCT",
        "DROP", "ELSE", "END", "EXCEPT", "EXEC", "EXECUTE", "EXISTS", "FETCH", "FOR", "FOREIGN", "FROM", "FULL",
        "FUNCTION", "GROUP", "HAVING", "IF", "ILIKE", "IN", "INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS",
        "JOIN", "KEY", "LIKE", "LIMIT", "NOT", "NULL", "OFFSET", "ON", "OR", "ORDER", "OUTER", "OVER", "PARTITION",
        "PRIMARY", "PROCEDURE", "REFERENCES", "RETURN", "RETURNING", "RETURNS", "ROLLBACK", "SELECT", "SET", "TABLE",
        "THEN", "TOP", "TRANSACTION", "TRUNCATE", "UNION", "UNIQUE", "UPDATE", "USING", "VALUES", "VIEW", "WHEN",
        "WHERE", "WHILE", "WITH",
    };

    // Funções conhecidas: passam a maiúsculas mas colam ao "(" como qualquer nome.
    private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
    {
        "AVG", "CAST", "COALESCE", "CONVERT", "COUNT", "ISNULL", "LEFT", "LOWER", "MAX", "MIN", "NULLIF",
        "RIGHT", "ROUND", "SUBSTRING", "SUM", "TRIM", "UPPER",
    };

    private static readonly HashSet<string> Clauses = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "HAVING", "UNION", "INTERSECT", "EXCEPT", "INSERT", "VALUES", "UPDATE", "SET",
        "DELETE", "LIMIT", "OFFSET", "RETURNING",
    };

    private static readonly HashSet<string> ListClauses = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "FROM", "GROUP", "ORDER", "VALUES", "SET" };

    private static readonly HashSet<string> JoinWords = new(StringComparer.OrdinalIgnoreCase)
        { "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER" };

    private enum Kind { Block, Group, Inline }

    // Um nível da pilha: a instrução, uma sub-consulta, um grupo de condições ou um parêntese em linha.
    private sealed class Level
    {
        public Kind Kind;
        public int ClauseDepth, ItemDepth, CloseDepth;
        public string Clause = "";
        public bool Between;
        public readonly Stack<int> Cases = new();
    }

    private readonly List<string> _lines = new();
    private readonly StringBuilder _line = new();
    private readonly Stack<Level> _stack = new();
    private int _depth;
    private bool _gap, _glue;
    private SqlToken? _prev;

    /// <summary>
    /// This takes the flat token list from SqlTokenizer, whereas the library's formatter walks a
    /// parse tree built by its parser. Unreadable input never gets here because the tokenizer
    /// throws, so no error-warning header is ever added to the output as the library does.
    /// </summary>
    public string FormatSQLTree(IReadOnlyList<SqlToken> tokens)
    {
        _lines.Clear(); _line.Clear(); _stack.Clear();
        _depth = 0; _gap = _glue = false; _prev = null;
        _stack.Push(new Level { Kind = Kind.Block, ClauseDepth = 0, ItemDepth = 1 });

        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            var lv = _stack.Peek();
            string up = t.Text.ToUpperInvariant();
            bool block = lv.Kind == Kind.Block;
            bool expand = lv.Kind != Kind.Inline;

            if (t.Type == SqlTokenType.LineComment)
            {
                if (_line.Length == 0 && !t.NewlineBefore && _lines.Count > 0) { _lines[_lines.Count - 1] += " " + t.Text; continue; }
                bool fresh = _line.Length == 0;
                Put(t, t.Text);
                Break(fresh ? _depth : lv.ItemDepth);
                continue;
            }
            if (t.Type == SqlTokenType.BlockComment) { Put(t, t.Text); continue; }

            if (t.Type == SqlTokenType.Word)
            {
                string? prevWord = _prev?.Type == SqlTokenType.Word ? _prev.Text.ToUpperInvariant() : null;
                if (block && IsClauseStart(tokens, i, up, prevWord))
                {
                    Break(lv.ClauseDepth);
                    lv.Clause = JoinWords.Contains(up) ? "JOIN" : up;
                    lv.Between = false;
                }
                else if (up == "ON" && block && lv.Clause == "JOIN" && options.BreakJoinOnSections)
                    Break(lv.ClauseDepth + 1);
                else if (up == "BETWEEN")
                    lv.Between = options.ExpandBetweenConditions;
                else if (up == "AND" && lv.Between)
                    lv.Between = false;
                else if (up is "AND" or "OR" && expand && lv.Cases.Count == 0 && options.ExpandBooleanExpressions)
                    Break(lv.ItemDepth);
                else if (up == "CASE" && expand && options.ExpandCaseStatements)
                {
                    Put(t, Word(t));
                    lv.Cases.Push(Math.Max(_depth, lv.ItemDepth));
                    continue;
                }
                else if (up is "WHEN" or "ELSE" && lv.Cases.Count > 0)
                    Break(lv.Cases.Peek() + 1);
                else if (up == "END" && lv.Cases.Count > 0)
                    Break(lv.Cases.Pop());
                Put(t, Word(t));
                continue;
            }

            if (t.Is("("))
            {
                var owner = _prev;
                Put(t, "(");
                int close = Match(tokens, i);
                var first = tokens.Skip(i + 1).FirstOrDefault(x => x.Type is not (SqlTokenType.LineComment or SqlTokenType.BlockComment));
                if (first != null && (first.Is("SELECT") || first.Is("WITH")))
                {
                    _stack.Push(new Level { Kind = Kind.Block, ClauseDepth = _depth + 1, ItemDepth = _depth + 2, CloseDepth = _depth });
                    Break(_depth + 1);
                }
                else if (expand && lv.Cases.Count == 0 && options.ExpandBooleanExpressions && !IsCall(owner) && HasBoolean(tokens, i + 1, close))
                {
                    _stack.Push(new Level { Kind = Kind.Group, ClauseDepth = _depth + 1, ItemDepth = _depth + 1, CloseDepth = _depth });
                    Break(_depth + 1);
                }
                else
                    _stack.Push(new Level { Kind = Kind.Inline, ClauseDepth = lv.ClauseDepth, ItemDepth = lv.ItemDepth, CloseDepth = _depth });
                continue;
            }
            if (t.Is(")"))
            {
                if (lv.Kind != Kind.Inline) Break(lv.CloseDepth);
                _stack.Pop();
                Put(t, ")");
                continue;
            }
            if (t.Is(","))
            {
                if (block && lv.Cases.Count == 0 && options.ExpandCommaLists && ListClauses.Contains(lv.Clause))
                {
                    if (options.TrailingCommas) { Put(t, ","); Break(lv.ItemDepth); }
                    else { Break(lv.ItemDepth); Put(t, options.SpaceAfterExpandedComma ? ", " : ","); _glue = true; }
                }
                else Put(t, ",");
                continue;
            }
            if (t.Is(";"))
            {
                Put(t, ";");
                if (_stack.Count == 1)
                {
                    Flush();
                    _gap = true;
                    _stack.Clear();
                    _stack.Push(new Level { Kind = Kind.Block, ClauseDepth = 0, ItemDepth = 1 });
                    _depth = 0;
                }
                continue;
            }
            bool unary = t.Type == SqlTokenType.Operator && t.Text is "-" or "+"
                && (_line.Length == 0 || _prev == null || _prev.Type == SqlTokenType.Operator || _prev.Is("(") || _prev.Is(",") || IsKeyword(_prev));
            Put(t, t.Text);
            if (unary) _glue = true;
        }
        Flush();
        return string.Join(Environment.NewLine, _lines);
    }

    private static bool IsClauseStart(IReadOnlyList<SqlToken> tokens, int i, string up, string? prevWord)
    {
        if (prevWord is "ON" or "FOR" or "DELETE" or "DO" or "DISTINCT") return false;
        string next = NextWord(tokens, i);
        if (up is "GROUP" or "ORDER") return next == "BY";
        if (up == "JOIN") return prevWord == null || !JoinWords.Contains(prevWord);
        if (JoinWords.Contains(up) && up != "OUTER")
            return next == "JOIN" || (next == "OUTER" && NextWord(tokens, i + 1) == "JOIN");
        return Clauses.Contains(up);
    }

    private static string NextWord(IReadOnlyList<SqlToken> tokens, int i) =>
        i + 1 < tokens.Count && tokens[i + 1].Type == SqlTokenType.Word ? tokens[i + 1].Text.ToUpperInvariant() : "";

    private static int Match(IReadOnlyList<SqlToken> tokens, int open)
    {
        int depth = 0;
        for (int j = open; j < tokens.Count; j++)
        {
            if (tokens[j].Is("(")) depth++;
            else if (tokens[j].Is(")") && --depth == 0) return j;
        }
        return tokens.Count;
    }

    /// <summary>Há AND/OR ao primeiro nível entre <paramref name="from"/> e <paramref name="to"/> (sem contar o AND do BETWEEN)?</summary>
    private static bool HasBoolean(IReadOnlyList<SqlToken> tokens, int from, int to)
    {
        int depth = 0;
        bool between = false;
        for (int j = from; j < to; j++)
        {
            var t = tokens[j];
            if (t.Is("(")) depth++;
            else if (t.Is(")")) depth--;
            else if (depth > 0 || t.Type != SqlTokenType.Word) continue;
            else if (t.Is("BETWEEN")) between = true;
            else if (t.Is("AND") && between) between = false;
            else if (t.Is("AND") || t.Is("OR")) return true;
            else if (t.Is("SELECT") || t.Is("CASE")) return false;
        }
        return false;
    }

    private static bool IsKeyword(SqlToken t) => t.Type == SqlTokenType.Word && Keywords.Contains(t.Text);

    // Nome seguido de "(": chamada de função (fica colado), salvo a lista de colunas do INSERT.
    private bool IsCall(SqlToken? prev) =>
        prev != null && (prev.Type == SqlTokenType.QuotedName || (prev.Type == SqlTokenType.Word && !Keywords.Contains(prev.Text)))
        && _stack.Peek().Clause != "INSERT";

    private string Word(SqlToken t) =>
        options.UppercaseKeywords && !(_prev?.Is(".") ?? false) && (Keywords.Contains(t.Text) || Functions.Contains(t.Text))
            ? t.Text.ToUpperInvariant() : t.Text;

    private void Put(SqlToken t, string text)
    {
        if (_line.Length > 0 && !_glue && NeedsSpace(_prev, t)) _line.Append(' ');
        _line.Append(text);
        _glue = false;
        _prev = t;
    }

    private bool NeedsSpace(SqlToken? prev, SqlToken t)
    {
        if (prev == null) return true;
        if (t.Is(",") || t.Is(";") || t.Is(")") || t.Is(".") || t.Is("::") || prev.Is("(") || prev.Is(".") || prev.Is("::")) return false;
        return !(t.Is("(") && IsCall(prev));
    }

    private void Break(int depth)
    {
        Flush();
        _depth = depth;
    }

    /// <summary>
    /// Lines are never wrapped by width here, whereas the library's options carry a MaxLineWidth
    /// that makes its formatter break longer lines.
    /// </summary>
    private void Flush()
    {
        if (_line.Length == 0) return;
        if (_gap && _lines.Count > 0) _lines.Add("");
        _gap = false;
        var sb = new StringBuilder();
        for (int k = 0; k < _depth; k++) sb.Append(options.IndentString);
        _lines.Add(sb.Append(_line).ToString().TrimEnd());
        _line.Clear();
    }
}
