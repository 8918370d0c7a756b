using System.Text.Json;

namespace AlviFen.Core.Ipc;

/// <summary>
/// Enquadramento do pipe: cada frame é um <see cref="IpcMessage"/> em JSON UTF-8 precedido
/// do tamanho (int32 little-endian).
/// </summary>
public static class FrameProtocol
{
    /// <summary>
    /// 256 MiB cap, checked before the body is allocated, so a corrupt length never sizes the
    /// buffer.
    /// </summary>
    private const int MaxFrame = 256 * 1024 * 1024;

    /// <summary>Lê um frame; <c>null</c> quando o outro lado fechou o pipe.</summary>
    public static async Task<IpcMessage?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactlyAsync(stream, header, ct).ConfigureAwait(false)) return null;
        int length = BitConverter.ToInt32(header, 0);
        if (length < 0 || length > MaxFrame) throw new InvalidDataException($"Frame inválido ({length} bytes).");
        var body = new byte[length];
        // End of stream in the middle of a body is reported as null, same as a close between
        // frames.
        if (!await ReadExactlyAsync(stream, body, ct).ConfigureAwait(false)) return null;
        return JsonSerializer.Deserialize<IpcMessage>(body);
    }

    public static async Task WriteAsync(Stream stream, IpcMessage message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // Header and body share one buffer, so each frame goes out in a single write followed by a
        // flush.
        var frame = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, 0, frame.Length, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer, read, buffer.Length - read, ct).ConfigureAwait(false);
            // ReadAsync returns 0 only at end of stream.
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
