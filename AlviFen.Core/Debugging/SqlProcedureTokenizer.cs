/*
 * Splits a procedure body into statements at semicolons that lie outside single-quoted literals,
 * double-quoted identifiers and comments, recording zero-based start and end lines for each. Line
 * (--, //) and block comments are dropped while their line breaks are kept, and a closing block
 * comment becomes a space. Leading BEGIN and trailing END or END IF wrappers are stripped from
 * each statement, and statements that are only BEGIN, END or END IF are discarded.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AlviFen.Core.Debugging;

public static class SqlProcedureTokenizer
{
    public static IReadOnlyList<SqlProcedureStatement> SplitStatements(string sql)
    {
        var statements = new List<SqlProcedureStatement>();
        var buffer = new StringBuilder();
        var line = 0;
        var startLine = -1;
        var inString = false;
        var inIdentifier = false;
        var inLineComment = false;
        var inBlockComment = false;

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';

            // A line comment ends only at '\n'. Its newline is still counted and kept, so later
            // statements keep correct line numbers.
            if (inLineComment)
            {
                if (c == '\n')
                {
                    line++;
                    inLineComment = false;
                    AppendWhitespace(buffer, ref startLine, line, c);
                }
                continue;
            }

            if (inBlockComment)
            {
                if (c == '\r')
                {
                    if (next == '\n')
                    {
                        i++;
                    }
                    line++;
                    AppendWhitespace(buffer, ref startLine, line, '\n');
                }
                else if (c == '\n')
                {
                    line++;
                    AppendWhitespace(buffer, ref startLine, line, c);
                }
                else if (c == '*' && next == '/')
                {
                    inBlockComment = false;
                    i++;
                    AppendWhitespace(buffer, ref startLine, line, ' ');   // o comentário separa os tokens vizinhos
                }
                continue;
            }

            if (!inString && !inIdentifier && c == '-' && next == '-')
            {
                inLineComment = true;
                i++;
                continue;
            }

            // Outside literals and quoted identifiers, "//" also starts a line comment.
            if (!inString && !inIdentifier && c == '/' && next == '/')
            {
                inLineComment = true;
                i++;
                continue;
            }

            if (!inString && !inIdentifier && c == '/' && next == '*')
            {
                inBlockComment = true;
                i++;
                continue;
            }

            // Inside a literal, a doubled quote is kept as two characters without closing the
            // literal, so a semicolon in 'it''s; x' does not split.
            if (c == '\'' && !inIdentifier)
            {
                Append(buffer, ref startLine, line, c);
                if (inString && next == '\'')
                {
                    Append(buffer, ref startLine, line, next);
                    i++;
                }
                else
                {
                    inString = !inString;
                }
                continue;
            }

            // Double-quoted identifiers have no escape form, and the next '"' always closes them.
            if (c == '"' && !inString)
            {
                Append(buffer, ref startLine, line, c);
                inIdentifier = !inIdentifier;
                continue;
            }

            if (!inString && !inIdentifier && c == ';')
            {
                // The statement ends on the line of its semicolon. When nothing but whitespace was
                // buffered, the start falls back to that same line.
                AddStatement(statements, buffer, startLine < 0 ? line : startLine, line);
                buffer.Clear();
                startLine = -1;
                continue;
            }

            // CRLF counts as one line break, a lone CR also counts as one, and both are stored as
            // '\n'.
            if (c == '\r')
            {
                if (next == '\n')
                {
                    i++;
                }
                line++;
                AppendWhitespace(buffer, ref startLine, line, '\n');
                continue;
            }

            if (c == '\n')
            {
                line++;
                AppendWhitespace(buffer, ref startLine, line, c);
                continue;
            }

            Append(buffer, ref startLine, line, c);
        }

        // Text after the last semicolon still becomes a statement.
        AddStatement(statements, buffer, startLine < 0 ? line : startLine, line);
        return statements;
    }

    private static void Append(StringBuilder buffer, ref int startLine, int line, char c)
    {
        if (startLine < 0 && !char.IsWhiteSpace(c))
        {
            startLine = line;
        }

        buffer.Append(c);
    }

    /// <summary>
    /// Nothing is appended while the buffer is empty, so statements never begin with whitespace
    /// from line breaks or comments.
    /// </summary>
    private static void AppendWhitespace(StringBuilder buffer, ref int startLine, int line, char c)
    {
        if (buffer.Length > 0)
        {
            buffer.Append(c);
        }
    }

    private static void AddStatement(List<SqlProcedureStatement> statements, StringBuilder buffer, int startLine, int endLine)
    {
        var text = StripControlWrappers(buffer.ToString()).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (text.Equals("begin", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("end", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("end if", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Line numbers are clamped so that they are never negative.
        statements.Add(new SqlProcedureStatement(text, Math.Max(0, startLine), Math.Max(0, endLine)));
    }

    private static string StripControlWrappers(string text)
    {
        var trimmed = text.Trim();
        if (Regex.IsMatch(trimmed, @"(?i)^begin\b(?!\s+tran)"))   // bloco BEGIN, não BEGIN TRAN[SACTION] nem um nome começado por "begin"
        {
            var afterBegin = trimmed[5..].TrimStart();
            if (!string.IsNullOrWhiteSpace(afterBegin))
            {
                trimmed = afterBegin;
            }
        }

        // A trailing whole-word END is removed first, then a trailing END IF. For "x end if", the
        // first test fails because the text ends in "if", and the second yields "x".
        if (Regex.IsMatch(trimmed, @"(?i)\bend$"))
        {
            trimmed = trimmed[..^3].TrimEnd();
        }

        if (trimmed.EndsWith("end if", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^6].TrimEnd();
        }

        return trimmed;
    }
}
