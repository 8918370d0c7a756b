using System.Text.RegularExpressions;

namespace AlviFen.App;

/// <summary>
/// Valida referências a TABELAS contra o catálogo de tabelas conhecido e a COLUNAS
/// qualificadas (alias.coluna ou tabela.coluna) contra as colunas de cada tabela,
/// obtidas sob demanda. Tabelas desconhecidas e colunas inexistentes viram avisos.
/// </summary>
/// <remarks>
/// Sem catálogo conhecido, nada é validado. Tabelas temporárias (#nome) e CTEs não são
/// confrontadas; colunas não qualificadas, ou qualificadas por algo que não é tabela/alias
/// do FROM/JOIN/UPDATE/INTO, passam por alto, sem dar aviso falso.
/// </remarks>
public sealed class SqlSchemaValidator
{
    /// <summary>
    /// Group 1 drops one schema prefix ("dbo.Orders" gives "Orders"). Group 2 can capture a keyword
    /// such as "where" when there is no alias, hence NotAliases.
    /// </summary>
    private static readonly Regex FromJoin = new(@"\b(?:from|join|update|into)\s+(?:\w+\.)?(#?\w+)(?:\s+(?:as\s+)?(\w+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This also matches schema.table. "dbo.Orders" is only checked if "dbo" is itself a table or
    /// alias.
    /// </summary>
    private static readonly Regex Qualified = new(@"\b(\w+)\.(\w+)\b", RegexOptions.Compiled);
    private static readonly Regex CteHead = new(@"\bwith\s+(\w+)\s+as\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CteMore = new(@",\s*(\w+)\s+as\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly HashSet<string> NotAliases = new(StringComparer.OrdinalIgnoreCase)
    { "where", "join", "inner", "left", "right", "outer", "full", "cross", "on", "as", "and", "or", "group", "order", "having", "union", "select", "set", "into", "values", "from" };

    private readonly Func<IReadOnlyList<string>> _allTables;
    private readonly Func<string, Task<IReadOnlyList<string>?>> _columnsOf;

    public SqlSchemaValidator(Func<IReadOnlyList<string>> allTables, Func<string, Task<IReadOnlyList<string>?>> columnsOf)
    { _allTables = allTables; _columnsOf = columnsOf; }

    public async Task<SqlValidation> ValidateAsync(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return SqlValidation.Valid;
        // The catalog is read again on every validation, and comparisons ignore case.
        var all = new HashSet<string>(_allTables(), StringComparer.OrdinalIgnoreCase);
        if (all.Count == 0) return SqlValidation.Valid; // sem catálogo conhecido — não cria ruído

        // Stripped first, so words inside comments or string literals are never taken as tables or
        // columns.
        var clean = Strip(sql);
        var cte = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // CTEs declaradas na query
        // CTE names are gathered before the FROM scan, so "from MinhaCte" raises no warning.
        foreach (Match m in CteHead.Matches(clean))
            cte.Add(m.Groups[1].Value);
        foreach (Match m in CteMore.Matches(clean))
            cte.Add(m.Groups[1].Value);

        var problems = new List<string>();
        var aliasToTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var validTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in FromJoin.Matches(clean))
        {
            var name = m.Groups[1].Value;
            var alias = m.Groups[2].Value;
            if (name.StartsWith('#') || cte.Contains(name)) continue; // temp / CTE: sem check
            if (!all.Contains(name))
            {
                // A missing table used several times is reported once.
                if (reported.Add(name)) problems.Add($"A tabela \"{name}\" não existe no banco.");
                continue;
            }
            validTables.Add(name);
            // The table name maps to itself, so "Orders.Id" is checked without an alias.
            aliasToTable[name] = name;
            if (alias.Length > 0 && !NotAliases.Contains(alias)) aliasToTable[alias] = name;
        }

        // Colunas das tabelas válidas — uma consulta ao provedor por tabela.
        var colsByTable = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in validTables)
        {
            // Awaited one table at a time. A null or empty list means the columns are unknown, so
            // that table's columns are not checked.
            var cols = await _columnsOf(t);
            if (cols is not null && cols.Count > 0)
                colsByTable[t] = new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
        }

        // Só olha símbolos qualificados por alias/tabela já validada. Identificador simples
        // pode ser coluna de subquery, alias de saída ou função; adivinhar
        // causa ruído pior que aceitar o passe.
        var reportedCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Qualified.Matches(clean))
        {
            var qual = m.Groups[1].Value;
            var col = m.Groups[2].Value;
            if (col == "*") continue;
            if (!aliasToTable.TryGetValue(qual, out var table)) continue;
            if (!colsByTable.TryGetValue(table, out var set)) continue;
            if (set.Contains(col)) continue;
            // One warning per table.column, however often it is referenced.
            if (!reportedCols.Add($"{table}.{col}")) continue;
            // At most 60 names are listed, in set enumeration order.
            var sample = string.Join(", ", colsByTable[table].Take(60));
            problems.Add($"A coluna \"{col}\" não existe na tabela \"{table}\" (referência {qual}.{col}). Colunas reais de {table}: {sample}.");
        }

        return new SqlValidation(problems);
    }

    /// <summary>Remove strings e comentários para a regex evitar falsos-positivos dentro de literais.</summary>
    private static string Strip(string s)
    {
        // Line comments go before block comments.
        s = Regex.Replace(s, @"--[^\n]*", " ");
        s = Regex.Replace(s, @"/\*.*?\*/", " ", RegexOptions.Singleline);
        // Replacing a literal with '' keeps a pair of quotes, so the tokens on either side stay
        // apart.
        s = Regex.Replace(s, @"'(?:[^']|'')*'", "''");
        return s;
    }
}
