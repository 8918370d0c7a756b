/*
 * Turns the text of a stored procedure, or a bare SQL snippet, into a debug notebook document. The
 * name and parameter list are read from the CREATE/ALTER PROCEDURE header. The body runs from the
 * first BEGIN after the parameter list to the last END, and SqlProcedureTokenizer splits it into
 * statements whose line numbers are then shifted to positions in the full text. ParseStatement
 * classifies each statement, recursively splitting IF/ELSEIF/ELSE blocks, and builds DebugStep
 * records listing the objects read and written and the procedures called. Quote-aware helpers stop
 * parentheses, commas and keywords inside string literals from changing the structure.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AlviFen.Core.Debugging;

public static class SqlProcedureStepParser
{
    /// <summary>
    /// The name comes from the explicit argument, then from the procedure header, then a fixed
    /// label. The document keeps the full original sql, not just the extracted body.
    /// </summary>
    public static DebugNotebookDocument Parse(string sql, string? procedureName = null)
    {
        var name = procedureName ?? ExtractProcedureName(sql) ?? "SQL selecionado";
        var parameters = ExtractParameters(sql);
        var executableSql = ExtractExecutableSql(sql);
        var bodySql = executableSql.Sql;
        var bodyLineOffset = executableSql.LineOffset;
        var steps = new List<DebugStep>();

        foreach (var statement in SqlProcedureTokenizer.SplitStatements(bodySql))
        {
            var adjusted = statement with
            {
                StartLine = statement.StartLine + bodyLineOffset,
                EndLine = statement.EndLine + bodyLineOffset
            };
            
            foreach (var step in ParseStatement(adjusted, steps.Count + 1))
            {
                steps.Add(step with { StepId = steps.Count + 1 });
            }
        }

        return DebugNotebookDocument.Create(name, sql, parameters, steps);
    }

    /// <summary>
    /// Falls back to the whole text with offset 0 when there is no header with a parenthesised
    /// parameter list, when the parentheses don't balance, or when no BEGIN follows the list.
    /// </summary>
    private static (string Sql, int LineOffset) ExtractExecutableSql(string sql)
    {
        var procedureStart = Regex.Match(sql, @"(?is)\b(?:alter|create)\s+procedure\s+(?:""[^""]+""|\w+)(?:\s*\.\s*(?:""[^""]+""|\w+))?\s*\(");
        if (!procedureStart.Success)
        {
            return (sql, 0);
        }

        // The header pattern ends with "(", so the last matched character is the opening
        // parenthesis of the parameter list.
        var openParen = procedureStart.Index + procedureStart.Length - 1;
        var closeParen = FindMatchingParen(sql, openParen);
        if (closeParen < 0)
        {
            return (sql, 0);
        }

        var beginMatch = Regex.Match(sql[closeParen..], @"(?is)\bbegin\b");
        if (!beginMatch.Success)
        {
            return (sql, 0);
        }

        var bodyStart = closeParen + beginMatch.Index + beginMatch.Length;
        // Only the last standalone END is used as the body end, so nested END IF and CASE ... END
        // words stay inside the body. Without any END, the body runs to the end of the text.
        var endMatches = Regex.Matches(sql[bodyStart..], @"(?is)\bend\b");
        var bodyEnd = endMatches.Count > 0
            ? bodyStart + endMatches[^1].Index
            : sql.Length;

        return (sql[bodyStart..Math.Max(0, bodyEnd)], CountLines(sql.AsSpan(0, bodyStart)));
    }

    /// <summary>
    /// Counts only '\n' characters, so a CRLF line break counts once.
    /// </summary>
    private static int CountLines(ReadOnlySpan<char> text)
    {
        var count = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The order of the tests decides the kind. Control flow comes first, then a temp-table
    /// declaration found anywhere in the text, then SELECT INTO before plain SELECT, then INSERT,
    /// UPDATE, DELETE, SET and CALL/EXEC, and finally Unknown. Child statements get stepId + 1 only
    /// as a provisional id.
    /// </summary>
    private static IEnumerable<DebugStep> ParseStatement(SqlProcedureStatement statement, int stepId)
    {
        var sql = statement.Text.Trim();
        // Bare END or END IF fragments left over from splitting produce no step.
        if (IsEndControl(sql))
        {
            yield break;
        }

        // Se o statement não começa com controle mas contém um ELSE, ELSEIF
        // ou END IF de nível superior, ele é dividido nesse ponto.
        if (!StartsWithControl(sql))
        {
            // The text is split at the first top-level ELSE, ELSEIF or END IF. For "delete from #t
            // end if set @x = 1", head becomes "delete from #t" and tail becomes "set @x = 1" once
            // the leading END IF is removed.
            var (index, keyword) = FindTopLevelControl(sql);
            if (index > 0)
            {
                var head = sql[..index].Trim();
                var tail = Regex.Replace(sql[index..].Trim(), @"(?is)^\s*end\s+if\b", "").Trim();

                if (head.Length > 0)
                {
                    foreach (var step in ParseStatement(statement with { Text = head }, stepId))
                    {
                        yield return step;
                    }
                }

                if (tail.Length > 0 && !IsEndControl(tail))
                {
                    foreach (var step in ParseStatement(statement with { Text = tail }, stepId + 1))
                    {
                        yield return step;
                    }
                }

                yield break;
            }
        }

        // The condition is matched lazily up to the first THEN word. The body group holds
        // everything after THEN, including any ELSE/ELSEIF parts, and the branch step's own sql is
        // the text before the body, such as "if @a > 0 then".
        var ifMatch = Regex.Match(sql, @"(?is)^\s*(if|elseif)\s+(?<condition>.+?)\s+then\b(?<body>.*)$");
        if (ifMatch.Success)
        {
            var keyword = ifMatch.Groups[1].Value;
            var kind = keyword.Equals("elseif", StringComparison.OrdinalIgnoreCase)
                ? DebugStepKind.ElseIf
                : DebugStepKind.If;
            yield return CreateStep(stepId, statement, kind, kind == DebugStepKind.If ? "Avaliar ramo IF" : "Avaliar ramo ELSEIF", sql[..ifMatch.Groups["body"].Index].Trim());

            // SplitIfBody separates the text of this branch from whatever follows its first
            // top-level ELSE or ELSEIF.
            var (body, tail, tailKind) = SplitIfBody(ifMatch.Groups["body"].Value);
            if (!string.IsNullOrWhiteSpace(body))
            {
                foreach (var step in ParseStatement(statement with { Text = body }, stepId + 1))
                {
                    yield return step;
                }
            }

            // An ELSE with no text after it in this statement emits no Else step.
            if (tailKind == IfTail.Else && !string.IsNullOrWhiteSpace(tail))
            {
                yield return CreateStep(stepId, statement, DebugStepKind.Else, "Avaliar ramo ELSE", "else");
                foreach (var step in ParseStatement(statement with { Text = tail }, stepId + 1))
                {
                    yield return step;
                }
            }
            else if (tailKind == IfTail.ElseIf && !string.IsNullOrWhiteSpace(tail))
            {
                foreach (var step in ParseStatement(statement with { Text = tail }, stepId + 1))
                {
                    yield return step;
                }
            }

            yield break;
        }

        // This handles a statement that opens with ELSE, typically because the previous branch
        // ended at a semicolon. Its body is parsed after the leading ELSE and any trailing END IF
        // are removed.
        if (Regex.IsMatch(sql, @"(?is)^\s*else\b"))
        {
            yield return CreateStep(stepId, statement, DebugStepKind.Else, "Avaliar ramo ELSE", "else");
            var bodyAfterElse = Regex.Replace(sql, @"(?is)^\s*else\b", "").Trim();
            bodyAfterElse = Regex.Replace(bodyAfterElse, @"(?is)\bend\s+if\s*$", "").Trim();
            if (bodyAfterElse.Length > 0)
            {
                foreach (var nested in ParseStatement(statement with { Text = bodyAfterElse }, stepId + 1))
                {
                    yield return nested;
                }
            }

            yield break;
        }

        // This pattern is not anchored to the start, so a DECLARE LOCAL TEMPORARY TABLE anywhere
        // in the statement wins over every later test.
        var declareTempTable = Regex.Match(sql, @"(?is)\bdeclare\s+local\s+temporary\s+table\s+(?<target>[#""\w]+)");
        if (declareTempTable.Success)
        {
            var target = CleanIdentifier(declareTempTable.Groups["target"].Value);
            yield return CreateStep(stepId, statement, DebugStepKind.DeclareTempTable, TitleForDeclare(target), sql, target);
            yield break;
        }

        // The lazy match takes the first INTO after SELECT. The target is checked for '#' after
        // CleanIdentifier drops quotes: a '#' target is a temp table, and any other target, such
        // as @total, is recorded as a written variable.
        var selectInto = Regex.Match(sql, @"(?is)^\s*select\b.+?\binto\s+(?<target>[#@""\w]+)");
        if (selectInto.Success)
        {
            var target = CleanIdentifier(selectInto.Groups["target"].Value);
            var kind = target.StartsWith("#", StringComparison.Ordinal)
                ? DebugStepKind.SelectIntoTemp
                : DebugStepKind.SelectIntoVariable;
            yield return CreateStep(stepId, statement, kind, TitleForSelectInto(target), sql, target,
                kind == DebugStepKind.SelectIntoVariable ? [target] : null);
            yield break;
        }

        // Targets may include dots for qualified names, and CleanIdentifier drops quotes and a
        // trailing ';'.
        var insert = Regex.Match(sql, @"(?is)^\s*insert\s+into\s+(?<target>[#""\w.]+)");
        if (insert.Success)
        {
            var target = CleanIdentifier(insert.Groups["target"].Value);
            yield return CreateStep(stepId, statement, DebugStepKind.Insert, TitleForInsert(target, sql), sql, target);
            yield break;
        }

        var update = Regex.Match(sql, @"(?is)^\s*update\s+(?<target>[#""\w.]+)");
        if (update.Success)
        {
            var target = CleanIdentifier(update.Groups["target"].Value);
            yield return CreateStep(stepId, statement, DebugStepKind.Update, "Atualizar " + target, sql, target);
            yield break;
        }

        var delete = Regex.Match(sql, @"(?is)^\s*delete\s+from\s+(?<target>[#""\w.]+)");
        if (delete.Success)
        {
            var target = CleanIdentifier(delete.Groups["target"].Value);
            yield return CreateStep(stepId, statement, DebugStepKind.Delete, "Excluir de " + target, sql, target);
            yield break;
        }

        // The variable is recorded in variablesWritten. CreateStep does not add SetVariable
        // targets to the written objects.
        var set = Regex.Match(sql, @"(?is)^\s*set\s+(?<var>[@#]?\w+)\s*=");
        if (set.Success)
        {
            var variable = CleanIdentifier(set.Groups["var"].Value);
            yield return CreateStep(stepId, statement, DebugStepKind.SetVariable, "Definir " + variable, sql, variable, [variable]);
            yield break;
        }

        // Both CALL and EXEC/EXECUTE forms go here, and the target is listed only as a called
        // procedure.
        var call = Regex.Match(sql, @"(?is)^\s*(?:call|exec(?:ute)?)\s+(?<target>[""\w.]+)");
        if (call.Success)
        {
            var target = CleanIdentifier(call.Groups["target"].Value);
            yield return CreateStep(stepId, statement, DebugStepKind.Call, "Chamar " + target, sql, target, [], [target]);
            yield break;
        }

        // Only a SELECT with no INTO word anywhere in it counts as a final result.
        if (Regex.IsMatch(sql, @"(?is)^\s*select\b") && !Regex.IsMatch(sql, @"(?is)\binto\b"))
        {
            yield return CreateStep(stepId, statement, DebugStepKind.SelectFinal, "Resultado final", sql);
            yield break;
        }

        // Every non-empty statement that no pattern recognises still yields one step.
        yield return CreateStep(stepId, statement, DebugStepKind.Unknown, "Etapa SQL", sql);
    }

    /// <summary>
    /// Reads come from the FROM/JOIN names whatever the kind. Writes get the target only for
    /// temp-table, insert, update and delete kinds, so "delete from #t" has reads [#t] and writes
    /// [#t], while SET, variable SELECT INTO and CALL targets never appear in writes.
    /// </summary>
    private static DebugStep CreateStep(
        int stepId,
        SqlProcedureStatement statement,
        DebugStepKind kind,
        string title,
        string sql,
        string? target = null,
        IReadOnlyList<string>? variablesWritten = null,
        IReadOnlyList<string>? calledProcedures = null)
    {
        var reads = ExtractReadObjects(sql);
        var writes = target is null
            ? Array.Empty<string>()
            : kind is DebugStepKind.DeclareTempTable or DebugStepKind.SelectIntoTemp or DebugStepKind.Insert or DebugStepKind.Update or DebugStepKind.Delete
                ? new[] { target }
                : Array.Empty<string>();

        return new DebugStep(
            stepId,
            statement.StartLine,
            statement.EndLine,
            kind,
            title,
            sql,
            target,
            reads,
            writes,
            variablesWritten ?? Array.Empty<string>(),
            calledProcedures ?? Array.Empty<string>());
    }

    /// <summary>
    /// The set ignores case, so "#T" and "#t" count once, and the result is sorted
    /// case-insensitively. A subquery in parentheses after FROM is not captured, because '(' is
    /// outside the name character class.
    /// </summary>
    private static IReadOnlyList<string> ExtractReadObjects(string sql)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches(sql, @"(?is)\b(?:from|join)\s+(?<name>[#""\w.]+)"))
        {
            var name = CleanIdentifier(match.Groups["name"].Value);
            if (!string.IsNullOrWhiteSpace(name))
            {
                result.Add(name);
            }
        }

        return result.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string? ExtractProcedureName(string sql)
    {
        // A qualified name keeps its dot without the quotes, so CREATE PROCEDURE "dbo"."p_x" gives
        // dbo.p_x.
        var match = Regex.Match(sql, @"(?is)\b(?:alter|create)\s+procedure\s+(?<name>(?:""[^""]+""|\w+)(?:\s*\.\s*(?:""[^""]+""|\w+))?)");
        return match.Success ? CleanIdentifier(match.Groups["name"].Value) : null;
    }

    private static IReadOnlyList<DebugParameter> ExtractParameters(string sql)
    {
        var procedureStart = Regex.Match(sql, @"(?is)\b(?:alter|create)\s+procedure\s+(?:""[^""]+""|\w+)(?:\s*\.\s*(?:""[^""]+""|\w+))?\s*\(");
        if (!procedureStart.Success)
        {
            return Array.Empty<DebugParameter>();
        }

        var openParen = procedureStart.Index + procedureStart.Length - 1;
        var closeParen = FindMatchingParen(sql, openParen);
        if (closeParen < 0)
        {
            return Array.Empty<DebugParameter>();
        }

        var parameterText = sql[(openParen + 1)..closeParen];
        var parameters = new List<DebugParameter>();
        foreach (var part in SplitTopLevelCommas(parameterText))
        {
            var item = part.Trim();
            if (string.IsNullOrWhiteSpace(item))
            {
                continue;
            }

            string? defaultValue = null;
            var typeAndName = item;
            // The first " default " in the item splits it, and everything after that word becomes
            // the default text.
            var defaultMatch = Regex.Match(item, @"(?is)\s+default\s+(?<def>.+)$");
            if (defaultMatch.Success)
            {
                defaultValue = defaultMatch.Groups["def"].Value.Trim();
                typeAndName = item[..defaultMatch.Index].TrimEnd();
            }

            var match = Regex.Match(typeAndName, @"(?is)^(?:(?:in|out|inout)\s+)?(?<name>@?\w+)\s+(?<type>.+?)\s*$");
            if (match.Success)
            {
                parameters.Add(new DebugParameter(
                    match.Groups["name"].Value.Trim(),
                    Regex.Replace(match.Groups["type"].Value.Trim(), @"\s+", " "),
                    string.IsNullOrWhiteSpace(defaultValue) ? null : defaultValue,
                    string.IsNullOrWhiteSpace(defaultValue)));
            }
        }

        return parameters;
    }

    /// <summary>
    /// openIndex must point at the '(' itself so that depth reaches 1 before any ')'. Characters
    /// inside single-quoted literals are skipped, and -1 is returned when the parentheses never
    /// balance.
    /// </summary>
    private static int FindMatchingParen(string text, int openIndex)
    {
        var depth = 0;
        var quote = false;
        for (var i = openIndex; i < text.Length; i++)
        {
            var c = text[i];
            var next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (c == '\'')
            {
                // A doubled quote inside a literal is an escaped quote, so both characters are
                // skipped and the literal stays open.
                if (quote && next == '\'')
                {
                    i++;
                    continue;
                }

                quote = !quote;
                continue;
            }

            if (quote)
            {
                continue;
            }

            if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Commas split the text only at depth 0 outside quotes, and quote characters are kept in the
    /// pieces. "a,,b" yields "a", "" and "b", and the caller skips the empty item. A trailing comma
    /// adds no final empty piece.
    /// </summary>
    private static IReadOnlyList<string> SplitTopLevelCommas(string text)
    {
        var result = new List<string>();
        var buffer = new StringBuilder();
        var depth = 0;
        var quote = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (c == '\'')
            {
                buffer.Append(c);
                if (quote && next == '\'')
                {
                    buffer.Append(next);
                    i++;
                    continue;
                }

                quote = !quote;
                continue;
            }

            if (!quote)
            {
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    result.Add(buffer.ToString());
                    buffer.Clear();
                    continue;
                }
            }

            buffer.Append(c);
        }

        if (buffer.Length > 0)
        {
            result.Add(buffer.ToString());
        }

        return result;
    }

    /// <summary>
    /// The \b after the keyword keeps identifiers such as ifnull from counting as control words.
    /// </summary>
    private static bool StartsWithControl(string sql) =>
        Regex.IsMatch(sql, @"(?is)^\s*(?:if|elseif|else)\b");

    /// <summary>
    /// Walks lower-cased words with a nesting counter, where CASE and IF open a level, END IF
    /// closes an IF and a bare END closes a CASE. Returns the position of the first ELSE, ELSEIF or
    /// END IF at depth 0, or (-1, "") when there is none, so an ELSE inside a CASE is ignored.
    /// </summary>
    private static (int Index, string Keyword) FindTopLevelControl(string sql)
    {
        var words = ScanWords(sql);
        var nestingDepth = 0;

        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i].Word;
            if (word is "case" or "if")
            {
                nestingDepth++;
                continue;
            }

            if (word == "end")
            {
                if (i + 1 < words.Count && words[i + 1].Word == "if")
                {
                    if (nestingDepth == 0)
                    {
                        return (words[i].Index, "end if");
                    }

                    // Skipping the following "if" keeps the IF of END IF from being counted as a
                    // new opening.
                    nestingDepth--;
                    i++;
                }
                else if (nestingDepth > 0)
                {
                    // A bare END at depth 0 is ignored.
                    nestingDepth--;
                }
                continue;
            }

            if (nestingDepth == 0 && word == "elseif")
            {
                return (words[i].Index, "elseif");
            }

            if (nestingDepth == 0 && word == "else")
            {
                return (words[i].Index, "else");
            }
        }

        return (-1, "");
    }

    private enum IfTail { None, Else, ElseIf }

    private static (string Body, string Tail, IfTail Kind) SplitIfBody(string body)
    {
        var words = ScanWords(body);

        var nestingDepth = 0;
        var clauseIndex = -1;
        var blockEnd = -1;
        var tailKind = IfTail.None;

        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i].Word;
            if (word is "case" or "if")
            {
                nestingDepth++;
                continue;
            }

            if (word == "end")
            {
                if (i + 1 < words.Count && words[i + 1].Word == "if")
                {
                    if (nestingDepth == 0)
                    {
                        blockEnd = words[i].Index;
                        break;
                    }

                    nestingDepth--;
                    i++;
                }
                else if (nestingDepth > 0)
                {
                    nestingDepth--;
                }
                continue;
            }

            if (nestingDepth == 0 && clauseIndex < 0 && word == "elseif")
            {
                clauseIndex = words[i].Index;
                tailKind = IfTail.ElseIf;
                continue;
            }

            if (nestingDepth == 0 && clauseIndex < 0 && word == "else")
            {
                clauseIndex = words[i].Index;
                tailKind = IfTail.Else;
            }
        }

        // Without a top-level END IF, the text runs to its end, as happens when the tokenizer has
        // already stripped the END IF or it lies in a later statement.
        var bodyEnd = blockEnd >= 0 ? blockEnd : body.Length;
        if (clauseIndex < 0)
        {
            return (body[..bodyEnd].Trim(), "", IfTail.None);
        }

        // For ELSE, the + 4 below skips the four letters of the keyword.
        var ownBody = body[..clauseIndex].Trim();

        // `elseif` guarda o restante como um novo `ELSEIF ... THEN ...` (e o
        // `END IF;` final é o do próprio bloco original, já delimitado por
        // bodyEnd), enquanto `else` guarda o corpo direto do ramo.
        return tailKind == IfTail.Else
            ? (ownBody, body[(clauseIndex + 4)..bodyEnd].Trim(), IfTail.Else)
            : (ownBody, body[clauseIndex..bodyEnd].Trim(), IfTail.ElseIf);
    }

    /// <summary>
    /// Yields lower-cased words with their start index. Single-quoted literals (including ''
    /// escapes) and double-quoted identifiers are skipped, so keywords inside them are not seen.
    /// Words start with a letter or '_', and other characters are stepped over one at a time. An
    /// unterminated literal consumes the rest of the text.
    /// </summary>
    private static List<(string Word, int Index)> ScanWords(string s)
    {
        var words = new List<(string, int)>();
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (c == '\'')
            {
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '\'')
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }
                continue;
            }

            if (c == '"')
            {
                i++;
                while (i < s.Length && s[i] != '"')
                {
                    i++;
                }

                if (i < s.Length)
                {
                    i++;
                }
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                {
                    i++;
                }

                words.Add((s[start..i].ToLowerInvariant(), start));
                continue;
            }

            i++;
        }

        return words;
    }

    private static bool IsEndControl(string sql) =>
        sql.Equals("end", StringComparison.OrdinalIgnoreCase) ||
        sql.Equals("end if", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "dbo" . "t"; becomes dbo.t: the text is trimmed and loses its trailing
    /// semicolons, spaces around dots collapse, and quotes are removed.
    /// </summary>
    private static string CleanIdentifier(string raw)
    {
        var cleaned = raw.Trim().TrimEnd(';').Trim();
        cleaned = Regex.Replace(cleaned, @"\s*\.\s*", ".");
        return cleaned.Replace("\"", "");
    }

    private static string TitleForDeclare(string target) =>
        target.Equals("Dados", StringComparison.OrdinalIgnoreCase)
            ? "Criar tabela Dados"
            : $"Criar temporária {target}";

    /// <summary>
    /// The switch works on the lower-cased target, so the fixed titles match in any case. Other '#'
    /// names get a generic load title, and anything else, such as a variable, gets "Selecionar em".
    /// </summary>
    private static string TitleForSelectInto(string target) =>
        target.ToLowerInvariant() switch
        {
            "#cn" => "Carregar contratos (#CN)",
            "#cnvinculado" => "Carregar vínculos venda/compra (#CNVinculado)",
            "#custocn" => "Carregar custos do contrato (#CustoCN)",
            "#volumeembarcado" => "Carregar volume embarcado (#VolumeEmbarcado)",
            "#resultadoplanejado" => "Calcular resultado planejado (#resultadoPlanejado)",
            "#resultadorealizado" => "Calcular resultado realizado (#resultadoRealizado)",
            var x when x.StartsWith("#", StringComparison.Ordinal) => $"Carregar {target}",
            _ => $"Selecionar em {target}"
        };

    /// <summary>
    /// Only targets named Dados get specialised titles. The tests run in order and the first hit
    /// wins, each checking a codgruponivel03 comparison, a quoted literal followed by a comma, or a
    /// keyword substring. "insert into Dados select '2', x from VENDAS" fails the first test and
    /// matches the second.
    /// </summary>
    private static string TitleForInsert(string target, string sql)
    {
        if (!target.Equals("Dados", StringComparison.OrdinalIgnoreCase))
        {
            return "Inserir em " + target;
        }

        if (Regex.IsMatch(sql, @"(?is)codgruponivel03\s*=\s*'?1'?|'1'\s*,") ||
            sql.Contains("CONTRAT", StringComparison.OrdinalIgnoreCase))
        {
            return "Inserir contratos em Dados";
        }

        if (Regex.IsMatch(sql, @"(?is)codgruponivel03\s*=\s*'?2'?|'2'\s*,") ||
            sql.Contains("VENDA", StringComparison.OrdinalIgnoreCase) ||
            sql.Contains("EMBARC", StringComparison.OrdinalIgnoreCase))
        {
            return "Inserir vendas/embarques em Dados";
        }

        if (Regex.IsMatch(sql, @"(?is)codgruponivel03\s*=\s*'?3'?|'3'\s*,") ||
            sql.Contains("DESPES", StringComparison.OrdinalIgnoreCase))
        {
            return "Inserir despesas em Dados";
        }

        return "Inserir em Dados";
    }
}
