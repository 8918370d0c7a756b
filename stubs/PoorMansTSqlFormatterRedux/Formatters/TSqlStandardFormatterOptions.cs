// Pequena substituição da biblioteca PoorMansTSqlFormatterRedux, escrita a partir dos
// chamadores do AlviFen (SqlPrettyPrinter); não é a biblioteca original.

namespace PoorMansTSqlFormatterRedux.Formatters;

/// <summary>Opções do <see cref="TSqlStandardFormatter"/> (valores por omissão como no original).</summary>
public sealed class TSqlStandardFormatterOptions
{
    public string IndentString { get; set; } = "\t";
    public bool UppercaseKeywords { get; set; } = true;
    public bool TrailingCommas { get; set; }
    public bool SpaceAfterExpandedComma { get; set; }
    public bool ExpandCommaLists { get; set; } = true;
    public bool ExpandBooleanExpressions { get; set; } = true;
    public bool ExpandCaseStatements { get; set; } = true;
    /// <summary>BETWEEN … AND fica inteiro numa linha (o AND dele não parte a condição).</summary>
    public bool ExpandBetweenConditions { get; set; } = true;
    public bool BreakJoinOnSections { get; set; }
}
