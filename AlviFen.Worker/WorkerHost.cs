using AlviFen.Core.Ipc;

namespace AlviFen.Worker;

/// <summary>
/// Loop de mensagens do worker: lê frames do pipe, obedece ao processo de app e transmite os
/// frames de resposta. As escritas num mesmo pipe são serializadas com um lock.
/// </summary>
internal static class WorkerHost
{
    /// <summary>
    /// Roda o loop até o pipe fechar, chegar uma mensagem <c>close</c>, ou um erro fatal.
    /// </summary>
    /// <returns>0 em encerramento normal; 1 em erro fatal.</returns>
    internal static async Task<int> RunAsync(Stream pipe, OdbcSession session, CancellationToken ct = default)
    {
        // As escritas no pipe partem de várias tasks (handshake, list_objects e a task de
        // execute), e frames intercalados corromperiam o coletor.
        var writeLock = new SemaphoreSlim(1, 1);

        // Starts out completed, so the first execute does not wait.
        var executeTask = Task.CompletedTask;

        try
        {
            // The handshake must be the first frame. A non-null result is the exit code and ends
            // the worker before the loop.
            var handshake = await HandshakeAsync(pipe, Send, ct);
            if (handshake.HasValue)
            {
                return handshake.Value;
            }

            while (true)
            {
                var message = await FrameProtocol.ReadAsync(pipe, ct);
                if (message is null)
                {
                    break; // app fechou o pipe
                }

                switch (message.Kind)
                {
                    case "open":
                        await Send(session.Open(message.ConnectionString!));
                        break;

                    case "execute":
                        // Uma execução por vez: aguarda a anterior (se houver) antes de iniciar.
                        await executeTask;
                        // Runs on the thread pool so the loop keeps reading and a cancel can reach
                        // the running command. A second execute waits at the await above, and
                        // while it waits no further messages, cancel included, are read.
                        executeTask = Task.Run(() => session.ExecuteAsync(Send, message), ct);
                        break;

                    case "cancel":
                        session.CancelCurrent();
                        break;

                    case "list_objects":
                        await Send(session.ListObjects(message.ObjectKind));
                        break;

                    case "list_columns":
                        await Send(session.ListColumns(message.Schema, message.Table));
                        break;

                    case "get_definition":
                        await Send(session.GetDefinition(message.ObjectKind, message.Schema, message.Table));
                        break;

                    case "get_join_keys":
                        await Send(session.GetJoinKeys(message.Table, message.Table2));
                        break;

                    case "close":
                        // Cancela a execução pendente e espera a task terminar, para não
                        // descartar a conexão no meio de uma operação em voo (a Task
                        // descartada continuaria usando o handle já liberado).
                        session.CancelCurrent();
                        // An exception from the execute task is rethrown here and ends up in the
                        // fatal path below.
                        await executeTask;
                        session.Dispose();
                        return 0;

                    default:
                        await Send(new IpcMessage
                        {
                            Kind = "fatal",
                            Error = $"Mensagem desconhecida: {message.Kind}",
                        });
                        break;
                }
            }

            // When the pipe closes, the worker waits for the running execution so that it does not
            // exit while frames are still being written.
            await executeTask;
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                await Send(new IpcMessage { Kind = "fatal", Error = ex.Message });
            }
            catch
            {
                // Melhor esforço: o pipe pode estar quebrado.
            }

            return 1;
        }
        finally
        {
            if (executeTask.IsCompleted) writeLock.Dispose();   // uma execução ainda no ar continua enviando por ele
        }

        Task Send(IpcMessage message) => Locked(() => FrameProtocol.WriteAsync(pipe, message, ct));

        async Task Locked(Func<Task> body)
        {
            // If ct is cancelled, WaitAsync throws before the semaphore is taken, so Release is
            // never reached without a matching acquire.
            await writeLock.WaitAsync(ct);
            try
            {
                await body();
            }
            finally
            {
                writeLock.Release();
            }
        }
    }

    /// <summary>
    /// Aperto de mão de versão: primeiro frame, com ambos os lados no mesmo protocolo.
    /// </summary>
    /// <returns><c>null</c> para seguir no loop; senão, o código de saída.</returns>
    private static async Task<int?> HandshakeAsync(Stream pipe, Func<IpcMessage, Task> send, CancellationToken ct)
    {
        var hello = await FrameProtocol.ReadAsync(pipe, ct);
        if (hello is null)
        {
            return 0; // app fechou antes do aperto de mão; encerramento limpo.
        }

        // Only protocol 2 is accepted. Any other version, or a first frame that is not hello, gets
        // fatal and exit code 1.
        if (hello.Kind == "hello" && hello.ProtocolVersion == 2)
        {
            await send(new IpcMessage { Kind = "hello_ok", ProtocolVersion = 2 });
            return null;
        }

        var got = hello.Kind == "hello"
            ? $"protocolo {hello.ProtocolVersion}"
            : "protocolo 1 (sem aperto de mão)";
        await send(new IpcMessage
        {
            Kind = "fatal",
            Error = $"Worker incompatível com este app: o app usa {got} e o worker, o protocolo 2. " +
                    "Reinstale o AlviFen (app e workers precisam ser da mesma versão).",
        });
        return 1;
    }
}
