using System.Data.Odbc;
using System.Diagnostics;
using AlviFen.Core.Ipc;

namespace AlviFen.Worker;

/// <summary>
/// Conexão ODBC do worker com o SQL Anywhere. Cada método responde a um frame de pedido com o
/// frame de resposta; o catálogo vem das tabelas SYS (GetSchema não serve: nem todo driver o tem).
/// </summary>
internal sealed class OdbcSession : IDisposable
{
    /// <summary>Linhas por frame <c>row_batch</c>.</summary>
    private const int BatchSize = 500;

    /// <summary>Donos dos objetos de sistema do SQL Anywhere (ficam fora das listas).</summary>
    private const string NotSystem = "u.user_name NOT IN ('SYS', 'dbo', 'rs_systabgroup', 'SA_DEBUG', 'diagnostics')";

    private OdbcConnection? _conn;
    private OdbcCommand? _current;

    public IpcMessage Open(string connectionString)
    {
        try
        {
            _conn?.Dispose();
            _conn = new OdbcConnection(connectionString);
            _conn.Open();
            return new IpcMessage { Kind = "open_ok" };
        }
        catch (OdbcException ex)
        {
            return new IpcMessage { Kind = "open_error", Error = Message(ex), SqlState = SqlState(ex) };
        }
        catch (Exception ex)
        {
            return new IpcMessage { Kind = "open_error", Error = ex.Message };
        }
    }

    /// <summary>Executa o lote e transmite um resultado por instrução; <c>batch_end</c> por último.</summary>
    public async Task ExecuteAsync(Func<IpcMessage, Task> send, IpcMessage request)
    {
        var sw = Stopwatch.StartNew();
        // A MaxRows of zero or less means no row limit.
        int cap = request.MaxRows > 0 ? request.MaxRows : int.MaxValue;
        try
        {
            // A CommandTimeout of 0 means no time limit, so a long statement only stops when
            // CancelCurrent cancels it.
            using var cmd = new OdbcCommand(request.Sql, _conn) { CommandTimeout = 0 };
            // Kept so that CancelCurrent, called from the message loop while this runs on another
            // thread, can reach the running command.
            _current = cmd;
            using var reader = cmd.ExecuteReader();
            do
            {
                // A result with no columns is a statement without a result set. RecordsAffected is
                // -1 when the count is not known, so it is clamped to 0.
                if (reader.FieldCount == 0)
                {
                    await send(new IpcMessage { Kind = "non_query", AffectedRows = Math.Max(0, reader.RecordsAffected), ElapsedMs = sw.ElapsedMilliseconds });
                    // In a do-while, continue jumps to the NextResult() condition, so the
                    // remaining results are still processed.
                    continue;
                }

                var columns = new List<ColumnInfo>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                    columns.Add(new ColumnInfo { Name = reader.GetName(i), TypeName = reader.GetDataTypeName(i) });
                // The column list goes out before any row_batch of the same result, so the
                // receiver knows the shape first.
                await send(new IpcMessage { Kind = "result_meta", Columns = columns });

                var rows = new List<string[]>();
                long count = 0;
                bool truncated = false;
                while (reader.Read())
                {
                    // The limit is checked only after Read() returns one more row. With cap = 500,
                    // a result of 501 rows sets truncated, but one of exactly 500 does not. The
                    // rows left unread are skipped when NextResult moves on.
                    if (count >= cap) { truncated = true; break; }
                    var values = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                        values[i] = reader.IsDBNull(i) ? null! : reader.GetValue(i).ToString();
                    rows.Add(values);
                    count++;
                    if (rows.Count == BatchSize)
                    {
                        await send(new IpcMessage { Kind = "row_batch", Rows = rows });
                        // A new list instead of Clear(), because the list just sent now belongs to
                        // that message.
                        rows = new List<string[]>();
                    }
                }
                if (rows.Count > 0)
                    await send(new IpcMessage { Kind = "row_batch", Rows = rows });
                // RowCount counts only the rows sent, never more than cap.
                await send(new IpcMessage { Kind = "result_end", RowCount = count, Truncated = truncated, ElapsedMs = sw.ElapsedMilliseconds });
            } while (reader.NextResult());
        }
        catch (Exception e) when ((e as OdbcException ?? e.InnerException) is OdbcException ex)   // Mono embrulha o OdbcException
        {
            await send(new IpcMessage { Kind = "exec_error", Error = Message(ex), SqlState = SqlState(ex), ElapsedMs = sw.ElapsedMilliseconds });
        }
        catch (Exception ex)
        {
            await send(new IpcMessage { Kind = "exec_error", Error = ex.Message, ElapsedMs = sw.ElapsedMilliseconds });
        }
        finally
        {
            _current = null;
        }

        // Sent after both the success path and the error path, so every execute request ends with
        // batch_end.
        await send(new IpcMessage { Kind = "batch_end", ElapsedMs = sw.ElapsedMilliseconds });
    }

    public void CancelCurrent()
    {
        // Cancel can throw if the command has already finished or been disposed.
        try { _current?.Cancel(); } catch { /* a execução já terminou */ }
    }

    public IpcMessage ListObjects(string? kind)
    {
        // An unknown or null kind gives an empty list with no error.
        string? sql = kind switch
        {
            "tables" => "SELECT u.user_name, t.table_name FROM SYS.SYSTABLE t JOIN SYS.SYSUSERPERMS u ON u.user_id = t.creator " +
                        $"WHERE t.table_type = 'BASE' AND {NotSystem} ORDER BY t.table_name",
            "views" => "SELECT u.user_name, t.table_name FROM SYS.SYSTABLE t JOIN SYS.SYSUSERPERMS u ON u.user_id = t.creator " +
                       $"WHERE t.table_type = 'VIEW' AND {NotSystem} ORDER BY t.table_name",
            "procedures" => "SELECT u.user_name, p.proc_name FROM SYS.SYSPROCEDURE p JOIN SYS.SYSUSERPERMS u ON u.user_id = p.creator " +
                            $"WHERE LOWER(p.proc_defn) NOT LIKE 'create function%' AND {NotSystem} ORDER BY p.proc_name",
            "functions" => "SELECT u.user_name, p.proc_name FROM SYS.SYSPROCEDURE p JOIN SYS.SYSUSERPERMS u ON u.user_id = p.creator " +
                           $"WHERE LOWER(p.proc_defn) LIKE 'create function%' AND {NotSystem} ORDER BY p.proc_name",
            // Triggers sem nome são as ações referenciais que o servidor cria para as FKs.
            "triggers" => "SELECT u.user_name, tr.trigger_name FROM SYS.SYSTRIGGER tr JOIN SYS.SYSTABLE t ON t.table_id = tr.table_id " +
                          $"JOIN SYS.SYSUSERPERMS u ON u.user_id = t.creator WHERE tr.trigger_name IS NOT NULL AND {NotSystem} ORDER BY tr.trigger_name",
            _ => null
        };
        if (sql is null) return new IpcMessage { Kind = "object_list", Objects = new() };
        try
        {
            var list = Query(sql).Select(r => new DbObject { Schema = r[0] ?? "", Name = r[1] ?? "" }).ToList();
            return new IpcMessage { Kind = "object_list", Objects = list };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "object_list", Objects = new(), Error = Message(ex) }; }
    }

    public IpcMessage ListColumns(string? schema, string? table)
    {
        try
        {
            // The placeholders are bound by position: the table first, then the owner when
            // OwnerFilter adds it. Query drops null or empty arguments, and OwnerFilter leaves out
            // its "?" under the same condition, so the two counts stay in step.
            var sql = "SELECT c.column_name, d.domain_name, c.width, c.scale, c.nulls, c.pkey, " +
                      "(SELECT COUNT(*) FROM SYS.SYSFKCOL fk WHERE fk.foreign_table_id = c.table_id AND fk.foreign_column_id = c.column_id), " +
                      "(SELECT COUNT(*) FROM SYS.SYSIXCOL ix WHERE ix.table_id = c.table_id AND ix.column_id = c.column_id) " +
                      "FROM SYS.SYSCOLUMN c JOIN SYS.SYSTABLE t ON t.table_id = c.table_id " +
                      "JOIN SYS.SYSUSERPERMS u ON u.user_id = t.creator JOIN SYS.SYSDOMAIN d ON d.domain_id = c.domain_id " +
                      "WHERE t.table_name = ?" + OwnerFilter(schema) + " ORDER BY c.column_id";
            // Size and Precision both come from the width column. Any matching row in SYSFKCOL or
            // SYSIXCOL marks the column as foreign key or indexed.
            var cols = Query(sql, table, schema).Select(r => new ColumnInfo
            {
                Name = r[0] ?? "",
                TypeName = r[1],
                Size = ToInt(r[2]),
                Precision = ToInt(r[2]),
                Scale = ToInt(r[3]),
                Nullable = r[4] == "Y",
                IsPrimaryKey = r[5] == "Y",
                IsForeignKey = ToInt(r[6]) > 0,
                IsIndexed = ToInt(r[7]) > 0
            }).ToList();
            return new IpcMessage { Kind = "column_list", Columns = cols };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "column_list", Error = Message(ex) }; }
    }

    public IpcMessage GetDefinition(string? kind, string? schema, string? name)
    {
        string? sql = kind switch
        {
            "views" => "SELECT t.view_def FROM SYS.SYSTABLE t JOIN SYS.SYSUSERPERMS u ON u.user_id = t.creator " +
                       "WHERE t.table_type = 'VIEW' AND t.table_name = ?",
            "procedures" or "functions" => "SELECT p.proc_defn FROM SYS.SYSPROCEDURE p JOIN SYS.SYSUSERPERMS u ON u.user_id = p.creator " +
                                           "WHERE p.proc_name = ?",
            "triggers" => "SELECT tr.trigger_defn FROM SYS.SYSTRIGGER tr JOIN SYS.SYSTABLE t ON t.table_id = tr.table_id " +
                          "JOIN SYS.SYSUSERPERMS u ON u.user_id = t.creator WHERE tr.trigger_name = ?",
            _ => null
        };
        // Anything not listed above, tables included, gets this error instead of a query.
        if (sql is null) return new IpcMessage { Kind = "definition_result", Error = "DDL de tabela não disponível no SQL Anywhere." };
        try
        {
            // When no owner is given, objects with the same name under several owners can all
            // match, and only the first row is used.
            var ddl = Query(sql + OwnerFilter(schema), name, schema).Select(r => r[0]).FirstOrDefault();
            return ddl is not null
                ? new IpcMessage { Kind = "definition_result", Definition = ddl }
                : new IpcMessage { Kind = "definition_result", Error = "Definição não encontrada." };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "definition_result", Error = Message(ex) }; }
    }

    /// <summary>Colunas de mesmo nome nas duas tabelas: cada linha é <c>[colunaA, colunaB]</c>.</summary>
    public IpcMessage GetJoinKeys(string? tableA, string? tableB)
    {
        try
        {
            const string sql = "SELECT ca.column_name FROM SYS.SYSCOLUMN ca JOIN SYS.SYSTABLE ta ON ta.table_id = ca.table_id " +
                               "JOIN SYS.SYSCOLUMN cb ON cb.column_name = ca.column_name JOIN SYS.SYSTABLE tb ON tb.table_id = cb.table_id " +
                               "WHERE ta.table_name = ? AND tb.table_name = ? ORDER BY ca.column_id";
            // The join pairs columns by name, so both entries of each pair hold the same name.
            var rows = Query(sql, tableA, tableB).Select(r => new[] { r[0]!, r[0]! }).ToList();
            return new IpcMessage { Kind = "join_keys_result", Rows = rows };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "join_keys_result", Error = Message(ex) }; }
    }

    public void Dispose()
    {
        try { _conn?.Dispose(); } catch { /* ok */ }
        _conn = null;
    }

    /// <summary>
    /// This must return no placeholder exactly when Query drops the schema argument. Otherwise the
    /// placeholder count and the parameter count differ.
    /// </summary>
    private static string OwnerFilter(string? schema) => string.IsNullOrEmpty(schema) ? "" : " AND u.user_name = ?";

    /// <summary>Roda uma consulta de catálogo com parâmetros posicionais (<c>?</c>); os nulos/vazios não entram.</summary>
    private List<string?[]> Query(string sql, params string?[] args)
    {
        using var cmd = new OdbcCommand(sql, _conn);
        foreach (var arg in args.Where(a => !string.IsNullOrEmpty(a)))
            cmd.Parameters.AddWithValue("p" + cmd.Parameters.Count, arg);
        using var r = cmd.ExecuteReader();
        var rows = new List<string?[]>();
        while (r.Read())
        {
            var row = new string?[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++)
                row[i] = r.IsDBNull(i) ? null : r.GetValue(i).ToString();
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Null or unparsable text gives 0.
    /// </summary>
    private static int ToInt(string? value) => int.TryParse(value, out int n) ? n : 0;

    private static string Message(Exception ex) =>
        ex is OdbcException odbc && odbc.Errors.Count > 0 ? odbc.Errors[0].Message : ex.Message;

    private static string? SqlState(OdbcException ex) => ex.Errors.Count > 0 ? ex.Errors[0].SQLState : null;
}
