using System.IO.Pipes;

namespace AlviFen.Worker;

/// <summary>
/// Ponto de entrada do worker: <c>Worker64.exe --pipe NOME</c>. Conecta ao pipe que o app
/// abriu (WorkerClient) e roda o loop de mensagens sobre uma sessão ODBC.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        int i = Array.IndexOf(args, "--pipe");
        // The pipe name must follow the flag as the next argument.
        if (i < 0 || i + 1 >= args.Length)
        {
            Console.Error.WriteLine($"Uso: {AppDomain.CurrentDomain.FriendlyName} --pipe NOME");
            return 1;
        }

        using var pipe = new NamedPipeClientStream(".", args[i + 1], PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 15 s for the app's pipe. After that Connect throws, and the worker exits
        // without reaching the loop.
        pipe.Connect(15000);
        return await WorkerHost.RunAsync(pipe, new OdbcSession());
    }
}
