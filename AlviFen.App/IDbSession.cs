using AlviFen.Core.Ipc;

namespace AlviFen.App;

/// <summary>
/// Contrato de uma sessão de banco usada pelas janelas de leitura/edição de scripts.
/// Abstrai o worker ODBC para permitir múltiplas implementações.
/// </summary>
public interface IDbSession : IAsyncDisposable
{
    /// <summary>
    /// Sessions are released through IAsyncDisposable, so owners must await DisposeAsync.
    /// </summary>
    SqlDialect Dialect { get; }
    Task<List<QueryOutcome>> ExecuteAsync(string sql, int maxRows, CancellationToken ct = default);
    Task CancelAsync(CancellationToken ct = default);
    Task<IpcMessage> ListObjectsAsync(string kind, CancellationToken ct = default);
    Task<IpcMessage> ListColumnsAsync(string schema, string table, CancellationToken ct = default);
    /// <summary>
    /// Schema is optional here, unlike ListColumnsAsync where it is always required.
    /// </summary>
    Task<IpcMessage> GetDefinitionAsync(string kind, string? schema, string name, CancellationToken ct = default);
    Task<IpcMessage> GetJoinKeysAsync(string tableA, string tableB, CancellationToken ct = default);
}
