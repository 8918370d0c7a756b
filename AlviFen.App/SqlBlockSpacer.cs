using System.Text;

namespace AlviFen.App;

/// <summary>
/// Garante uma linha em branco entre declarações: todo ';' que não está dentro de
/// parênteses, aspas nem comentário e é seguido de quebra de linha passa a ser
/// seguido de exatamente uma linha em branco. Idempotente: aplicar de novo não
/// acrescenta mais nada.
/// </summary>
public static class SqlBlockSpacer
{
    public static string SpaceBlocks(string sql)
    {
        if (string.IsNullOrEmpty(sql))
            return sql;

        var sb = new StringBuilder(sql.Length + 64);
        bool inStr = false, inDq = false, inLine = false, inBlock = false;
        // This is clamped at zero below, so a stray ')' cannot make a later top-level ';' look
        // nested.
        int paren = 0;

        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            char n = i + 1 < sql.Length ? sql[i + 1] : '\0';

            // comentário de linha
            if (inLine)
            {
                sb.Append(c);
                if (c == '\n') inLine = false;
                continue;
            }
            if (inBlock)
            {
                sb.Append(c);
                if (c == '*' && n == '/') { sb.Append(n); i++; inBlock = false; }
                continue;
            }
            // The second '-' or '*' of the opener is appended next pass by the comment branch.
            if (!inStr && !inDq && c == '-' && n == '-') { inLine = true; sb.Append(c); continue; }
            if (!inStr && !inDq && c == '/' && n == '*') { inBlock = true; sb.Append(c); continue; }

            // string: '...' com '' = escape; aspas duplas alternam o estado
            if (c == '\'' && !inDq) { sb.Append(c); if (inStr && n == '\'') { sb.Append(n); i++; } else inStr = !inStr; continue; }
            if (c == '"' && !inStr) { sb.Append(c); inDq = !inDq; continue; }

            if (!inStr && !inDq)
            {
                if (c == '(') paren++;
                else if (c == ')') { if (paren > 0) paren--; }
                else if (c == ';' && paren <= 0)
                {
                    sb.Append(';');
                    int j = i + 1;
                    while (j < sql.Length && (sql[j] == ' ' || sql[j] == '\t')) j++;
                    // sem quebra de linha depois do ';': o resto da linha fica como está.
                    bool hadNl = false;
                    // Every following CR/LF is swallowed, so existing blank lines collapse and
                    // "\r\n" becomes "\n". This is why a second pass changes nothing.
                    while (j < sql.Length && (sql[j] == '\r' || sql[j] == '\n')) { hadNl = true; j++; }
                    // Without a newline, i is unchanged, so the skipped spaces are read again and
                    // kept.
                    if (!hadNl) continue;
                    sb.Append('\n').Append('\n');
                    // Spaces between ';' and the newline are dropped. For example, "a;  \r\n\r\nb"
                    // becomes "a;\n\nb".
                    i = j - 1; // o loop avança para j
                    continue;
                }
            }

            sb.Append(c);
        }
        return sb.ToString();
    }
}
