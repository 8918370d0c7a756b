using System.Diagnostics;
using System.IO.Pipes;
using AlviFen.Core.Ipc;

namespace AlviFen.Tests;

/// <summary>O stand-in do SQL Anywhere criado por stubs/sybase/setup.sh.</summary>
public static class SybaseStandIn
{
    /// <summary>Mesmo nome que DSN= em stubs/sybase/setup.sh.</summary>
    public const string Dsn = "AlviFen_Sybase";
}

/// <summary>
/// Um Worker64.exe iniciado como o WorkerClient o inicia (pipe servidor + <c>--pipe NOME</c>),
/// já com o aperto de mão feito.
/// </summary>
public sealed class Worker : IAsyncLifetime
{
    private NamedPipeServerStream _pipe = null!;
    private bool _closed;
    public Process Process { get; private set; } = null!;
    public IpcMessage Hello { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var name = "alvifen_teste_" + Guid.NewGuid().ToString("N");
        _pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AlviFen.sln"))) dir = Path.GetDirectoryName(dir)!;
        Process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "artifacts", "workers", "Worker64.exe"), "--pipe " + name) { UseShellExecute = false })!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _pipe.WaitForConnectionAsync(timeout.Token);
        Hello = await Request(new IpcMessage { Kind = "hello", ProtocolVersion = 2 });
    }

    public async Task<IpcMessage> Request(IpcMessage message)
    {
        await FrameProtocol.WriteAsync(_pipe, message, default);
        return (await FrameProtocol.ReadAsync(_pipe, default))!;
    }

    /// <summary>Todos os frames de um execute, até o <c>batch_end</c>.</summary>
    public async Task<List<IpcMessage>> Execute(string sql, int maxRows = 0)
    {
        await FrameProtocol.WriteAsync(_pipe, new IpcMessage { Kind = "execute", Sql = sql, MaxRows = maxRows }, default);
        var frames = new List<IpcMessage>();
        do frames.Add((await FrameProtocol.ReadAsync(_pipe, default))!);
        while (frames[^1].Kind != "batch_end");
        return frames;
    }

    /// <summary>Envia <c>close</c> e lê o frame seguinte: <c>null</c> quando o worker fechou o pipe.</summary>
    public async Task<IpcMessage?> Close()
    {
        _closed = true;
        await FrameProtocol.WriteAsync(_pipe, new IpcMessage { Kind = "close" }, default);
        return await FrameProtocol.ReadAsync(_pipe, default);
    }

    public async Task DisposeAsync()
    {
        if (!_closed) await Close();
        if (!Process.WaitForExit(10000)) Process.Kill();
        _pipe.Dispose();
    }
}
