namespace AlviFen.Core.Debugging;

/// <summary>Uma instrução (separada por <c>;</c>) do corpo da procedure, com suas linhas (base 0).</summary>
public sealed record SqlProcedureStatement(string Text, int StartLine, int EndLine);

/// <summary>Parâmetro de entrada da procedure depurada.</summary>
public sealed record DebugParameter(string Name, string Type, string? DefaultValue, bool Required);

/// <summary>Uma etapa executável do notebook.</summary>
public sealed record DebugStep(
    int StepId,
    int StartLine,
    int EndLine,
    DebugStepKind Kind,
    string Title,
    string SqlText,
    string? TargetObject,
    IReadOnlyList<string> ReadObjects,
    IReadOnlyList<string> WriteObjects,
    IReadOnlyList<string> VariablesWritten,
    IReadOnlyList<string> CalledProcedures)
{
    /// <summary>
    /// The only mutable member. It holds the outcome of the latest run and starts as null; a
    /// with-copy carries the current value along.
    /// </summary>
    public DebugStepExecution? LastExecution { get; set; }
}

/// <summary>Resumo de um result set produzido por uma etapa.</summary>
public sealed record DebugResultSetSummary(string Name, long RowCount);

/// <summary>Alerta gerado ao executar uma etapa.</summary>
public sealed record DebugAlert(string Severity, string Message, string? Detail);

/// <summary>Resultado da execução de uma etapa.</summary>
public sealed record DebugStepExecution(
    int StepId,
    bool Executed,
    bool Success,
    string? ErrorMessage,
    TimeSpan Duration,
    long? AffectedRows,
    IReadOnlyList<DebugResultSetSummary> ResultSets,
    IReadOnlyList<DebugAlert> Alerts,
    string? ExecutedSql,
    string? Notes);

/// <summary>Procedure analisada: nome, SQL original, parâmetros e etapas.</summary>
public sealed class DebugNotebookDocument
{
    /// <summary>
    /// Private, so Create is the only way to build one. The lists are stored as given, without
    /// copying.
    /// </summary>
    private DebugNotebookDocument(string procedureName, string originalSql, IReadOnlyList<DebugParameter> parameters, IReadOnlyList<DebugStep> steps)
    {
        ProcedureName = procedureName;
        OriginalSql = originalSql;
        Parameters = parameters;
        Steps = steps;
    }

    public string ProcedureName { get; }
    public string OriginalSql { get; }
    public IReadOnlyList<DebugParameter> Parameters { get; }
    public IReadOnlyList<DebugStep> Steps { get; }

    public static DebugNotebookDocument Create(string procedureName, string originalSql, IReadOnlyList<DebugParameter> parameters, IReadOnlyList<DebugStep> steps) =>
        new(procedureName, originalSql, parameters, steps);
}
