using System.Text.RegularExpressions;

namespace AlviFen.App;

/// <summary>
/// Resolve o que "Executar tudo" (F5) roda em editores SQL.
/// </summary>
/// <remarks>
/// Sem seleção, roda o script inteiro; com seleção, roda o texto selecionado. Mas uma
/// seleção que é um objeto só (tabela, coluna, nome qualificado com ponto) não é uma
/// consulta — é o caso de selecionar uma tabela e já querer ver as linhas. Nesse caso,
/// roda a instrução fornecida por <c>quickSelect</c>; se ela não fornecer nenhuma,
/// roda a própria seleção.
/// </remarks>
public static class SqlExecutionTarget
{
    /// <summary>
    /// One name, or a dotted chain of names, each bare, "quoted", [bracketed] or `backticked`, with
    /// an optional ';'. "dbo.Orders;" matches; "select 1" does not.
    /// </summary>
    private static readonly Regex SingleObjectToken = new(
        @"^\s*(?:""[^""]+""|\[[^\]]+\]|`[^`]+`|[#\w]+)" +
        @"(?:\s*\.\s*(?:""[^""]+""|\[[^\]]+\]|`[^`]+`|[#\w]+))*" +
        @"\s*;?\s*$",
        RegexOptions.Compiled);

    public static string ForRunAll(string wholeScript, string selectedText, Func<string?> quickSelect)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return wholeScript;
        if (IsSingleObjectToken(selectedText))
        {
            // quickSelect is called only here; a null result falls back to the selection.
            var statement = quickSelect();
            if (statement != null) return statement;
        }
        return selectedText;
    }

    public static bool IsSingleObjectToken(string text) => SingleObjectToken.IsMatch(text);
}
