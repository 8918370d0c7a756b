/*
 * Starts a worker process, gives it a fresh named-pipe name and handshakes over it, then exchanges
 * framed IpcMessage requests with it. ExecuteAsync reads a stream of frames and builds one
 * QueryOutcome per statement until batch_end or fatal. Metadata requests read exactly one reply
 * frame each. _gate keeps each whole request/reply exchange apart, so replies never mix.
 * _writeLock guards only single frame writes, so a cancel frame can go out while an execution
 * holds _gate. DisposeAsync asks the worker to close, then waits briefly and kills it if needed.
 */
using System.Diagnostics;
using System.IO.Pipes;
using AlviFen.Core.Connections;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

/// <summary>Resultado de uma instrução executada no worker.</summary>
public sealed class QueryOutcome
{
    /// <summary>
    /// Kind decides which fields are filled: Rows fills Columns, Rows, RowCount and Truncated;
    /// NonQuery fills AffectedRows; Error fills Error and, for exec_error, SqlState.
    /// </summary>
    public ResultKind Kind { get; init; }
    public List<ColumnInfo> Columns { get; init; } = new();
    public List<string[]> Rows { get; init; } = new();
    /// <summary>
    /// Comes from the worker's result_end frame, not from Rows.Count.
    /// </summary>
    public long RowCount { get; init; }
    public bool Truncated { get; init; }
    public int AffectedRows { get; init; }
    public long ElapsedMs { get; init; }
    public string? Error { get; init; }
    public string? SqlState { get; init; }

    public enum ResultKind { Rows, NonQuery, Error }
}

/// <summary>
/// Cliente IPC de um worker: inicia o processo, negocia o pipe e expõe Execute
/// como lista de resultados (um por instrução do lote).
/// </summary>
public sealed class WorkerClient : IAsyncDisposable, IDbSession
{
    /// <summary>
    /// Server end of the pipe, created and connected in StartAsync; the worker holds the client
    /// end.
    /// </summary>
    private readonly NamedPipeServerStream _pipe;
    private readonly Process _process;
    public SqlDialect Dialect => SqlDialect.Sybase;
    /// <summary>
    /// Held for a whole request and its reply, including an entire batch read in ExecuteAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Held only while one frame is written, so CancelAsync can write without waiting for _gate.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private WorkerClient(NamedPipeServerStream pipe, Process process)
    {
        _pipe = pipe;
        _process = process;
    }

    public static async Task<WorkerClient> StartAsync(OdbcPlatform platform, CancellationToken ct = default)
    {
        // The "N" format gives 32 hex digits with no dashes, so each client gets its own pipe
        // name.
        var pipeName = "daldazo_dbstudio_" + Guid.NewGuid().ToString("N");
        var exe = WorkerLocator.Resolve(platform);

        // At most one server instance, so only one worker can connect to this name.
        var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        psi.ArgumentList.Add("--pipe");
        psi.ArgumentList.Add(pipeName);

        var process = Process.Start(psi) ?? throw new InvalidOperationException($"Não foi possível iniciar o worker: {exe}");

        try
        {
            // The caller's token and the 15-second limit both end the wait, and both lead to the
            // TimeoutException below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // WaitAsync makes the await itself cancelable, even if the connection wait ignores the
            // token.
            await server.WaitForConnectionAsync(timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);   // o Mono não cancela a espera do pipe pelo token
            await FrameProtocol.WriteAsync(server, new IpcMessage { Kind = IpcKind.Hello, ProtocolVersion = 2 }, timeout.Token).ConfigureAwait(false);
            var hello = await FrameProtocol.ReadAsync(server, timeout.Token).ConfigureAwait(false);
            // A null reply, meaning the worker closed the pipe, or any kind other than HelloOk
            // fails the start.
            if (hello?.Kind != IpcKind.HelloOk)
            {
                server.Dispose();
                TryKill(process);
                throw new InvalidOperationException(hello?.Error ?? "O worker encerrou durante o aperto de mão.");
            }
        }
        catch (OperationCanceledException)
        {
            server.Dispose();
            TryKill(process);   // antes de ler o stderr: vivo, o worker não fecha o stderr e a leitura não termina
            // Any stderr text is appended to the timeout message to show why the worker stalled.
            var stderrText = await SafeReadStdErr(process).ConfigureAwait(false);
            throw new TimeoutException(
                "O worker não respondeu a tempo." +
                (string.IsNullOrWhiteSpace(stderrText) ? "" : " " + stderrText));
        }
        catch
        {
            server.Dispose();   // pipe quebrado no aperto de mão: não deixa o pipe nem o processo para trás
            TryKill(process);
            throw;
        }

        // A client is returned only after a connected pipe and a successful handshake.
        return new WorkerClient(server, process);
    }

    private async Task WriteFrameAsync(IpcMessage message, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await FrameProtocol.WriteAsync(_pipe, message, ct).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    /// <summary>Solicita cancelamento da execução em andamento (thread-safe em relação à execução).</summary>
    public async Task CancelAsync(CancellationToken ct = default)
    {
        // Write errors are swallowed, so cancelling after the worker died is a no-op. It does not
        // take _gate, which is held by the running execution.
        try { await WriteFrameAsync(new IpcMessage { Kind = "cancel" }, ct).ConfigureAwait(false); }
        catch { /* pipe morto — execução já encerrou */ }
    }

    public async Task<IpcMessage> OpenAsync(string connectionString, CancellationToken ct = default)
    {
        // If the pipe closes before a reply, an open_error message is returned instead of null.
        return await RequestAsync(
            new IpcMessage { Kind = "open", ConnectionString = connectionString },
            onLost: () => new IpcMessage { Kind = "open_error", Error = "Worker encerrou inesperadamente." },
            ct);
    }

    public async Task<List<QueryOutcome>> ExecuteAsync(string sql, int maxRows, CancellationToken ct = default)
    {
        // Only one execution or request talks to the worker at a time; later callers wait here.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteFrameAsync(new IpcMessage
            {
                Kind = "execute",
                Sql = sql,
                MaxRows = maxRows
            }, ct);

            // Hold the result set being received; they are replaced at each result_meta and
            // result_end.
            var results = new List<QueryOutcome>();
            var columns = new List<ColumnInfo>();
            var rows = new List<string[]>();
            // Cancelar pede ao worker que pare; o lote é lido até o fim, para que nenhum frame dele fique no pipe.
            using var cancel = ct.Register(() => _ = CancelAsync());

            while (true)
            {
                // Not cancelable: cancellation goes through the registered cancel frame, so this
                // returns only when a frame arrives or the pipe ends.
                var msg = await FrameProtocol.ReadAsync(_pipe, CancellationToken.None).ConfigureAwait(false);
                // A closed pipe ends the batch. Any partial result set is dropped, and an Error
                // outcome follows the outcomes already collected.
                if (msg is null)
                {
                    results.Add(new QueryOutcome
                    {
                        Kind = QueryOutcome.ResultKind.Error,
                        Error = "Conexão com o worker perdida."
                    });
                    return results;
                }

                switch (msg.Kind)
                {
                    // Starts a new result set; missing columns become an empty list.
                    case "result_meta":
                        columns = msg.Columns ?? [];
                        rows = new List<string[]>();
                        break;
                    // A result set can arrive in several batches, which are appended in order.
                    case "row_batch":
                        if (msg.Rows is not null)
                            rows.AddRange(msg.Rows);
                        break;
                    // Example: meta, then batches of 100 and 50 rows, then result_end gives one
                    // Rows outcome with 150 rows.
                    case "result_end":
                        results.Add(new QueryOutcome
                        {
                            Kind = QueryOutcome.ResultKind.Rows,
                            Columns = columns,
                            Rows = rows,
                            RowCount = msg.RowCount,
                            Truncated = msg.Truncated,
                            ElapsedMs = msg.ElapsedMs
                        });
                        // New lists, not Clear, because the outcome just added keeps references to
                        // the old ones.
                        columns = [];
                        rows = [];
                        break;
                    case "non_query":
                        results.Add(new QueryOutcome
                        {
                            Kind = QueryOutcome.ResultKind.NonQuery,
                            AffectedRows = msg.AffectedRows,
                            ElapsedMs = msg.ElapsedMs
                        });
                        break;
                    case "exec_error":
                        results.Add(new QueryOutcome
                        {
                            Kind = QueryOutcome.ResultKind.Error,
                            Error = msg.Error,
                            SqlState = msg.SqlState,
                            ElapsedMs = msg.ElapsedMs
                        });
                        break;
                    case "fatal":
                        results.Add(new QueryOutcome
                        {
                            Kind = QueryOutcome.ResultKind.Error,
                            Error = msg.Error
                        });
                        // A fatal frame ends the batch at once, without waiting for batch_end.
                        return results;
                    case "batch_end":
                        // The normal end of a batch. Kinds not listed above are skipped and
                        // reading continues.
                        return results;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The onLost replies use the worker's own reply kinds with Error set, so callers handle a lost
    /// worker like a reported error.
    /// </summary>
    public Task<IpcMessage> ListObjectsAsync(string kind, CancellationToken ct = default) =>
        RequestAsync(
            new IpcMessage { Kind = "list_objects", ObjectKind = kind },
            onLost: () => new IpcMessage { Kind = "object_list", Error = "Conexão com o worker perdida." },
            ct);

    public Task<IpcMessage> ListColumnsAsync(string schema, string table, CancellationToken ct = default) =>
        RequestAsync(
            new IpcMessage { Kind = "list_columns", Schema = schema, Table = table },
            onLost: () => new IpcMessage { Kind = "column_list", Error = "Conexão com o worker perdida." },
            ct);

    /// <summary>
    /// The object name travels in the Table field of the message.
    /// </summary>
    public Task<IpcMessage> GetDefinitionAsync(string kind, string? schema, string name, CancellationToken ct = default) =>
        RequestAsync(
            new IpcMessage { Kind = "get_definition", ObjectKind = kind, Schema = schema, Table = name },
            onLost: () => new IpcMessage { Kind = "definition_result", Error = "Conexão com o worker perdida." },
            ct);

    public Task<IpcMessage> GetJoinKeysAsync(string tableA, string tableB, CancellationToken ct = default) =>
        RequestAsync(
            new IpcMessage { Kind = "get_join_keys", Table = tableA, Table2 = tableB },
            onLost: () => new IpcMessage { Kind = "join_keys_result", Error = "Conexão com o worker perdida." },
            ct);

    /// <summary>Envia um request e lê a resposta única (serializa com a execução via gate).</summary>
    private async Task<IpcMessage> RequestAsync(IpcMessage request, Func<IpcMessage> onLost, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteFrameAsync(request, ct);
            // Exactly one reply frame is read. A null, meaning the pipe ended, is replaced by
            // onLost().
            return await FrameProtocol.ReadAsync(_pipe, ct).ConfigureAwait(false) ?? onLost();
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<string> SafeReadStdErr(Process p)
    {
        // ReadToEndAsync finishes only when stderr closes, so the process must already be dead.
        // Any failure yields an empty string.
        try { return (await p.StandardError.ReadToEndAsync().ConfigureAwait(false)).Trim(); }
        catch { return ""; }
    }

    private static void TryKill(Process p)
    {
        // Kills the whole process tree. Errors, such as the process exiting meanwhile, are
        // ignored.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { /* ok */ }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_pipe.IsConnected)
            {
                // The close frame is best effort and limited to 2 seconds, so disposal cannot hang
                // on a stuck pipe.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await FrameProtocol.WriteAsync(_pipe, new IpcMessage { Kind = "close" }, cts.Token);
            }
        }
        catch { /* worker já morto */ }

        try { _pipe.Dispose(); } catch { /* ok */ }
        try
        {
            // Waits up to 2000 ms for the worker to exit after close, then kills it. The Process
            // object is disposed in every case.
            if (!_process.WaitForExit(2000))
                TryKill(_process);
        }
        catch { /* ok */ }
        finally { _process.Dispose(); }
    }
}
