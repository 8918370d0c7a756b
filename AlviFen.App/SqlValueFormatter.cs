using System.Globalization;

namespace AlviFen.App;

/// <summary>Texto de uma célula → literal SQL conforme o tipo da coluna.</summary>
public static class SqlValueFormatter
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Número sem aspas, data 'yyyy-MM-dd[ HH:mm:ss]', booleano, texto entre aspas (' dobrado); vazio em coluna não textual → NULL.</summary>
    public static string ToSqlLiteral(string value, string dbTypeName)
    {
        string t = (dbTypeName ?? "").Trim().ToLowerInvariant();
        string v = value.Trim();

        if (t is "bool" or "boolean" or "bit")
        {
            if (v.Length == 0) return "NULL";
            bool on = v is "1" or "t" or "y" or "s" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            return t == "bit" ? (on ? "1" : "0") : (on ? "TRUE" : "FALSE");
        }

        if (IsNumericType(t))
        {
            if (v.Length == 0) return "NULL";
            if (decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                || decimal.TryParse(v, NumberStyles.Float, PtBr, out d))
                return d.ToString(CultureInfo.InvariantCulture);
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                return f.ToString("R", CultureInfo.InvariantCulture);
            return Quote(value);
        }

        if (ResultGrid.IsDateTimeType(t))
        {
            if (v.Length == 0) return "NULL";
            if (!ResultGrid.TryDate(v, out var dt)) return Quote(value);
            bool hasDate = t.Contains("date") || t.Contains("timestamp");
            bool hasTime = t.Contains("time") && t != "date";
            string fraction = dt.Millisecond != 0 ? ".fff" : "";
            string format = hasDate && hasTime ? "yyyy-MM-dd HH:mm:ss" + fraction
                : hasDate ? "yyyy-MM-dd"
                : "HH:mm:ss" + fraction;
            if (hasDate && !hasTime && dt.TimeOfDay != TimeSpan.Zero) format = "yyyy-MM-dd HH:mm:ss";
            return "'" + dt.ToString(format, CultureInfo.InvariantCulture) + "'";
        }

        return Quote(value);
    }

    private static bool IsNumericType(string t)
        => t.Contains("int") && !t.Contains("interval") && !t.Contains("point")
           || t.StartsWith("numeric") || t.StartsWith("decimal") || t.StartsWith("number")
           || t.Contains("float") || t.Contains("double") || t == "real"
           || t.Contains("money") || t.Contains("serial");

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
