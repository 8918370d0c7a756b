// Pequena substituição da biblioteca PoorMansTSqlFormatterRedux, escrita a partir dos
// chamadores do AlviFen (SqlPrettyPrinter); não é a biblioteca original.

namespace PoorMansTSqlFormatterRedux;

public enum SqlTokenType { Word, Number, String, QuotedName, LineComment, BlockComment, Punctuation, Operator }

/// <summary>Um token do SQL, com o texto tal como foi escrito.</summary>
public sealed class SqlToken(SqlTokenType type, string text, bool newlineBefore)
{
    public SqlTokenType Type { get; } = type;
    public string Text { get; } = text;
    /// <summary>Havia uma quebra de linha entre o token anterior e este.</summary>
    public bool NewlineBefore { get; } = newlineBefore;
    public bool Is(string text) => Type is SqlTokenType.Punctuation or SqlTokenType.Operator or SqlTokenType.Word
        && string.Equals(Text, text, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Parte SQL em tokens; lança <see cref="FormatException"/> em aspas, comentários ou parênteses por fechar.</summary>
public static class SqlTokenizer
{
    private static readonly string[] MultiOps = { "->>", "<>", "!=", "<=", ">=", "||", "::", "->", ":=", "=>", "!<", "!>" };

    /// <summary>
    /// This throws FormatException on an unclosed quote or block comment and on unbalanced
    /// parentheses. The library still tokenizes and formats such input and only marks the result as
    /// having errors.
    /// </summary>
    public static List<SqlToken> Tokenize(string sql)
    {
        var list = new List<SqlToken>();
        int i = 0, n = sql.Length, depth = 0;
        bool newline = false;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { if (c == '\n') newline = true; i++; continue; }
            int start = i;
            SqlTokenType type;
            char next = i + 1 < n ? sql[i + 1] : '\0';
            if (c == '-' && next == '-')
            {
                while (i < n && sql[i] != '\n') i++;
                type = SqlTokenType.LineComment;
            }
            else if (c == '/' && next == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) throw new FormatException("Comentário /* por fechar.");
                i = end + 2;
                type = SqlTokenType.BlockComment;
            }
            else if (c == '\'' || (next == '\'' && "NnEeXxBb".IndexOf(c) >= 0 && (i == 0 || !IsWordChar(sql[i - 1]))))
            {
                bool backslash = c is 'E' or 'e';
                i = c == '\'' ? i : i + 1;
                i = ReadQuoted(sql, i, '\'', backslash);
                type = SqlTokenType.String;
            }
            else if (c is '"' or '`' or '[')
            {
                i = ReadQuoted(sql, i, c == '[' ? ']' : c, false);
                type = SqlTokenType.QuotedName;
            }
            else if (c == '$' && (next == '$' || char.IsLetter(next) || next == '_') && DollarTag(sql, i) is { } tag)
            {
                int end = sql.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                if (end < 0) throw new FormatException("Texto " + tag + " por fechar.");
                i = end + tag.Length;
                type = SqlTokenType.String;
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
            {
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.'
                       || ((sql[i] is '+' or '-') && (sql[i - 1] is 'e' or 'E') && char.IsDigit(sql[start])))) i++;
                type = SqlTokenType.Number;
            }
            else if (IsWordChar(c) || ((c is '@' or ':' or '$') && i + 1 < n && IsWordChar(next)))
            {
                i++;
                while (i < n && IsWordChar(sql[i])) i++;
                type = SqlTokenType.Word;
            }
            else if ("(),;.".IndexOf(c) >= 0)
            {
                i++;
                type = SqlTokenType.Punctuation;
                if (c == '(') depth++;
                if (c == ')' && --depth < 0) throw new FormatException("Parêntese ')' a mais.");
            }
            else
            {
                string? op = MultiOps.FirstOrDefault(o => string.CompareOrdinal(sql, i, o, 0, o.Length) == 0);
                i += op?.Length ?? 1;
                type = SqlTokenType.Operator;
            }
            list.Add(new SqlToken(type, sql.Substring(start, i - start).TrimEnd('\r'), newline));
            newline = false;
        }
        if (depth > 0) throw new FormatException("Parêntese '(' por fechar.");
        return list;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';

    /// <summary>Lê de <paramref name="i"/> (a aspa de abertura) até depois da aspa de fecho; aspa dobrada é escape.</summary>
    private static int ReadQuoted(string sql, int i, char close, bool backslash)
    {
        for (i++; i < sql.Length; i++)
        {
            if (backslash && sql[i] == '\\') { i++; continue; }
            if (sql[i] != close) continue;
            if (i + 1 < sql.Length && sql[i + 1] == close) { i++; continue; }
            return i + 1;
        }
        throw new FormatException("Aspa " + close + " por fechar.");
    }

    /// <summary>Etiqueta $tag$ do PostgreSQL a começar em <paramref name="i"/>, ou null.</summary>
    private static string? DollarTag(string sql, int i)
    {
        int j = i + 1;
        while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
        return j < sql.Length && sql[j] == '$' ? sql.Substring(i, j - i + 1) : null;
    }
}
