// Pequena substituição da biblioteca PoorMansTSqlFormatterRedux, escrita a partir dos
// chamadores do AlviFen (SqlPrettyPrinter); não é a biblioteca original.

namespace PoorMansTSqlFormatterRedux.Interfaces;

/// <summary>Formatador que recebe o SQL já partido em tokens.</summary>
public interface ISqlTreeFormatter
{
    string FormatSQLTree(IReadOnlyList<SqlToken> tokens);
}
