namespace AlviFen.App;

/// <summary>Resultado da validação de um SQL contra o schema real: a lista de problemas encontrados.</summary>
public sealed class SqlValidation
{
    public static SqlValidation Valid { get; } = new(Array.Empty<string>());

    public IReadOnlyList<string> Problems { get; }
    public bool Ok => Problems.Count == 0;

    public SqlValidation(IReadOnlyList<string> problems) => Problems = problems;
}
