// Pequena substituição da biblioteca PoorMansTSqlFormatterRedux, escrita a partir dos
// chamadores do AlviFen (SqlPrettyPrinter); não é a biblioteca original.

using PoorMansTSqlFormatterRedux.Interfaces;

namespace PoorMansTSqlFormatterRedux;

/// <summary>Parte o SQL em tokens e entrega-os ao formatador. Lança se o texto não se deixa ler.</summary>
public sealed class SqlFormattingManager
{
    private readonly ISqlTreeFormatter _formatter;

    public SqlFormattingManager(ISqlTreeFormatter formatter) => _formatter = formatter;

    public string Format(string sql) => _formatter.FormatSQLTree(SqlTokenizer.Tokenize(sql));
}
