/*
 * Builds SELECT, INSERT, UPDATE or DELETE templates for an object's columns, using CRLF breaks and
 * four-space indentation. INSERT and UPDATE fill each column with a literal from Placeholder and
 * note its display type in a trailing comment.
 */
using System.Collections.Generic;
using System.Linq;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

/// <summary>Monta scripts SELECT/INSERT/UPDATE/DELETE a partir de colunas de um objeto.</summary>
public static class ScriptBuilder
{
    public static string Build(string qualified, IReadOnlyList<ColumnInfo> cols, ScriptKind kind)
    {
        var colList = cols.Select(c => c.Name).ToList();
        switch (kind)
        {
            case ScriptKind.Select:
                return $"SELECT\r\n    {string.Join(",\r\n    ", colList)}\r\nFROM {qualified};\r\n";
            case ScriptKind.Insert:
                return $"INSERT INTO {qualified} (\r\n    {string.Join(",\r\n    ", colList)}\r\n)\r\nVALUES (\r\n    " +
                       string.Join(",\r\n    ", cols.Select(c => $"{Placeholder(c)}  /* {c.Name} {c.DisplayType} */")) + "\r\n);\r\n";
            // UPDATE and DELETE end in WHERE 1 = 0, so running the template unedited touches no
            // rows.
            case ScriptKind.Update:
                return $"UPDATE {qualified} SET\r\n    " +
                       string.Join(",\r\n    ", cols.Select(c => $"{c.Name} = {Placeholder(c)}  /* {c.DisplayType} */")) +
                       "\r\nWHERE /* condição */ 1 = 0;\r\n";
            case ScriptKind.Delete:
                return $"DELETE FROM {qualified}\r\nWHERE /* condição */ 1 = 0;\r\n";
        }
        return $"SELECT * FROM {qualified};\r\n";
    }

    public static string Placeholder(ColumnInfo c)
    {
        // Checks run in order on the lowercased type, so the first match wins: "nvarchar" gives
        // '', "datetime" gives NULL, "bigint" gives 0; no match or a null type gives NULL.
        var t = (c.TypeName ?? "").ToLowerInvariant();
        if (t.Contains("char") || t.Contains("text") || t.Contains("string")) return "''";
        if (t.Contains("date") || t.Contains("time")) return "NULL";
        if (t.Contains("int") || t.Contains("num") || t.Contains("dec") || t.Contains("float") ||
            t.Contains("double") || t.Contains("real") || t.Contains("money")) return "0";
        if (t.Contains("bit") || t.Contains("bool")) return "0";
        return "NULL";
    }
}
