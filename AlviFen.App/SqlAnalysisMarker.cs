using Npgsql;
using PoorMansTSqlFormatterRedux;
using PoorMansTSqlFormatterRedux.Formatters;

namespace AlviFen.App;

/// <summary>Marcador de análise numa linha do editor.</summary>
public sealed class SqlAnalysisMarker
{
    public int Line { get; set; }
    /// <summary>
    /// Shortcut and Note may be null on a marker.
    /// </summary>
    public int? Shortcut { get; set; }
    public string? Note { get; set; }
}
