using System.Text;

namespace AlviFen.Core.Editing;

/// <summary>
/// Corrige "mojibake": texto UTF-8 que foi lido como Latin-1/Windows-1252
/// (ex.: "aÃ§Ã£o" → "ação", "â€”" → "—"). Só troca sequências que formam UTF-8
/// válido; o resto (inclusive acentos corretos) fica como está.
/// </summary>
public static class TextEncodingRepair
{
    // Bytes 0x80..0x9F como o Windows-1252 os mostra (os indefinidos ficam com o próprio código).
    private const string Cp1252High =
        "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F" +
        "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";

    /// <summary>
    /// Throws on invalid bytes instead of inserting U+FFFD, so Decode can reject a candidate
    /// sequence by catching.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Devolve o texto corrigido, ou a mesma instância quando não há o que corrigir.</summary>
    public static string RepairMojibake(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        StringBuilder? sb = null;
        for (int i = 0; i < text.Length; i++)
        {
            int lead = ToByte(text[i]);
            // Only UTF-8 lead bytes start a sequence: C2–DF gives 2 bytes, E0–EF 3, F0–F4 4. For
            // example "Ã§" is C3 A7 → "ç".
            int len = lead >= 0xC2 && lead <= 0xDF ? 2 : lead >= 0xE0 && lead <= 0xEF ? 3 : lead >= 0xF0 && lead <= 0xF4 ? 4 : 0;
            string? decoded = len > 0 && i + len <= text.Length ? Decode(text, i, len) : null;
            if (decoded is null) { sb?.Append(text[i]); continue; }
            // The builder is created only at the first repair and starts with the untouched
            // prefix. Without a repair, the original instance is returned.
            sb ??= new StringBuilder(text.Length).Append(text, 0, i);
            sb.Append(decoded);
            i += len - 1;
        }
        return sb?.ToString() ?? text;
    }

    private static string? Decode(string text, int start, int len)
    {
        var bytes = new byte[len];
        for (int k = 0; k < len; k++)
        {
            int b = ToByte(text[start + k]);
            // Every byte after the lead must be a continuation byte (10xxxxxx). A character with
            // no Latin-1/1252 byte also rejects the sequence.
            if (b < 0 || (k > 0 && (b & 0xC0) != 0x80)) return null;
            bytes[k] = (byte)b;
        }
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>O byte que o caractere representa em Latin-1/Windows-1252, ou -1.</summary>
    private static int ToByte(char c)
    {
        // Code points up to 0xFF are their own byte, including C1 controls such as U+0081 that
        // stand for undefined 1252 bytes.
        if (c <= 0xFF) return c;
        int i = Cp1252High.IndexOf(c);
        return i < 0 ? -1 : 0x80 + i;
    }
}
