/*
 * Converts a RowBlock to and from a flat byte layout: an 8-byte header with the row count and
 * column count, then, for each column, a kind byte followed by that kind's payload. Write sends
 * everything through an IBufferWriter by requesting a span, filling it, and advancing by the bytes
 * actually used. Read walks a single cursor through the input span, and each column reader
 * advances it by exactly what it consumed. Typed columns share one shape, an optional null bitmap
 * and then a fixed-width value array, while string columns carry a length prefix per row and no
 * bitmap. Any decoding failure surfaces from Read as InvalidDataException.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using AlviFen.Core.Results;

namespace AlviFen.Core.Ipc;

/// <summary>
/// Serializador do <see cref="RowBlock"/> entre o engine e o host: colunas tipadas, linhas contíguas.
///
/// <list type="bullet">
///   <item><description>
///     Formato binário: cada coluna começa com o byte do seu <see cref="CellKind"/>; <see cref="Read"/> recria cada coluna
///     copiando os valores do buffer.
///   </description></item>
///   <item><description>
///     Inteiros/booleanos/floats como blob little-endian nativo, decimal = 4 inteiros (os de <c>decimal.GetBits</c>),
///     DateTime via <c>ToBinary</c>, texto UTF-8.
///   </description></item>
///   <item><description>
///     Strings (sem limite de tamanho): comprimento por varint — 0 = nulo, n = texto de n-1 bytes; o contador prefixa o
///     conteúdo. Texto de até 42 caracteres (no máximo 126 bytes UTF-8) usa um contador de um byte só.
///   </description></item>
///   <item><description>
///     Nulos: um byte indica se há bitmap; quando há, segue o bitmap em palavras uint64.
///   </description></item>
/// </list>
/// </summary>
public static class RowBlockCodec
{
    // ── escrita ───────────────────────────────────────────────────────────────────────────────────

    /// <summary>Serializa o bloco no <paramref name="output"/>. linhas(int32 LE) + colCount(int32 LE) + colunas.</summary>
    public static void Write(IBufferWriter<byte> output, RowBlock block)
    {
        // The row count comes from the block and is used for every column, so each value array
        // must hold at least this many entries or AsSpan(0, rows) throws.
        var rows = block.Count;
        var header = output.GetSpan(8);
        BinaryPrimitives.WriteInt32LittleEndian(header, rows);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], block.ColumnCount);
        output.Advance(8);

        for (var column = 0; column < block.ColumnCount; column++)
        {
            var blockColumn = block.Column(column);
            // The kind byte goes first so ReadCore can pick the payload reader. A column that
            // matches none of the cases below contributes only this byte, and ReadCore maps the
            // Empty kind to a column with no payload.
            WriteByte(output, (byte)blockColumn.Kind);
            switch (blockColumn)
            {
                case StringColumn stringColumn:
                    // String columns have no null bitmap; a null entry is the length marker 0.
                    WriteStrings(output, stringColumn.Values);
                    break;

                case ValueColumn<long> longColumn:
                    WriteValues(output, longColumn.Nulls, rows, longColumn.Values);
                    break;

                case ValueColumn<double> doubleColumn:
                    WriteValues(output, doubleColumn.Nulls, rows, doubleColumn.Values);
                    break;

                case ValueColumn<float> floatColumn:
                    WriteValues(output, floatColumn.Nulls, rows, floatColumn.Values);
                    break;

                case ValueColumn<decimal> decimalColumn:
                    var decimalValues = decimalColumn.Values;
                    WriteNulls(output, decimalColumn.Nulls, rows);
                    // Os 4 inteiros de decimal.GetBits (lo, mid, hi, flags), 16 bytes por valor — round-trip exato,
                    // escala incluída.
                    Span<byte> span = output.GetSpan(16 * rows);
                    for (var index = 0; index < rows; index++)
                    {
                        // Each value gets its own 16-byte slot. For rows = 3 the loop fills bytes
                        // 0–15, 16–31 and 32–47, and Advance moves 48.
                        decimal.GetBits(decimalValues[index], MemoryMarshal.Cast<byte, int>(span.Slice(16 * index, 16)));
                    }

                    output.Advance(16 * rows);
                    break;

                case ValueColumn<DateTime> dateColumn:
                    var dateValues = dateColumn.Values;
                    WriteNulls(output, dateColumn.Nulls, rows);
                    Span<byte> dates = output.GetSpan(8 * rows);
                    for (var index = 0; index < rows; index++)
                    {
                        // ToBinary packs the ticks and the Kind into one Int64, so FromBinary on
                        // the read side restores both.
                        BinaryPrimitives.WriteInt64LittleEndian(dates[(8 * index)..], dateValues[index].ToBinary());
                    }

                    output.Advance(8 * rows);
                    break;

                case ValueColumn<bool> boolColumn:
                    WriteValues(output, boolColumn.Nulls, rows, boolColumn.Values);
                    break;
            }
        }
    }

    private static void WriteByte(IBufferWriter<byte> output, byte value)
    {
        output.GetSpan(1)[0] = value;
        output.Advance(1);
    }

    private static void WriteNulls(IBufferWriter<byte> output, ulong[]? nulls, int rows)
    {
        // A flag byte of 0 means no bitmap follows; 1 means a bitmap of whole 64-bit words
        // follows.
        WriteByte(output, nulls is null ? (byte)0 : (byte)1);
        if (nulls is null)
        {
            return;
        }

        // Rounds up to whole words: rows = 100 gives 163 >> 6 = 2 words (16 bytes), and rows = 0
        // gives 0 words, leaving only the flag byte.
        var words = (rows + 63) >> 6;
        Span<byte> span = output.GetSpan(8 * words);
        // The bitmap array must hold at least that many words. Its bytes are copied in the
        // machine's memory order, which is how ReadNulls reads them back.
        var bytes = MemoryMarshal.AsBytes(nulls.AsSpan(0, words));
        bytes.CopyTo(span);
        output.Advance(bytes.Length);
    }

    private static void WriteValues<T>(IBufferWriter<byte> output, ulong[]? nulls, int rows, T[] values)
        where T : struct
    {
        WriteNulls(output, nulls, rows);
        Span<byte> data = output.GetSpan(Unsafe.SizeOf<T>() * rows);
        // Values are copied as raw memory, Unsafe.SizeOf<T>() bytes each (8 for long, 1 for bool),
        // and ReadValues reinterprets them with the same size.
        var bytes = MemoryMarshal.AsBytes(values.AsSpan(0, rows));
        bytes.CopyTo(data);
        output.Advance(bytes.Length);
    }

    private static void WriteStrings(IBufferWriter<byte> output, string[] values)
    {
        // The first pass sizes a single span big enough for the whole column, so the second pass
        // can write without asking the writer again.
        long upper = 0;
        foreach (var value in values)
        {
            // Comprimento da entrada = varint do contador (≤ 5 bytes) + conteúdo; o pior caso por char é 3 bytes UTF-8.
            upper += value is null ? 1 : 8 + 3L * value.Length;
        }

        Span<byte> span = output.GetSpan((int)upper);
        var at = 0;
        foreach (var value in values)
        {
            // A null string is the single marker byte 0.
            if (value is null) { span[at++] = 0; continue; }
            // At most 126 UTF-8 bytes means used + 1 is at most 127, below 0x80, so it reads back
            // as a one-byte marker. The text is encoded one byte ahead to leave room for that
            // marker.
            if (value.Length <= 42)
            {
                var used = Encoding.UTF8.GetBytes(value, span[(at + 1)..]);
                span[at] = (byte)(used + 1);
                at += 1 + used;
                continue;
            }

            // Longer strings store byte count + 1 as a varint before the text. For example, 300
            // bytes gives marker 301, written as 0xAD 0x02.
            at += WriteVarint(span[at..], (uint)(Encoding.UTF8.GetByteCount(value) + 1));
            at += Encoding.UTF8.GetBytes(value, span[at..]);
        }

        // Advance uses the bytes actually written, not the upper estimate.
        output.Advance(at);
    }

    private static int WriteVarint(Span<byte> span, uint value)
    {
        var used = 0;
        // Emits seven bits per byte, low bits first, with the high bit set on every byte but the
        // last; a uint needs at most five bytes.
        while (value >= 0x80u)
        {
            span[used++] = (byte)(value | 0x80u);
            value >>= 7;
        }

        span[used++] = (byte)value;
        return used;
    }

    // ── leitura ───────────────────────────────────────────────────────────────────────────────────

    /// <summary>Reconstrói o bloco a partir de <paramref name="data"/> (os valores são copiados do buffer).</summary>
    public static RowBlock Read(ReadOnlySpan<byte> data)
    {
        try
        {
            return ReadCore(data);
        }
        catch (Exception exception)
        {
            // Any exception from parsing, including out-of-range slices on truncated input and
            // checked overflows, is rethrown as InvalidDataException with the original kept as the
            // inner exception.
            throw new InvalidDataException($"Lote binário de linhas inválido: {exception.Message}", exception);
        }
    }

    private static RowBlock ReadCore(ReadOnlySpan<byte> data)
    {
        // Inputs shorter than 8 bytes fail here and are reported through Read's wrapper.
        var rows = BinaryPrimitives.ReadInt32LittleEndian(data);
        var columns = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        if (rows < 0 || columns < 0)
        {
            throw new InvalidDataException("tamanho negativo");
        }

        // Cada coluna ocupa ao menos o byte do seu tipo.
        if (columns > data.Length - 8)
        {
            throw new InvalidDataException("número de colunas maior que o lote");
        }

        // at is the shared cursor: each column reader receives it by ref and leaves it just past
        // the bytes it consumed.
        var at = 8;
        var result = new BlockColumn[columns];
        for (var column = 0; column < columns; column++)
        {
            // Mixed and any unlisted byte fall to the default arm and reject the whole batch.
            var kind = (CellKind)data[at++];
            result[column] = kind switch
            {
                CellKind.Empty => EmptyColumn.Instance,
                CellKind.String => new StringColumn(ReadStrings(data, ref at, rows)),
                CellKind.Int64 => ReadValues<long>(kind, data, ref at, rows),
                CellKind.Double => ReadValues<double>(kind, data, ref at, rows),
                CellKind.Single => ReadValues<float>(kind, data, ref at, rows),
                CellKind.Decimal => ReadDecimals(data, ref at, rows),
                CellKind.DateTime => ReadDates(data, ref at, rows),
                CellKind.Boolean => ReadValues<bool>(kind, data, ref at, rows),
                _ => throw new InvalidDataException($"tipo de coluna desconhecido ({(byte)kind})"),
            };
        }

        // Requiring the cursor to end exactly at the input length rejects trailing bytes. Together
        // with slices throwing on short input, this means the layout must match exactly.
        if (at != data.Length)
        {
            throw new InvalidDataException("bytes sobrando no fim");
        }

        return new RowBlock(result, rows);
    }

    private static string?[] ReadStrings(ReadOnlySpan<byte> data, ref int at, int rows)
    {
        // Cada linha ocupa ao menos o byte do contador.
        if (rows > data.Length - at)
        {
            throw new InvalidDataException("número de linhas maior que o lote");
        }

        // Rows with marker 0 stay null, because the array starts filled with null.
        var result = new string?[rows];
        for (var row = 0; row < rows; row++)
        {
            var first = data[at];
            // A first byte below 0x80 is a complete one-byte marker, read in place and skipped by
            // hand below. Otherwise ReadVarint decodes from the same position and moves at past
            // all of its bytes.
            var marker = first < 0x80 ? first : ReadVarint(data, ref at);
            if (first < 0x80)
            {
                at += 1;
            }

            if (marker == 0)
            {
                continue;
            }

            // marker − 1 is the UTF-8 byte count. checked makes a marker above int.MaxValue + 1
            // throw instead of wrapping to a negative length.
            var length = checked((int)(marker - 1));
            // Slicing past the end throws on truncated text, which Read turns into
            // InvalidDataException.
            result[row] = Encoding.UTF8.GetString(data.Slice(at, length));
            at += length;
        }

        return result;
    }

    private static uint ReadVarint(ReadOnlySpan<byte> data, ref int at)
    {
        uint value = 0;
        for (var shift = 0; ; shift += 7)
        {
            // Shifts 0 through 28 are allowed, so at most five bytes; a sixth continuation byte is
            // rejected.
            if (shift > 28)
            {
                throw new InvalidDataException("tamanho de texto inválido");
            }

            var next = data[at++];
            // Example: the bytes 0xAC 0x02 give 0x2C | (2 << 7) = 300.
            value |= (next & 0x7Fu) << shift;
            if (next < 0x80)
            {
                return value;
            }
        }
    }

    private static ulong[]? ReadNulls(ReadOnlySpan<byte> data, ref int at, int rows)
    {
        // Any nonzero flag byte means a bitmap follows.
        var hasNulls = data[at++] != 0;
        if (!hasNulls)
        {
            return null;
        }

        var count = (rows + 63) >> 6;
        // ToArray copies the bitmap out of the input, so the column does not depend on the buffer
        // after Read returns.
        ulong[] result = MemoryMarshal.Cast<byte, ulong>(data.Slice(at, 8 * count)).ToArray();
        at += 8 * count;
        return result;
    }

    private static ValueColumn<T> ReadValues<T>(CellKind kind, ReadOnlySpan<byte> data, ref int at, int rows)
        where T : struct
    {
        var nulls = ReadNulls(data, ref at, rows);
        // checked turns a huge row count times element size into an overflow exception rather than
        // a wrapped slice length.
        var length = checked(Unsafe.SizeOf<T>() * rows);
        T[] values = MemoryMarshal.Cast<byte, T>(data.Slice(at, length)).ToArray();
        at += length;
        return new ValueColumn<T>(kind, values, nulls);
    }

    private static ValueColumn<decimal> ReadDecimals(ReadOnlySpan<byte> data, ref int at, int rows)
    {
        var nulls = ReadNulls(data, ref at, rows);
        // Each value is rebuilt from four ints, read back in the order GetBits wrote them in
        // Write.
        ReadOnlySpan<int> bits = MemoryMarshal.Cast<byte, int>(data.Slice(at, checked(16 * rows)));
        var values = new decimal[rows];
        for (var index = 0; index < rows; index++)
        {
            values[index] = new decimal(bits.Slice(4 * index, 4));
        }

        at += 16 * rows;
        return new ValueColumn<decimal>(CellKind.Decimal, values, nulls);
    }

    private static ValueColumn<DateTime> ReadDates(ReadOnlySpan<byte> data, ref int at, int rows)
    {
        var nulls = ReadNulls(data, ref at, rows);
        // Reads 8 bytes per row, matching the Int64 ToBinary slots written by Write.
        var span = data.Slice(at, checked(8 * rows));
        var values = new DateTime[rows];
        for (var index = 0; index < rows; index++)
        {
            values[index] = DateTime.FromBinary(BinaryPrimitives.ReadInt64LittleEndian(span[(8 * index)..]));
        }

        at += 8 * rows;
        return new ValueColumn<DateTime>(CellKind.DateTime, values, nulls);
    }
}
