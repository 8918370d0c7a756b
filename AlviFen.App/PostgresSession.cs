/*
 * Wraps one open Npgsql connection as a database session that runs arbitrary SQL and browses the
 * PostgreSQL catalog. The static helpers build the connection string and list databases on a
 * short-lived connection. OpenAsync opens the long-lived connection that the instance then owns.
 * Each instance method that queries waits on a one-slot semaphore before using the connection, so
 * these calls run one at a time, and each releases the slot in finally. Failures come back as
 * outcomes or messages carrying Error text, except a cancelled wait on the gate. CancelAsync skips
 * the gate and cancels the command that ExecuteAsync has stored.
 */
using System.Data.Common;
using System.Diagnostics;
using Npgsql;
using AlviFen.Core.Ipc;

namespace AlviFen.App;

/// <summary>
/// IDbSession para PostgreSQL — conexão intra-processo via
/// NpgsqlConnection. Introspecção via information_schema + pg_*.
/// </summary>
public sealed class PostgresSession : IDbSession
{
    /// <summary>
    /// Shared by every instance query; _gate ensures only one command uses it at a time.
    /// </summary>
    private readonly NpgsqlConnection _conn;
    /// <summary>
    /// The command ExecuteAsync is running, kept so CancelAsync can reach it from another caller;
    /// null when nothing runs.
    /// </summary>
    private NpgsqlCommand? _current;
    /// <summary>
    /// Starts with one free slot and can never hold more than one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public SqlDialect Dialect => SqlDialect.Postgres;
    public string ServerVersion => _conn.PostgreSqlVersion.ToString();
    private PostgresSession(NpgsqlConnection conn) => _conn = conn;

    /// <summary>
    /// A null password becomes "" and an empty database name falls back to "postgres". Timeout is 8
    /// seconds for connecting, and CommandTimeout 0 means commands never time out.
    /// </summary>
    private static string ConnString(string host, int port, string user, string password, string database)
    {
        var b = new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Username = user, Password = password ?? "",
            Database = string.IsNullOrEmpty(database) ? "postgres" : database,
            Timeout = 8, CommandTimeout = 0
        };
        return b.ConnectionString;
    }

    /// <summary>Lista os bancos disponíveis (tela de conexão).</summary>
    public static async Task<List<string>> ListDatabasesAsync(string host, int port, string user, string password, string defaultDb, CancellationToken ct = default)
    {
        var list = new List<string>();
        // Uses its own connection, disposed on return, so databases can be listed before any
        // session exists; the query leaves out template databases and databases that refuse
        // connections.
        await using var conn = new NpgsqlConnection(ConnString(host, port, user, password, defaultDb));
        await conn.OpenAsync(ct);
        using var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE datistemplate = false AND datallowconn ORDER BY datname", conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    public static async Task<PostgresSession> OpenAsync(string host, int port, string user, string password, string database, CancellationToken ct = default)
    {
        var conn = new NpgsqlConnection(ConnString(host, port, user, password, database));
        // If opening fails, the connection is disposed before rethrowing so it does not leak; on
        // success the session takes ownership of it.
        try { await conn.OpenAsync(ct); }
        catch { conn.Dispose(); throw; }
        return new PostgresSession(conn);
    }

    /// <summary>
    /// Runs a batch and returns one outcome per result set. With maxRows 0 or less there is no cap.
    /// ElapsedMs is measured from the start of the call, so it grows across the batch's outcomes.
    /// </summary>
    public async Task<List<QueryOutcome>> ExecuteAsync(string sql, int maxRows, CancellationToken ct = default)
    {
        var outcomes = new List<QueryOutcome>();
        // Awaited outside the try: a cancelled wait must not reach finally, which would release a
        // slot that was never taken.
        await _gate.WaitAsync(ct);
        var sw = Stopwatch.StartNew();
        NpgsqlCommand? cmd = null;
        // Any failure appends a single Error outcome after the outcomes already gathered.
        // Cancellation is reported with SQLSTATE 57014, PostgreSQL's query_canceled code.
        try
        {
            cmd = new NpgsqlCommand(sql, _conn) { CommandTimeout = 0 };
            // Published before execution so CancelAsync can interrupt this command while it runs.
            _current = cmd;
            int cap = maxRows > 0 ? maxRows : int.MaxValue;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            do
            {
                // Zero fields means the statement returned no columns, as with INSERT or DDL.
                // RecordsAffected can be -1, so it is clamped to 0.
                if (reader.FieldCount == 0)
                {
                    outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.NonQuery, AffectedRows = Math.Max(0, reader.RecordsAffected), ElapsedMs = sw.ElapsedMilliseconds });
                    // In a do-while, continue jumps to the NextResultAsync condition, moving on to
                    // the next result set.
                    continue;
                }
                var schema = reader.GetColumnSchema();
                var cols = new List<ColumnInfo>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++) cols.Add(ReaderColumn(reader, schema, i));
                var rows = new List<string[]>();
                long n = 0; bool trunc = false;
                while (await reader.ReadAsync(ct))
                {
                    // The cap is checked after a row is fetched but before it is stored. With
                    // maxRows 100 and 150 rows, row 101 is read, Truncated is set, and RowCount
                    // stays 100; NextResultAsync then skips the unread rows.
                    if (n >= cap) { trunc = true; break; }
                    var vals = new string[reader.FieldCount];
                    // Each value becomes a string through ToString, and database nulls stay null.
                    for (int i = 0; i < reader.FieldCount; i++) vals[i] = reader.IsDBNull(i) ? null : reader.GetValue(i)?.ToString();
                    rows.Add(vals);
                    n++;
                }
                outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Rows, Columns = cols, Rows = rows, RowCount = n, Truncated = trunc, ElapsedMs = sw.ElapsedMilliseconds });
            } while (await reader.NextResultAsync(ct));
        }
        catch (OperationCanceledException) { outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Error, Error = "Consulta cancelada.", SqlState = "57014", ElapsedMs = sw.ElapsedMilliseconds }); }
        catch (PostgresException pex) { outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Error, Error = pex.MessageText, SqlState = pex.SqlState, ElapsedMs = sw.ElapsedMilliseconds }); }
        catch (Exception ex) { outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Error, Error = ex.Message, ElapsedMs = sw.ElapsedMilliseconds }); }
        finally { _current = null; cmd?.Dispose(); _gate.Release(); }
        return outcomes;
    }

    /// <summary>
    /// Does not take the gate, because a running ExecuteAsync holds it. Errors from Cancel are
    /// swallowed, and when no command is running it does nothing.
    /// </summary>
    public Task CancelAsync(CancellationToken ct = default)
    {
        try { _current?.Cancel(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Supported kinds are tables (including partitioned), views (including materialized),
    /// procedures, functions and non-internal triggers. Each query leaves out pg_catalog,
    /// information_schema and schemas starting with a literal "pg_", then sorts by object name, not
    /// by schema.
    /// </summary>
    public async Task<IpcMessage> ListObjectsAsync(string kind, CancellationToken ct = default)
    {
        string sql = kind switch
        {
            "tables" => "SELECT n.nspname, c.relname FROM pg_class c JOIN pg_namespace n ON c.relnamespace=n.oid WHERE c.relkind IN ('r','p') AND n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg\\_%' ORDER BY c.relname",
            "views" => "SELECT n.nspname, c.relname FROM pg_class c JOIN pg_namespace n ON c.relnamespace=n.oid WHERE c.relkind IN ('v','m') AND n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg\\_%' ORDER BY c.relname",
            "procedures" => "SELECT n.nspname, p.proname FROM pg_proc p JOIN pg_namespace n ON p.pronamespace=n.oid WHERE p.prokind='p' AND n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg\\_%' ORDER BY p.proname",
            "functions" => "SELECT n.nspname, p.proname FROM pg_proc p JOIN pg_namespace n ON p.pronamespace=n.oid WHERE p.prokind='f' AND n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg\\_%' ORDER BY p.proname",
            "triggers" => "SELECT n.nspname, t.tgname FROM pg_trigger t JOIN pg_class c ON t.tgrelid=c.oid JOIN pg_namespace n ON c.relnamespace=n.oid WHERE NOT t.tgisinternal AND n.nspname NOT IN ('pg_catalog','information_schema') AND n.nspname NOT LIKE 'pg\\_%' ORDER BY t.tgname",
            _ => null
        };
        // An unknown kind returns an empty list without touching the gate or the connection.
        if (sql == null) return new IpcMessage { Kind = "object_list", Objects = new() };
        await _gate.WaitAsync(ct);
        try
        {
            using var cmd = new NpgsqlCommand(sql, _conn);
            var list = new List<DbObject>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) list.Add(new DbObject { Schema = r.GetString(0), Name = r.GetString(1) });
            return new IpcMessage { Kind = "object_list", Objects = list };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "object_list", Objects = new(), Error = ex.Message }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the table's columns in ordinal order. The key and index flags come from EXISTS
    /// subqueries, and is_indexed ignores primary-key indexes.
    /// </summary>
    public async Task<IpcMessage> ListColumnsAsync(string schema, string table, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            string sql = "SELECT c.column_name, c.data_type, c.character_maximum_length, c.numeric_precision, c.numeric_scale, c.is_nullable, " +
                "       EXISTS (SELECT 1 FROM information_schema.key_column_usage k JOIN information_schema.table_constraints tc ON tc.constraint_schema=k.constraint_schema AND tc.constraint_name=k.constraint_name AND tc.constraint_type='PRIMARY KEY' WHERE k.table_schema=c.table_schema AND k.table_name=c.table_name AND k.column_name=c.column_name) AS is_pk, " +
                "       EXISTS (SELECT 1 FROM information_schema.key_column_usage k JOIN information_schema.table_constraints tc ON tc.constraint_schema=k.constraint_schema AND tc.constraint_name=k.constraint_name AND tc.constraint_type='FOREIGN KEY' WHERE k.table_schema=c.table_schema AND k.table_name=c.table_name AND k.column_name=c.column_name) AS is_fk, " +
                "       EXISTS (SELECT 1 FROM pg_index i JOIN pg_class t ON t.oid=i.indrelid JOIN pg_namespace n ON n.oid=t.relnamespace JOIN pg_attribute a ON a.attrelid=t.oid AND a.attnum=ANY(i.indkey) WHERE n.nspname=c.table_schema AND t.relname=c.table_name AND a.attname=c.column_name AND NOT i.indisprimary) AS is_indexed " +
                "FROM information_schema.columns c " +
                "WHERE c.table_schema=@s AND c.table_name=@t " +
                "ORDER BY c.ordinal_position";
            using var cmd = new NpgsqlCommand(sql, _conn);
            // An empty schema defaults to "public". Names are passed as parameters, not spliced
            // into the SQL text.
            cmd.Parameters.AddWithValue("@s", string.IsNullOrEmpty(schema) ? "public" : schema);
            cmd.Parameters.AddWithValue("@t", table);
            var cols = new List<ColumnInfo>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Null length, precision or scale becomes 0, and Nullable is true only when
                // is_nullable reads "YES".
                cols.Add(new ColumnInfo
                {
                    Name = r.GetString(0), TypeName = r.GetString(1),
                    Size = r.IsDBNull(2) ? 0 : r.GetInt32(2), Precision = r.IsDBNull(3) ? 0 : r.GetInt32(3), Scale = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                    Nullable = !r.IsDBNull(5) && r.GetString(5).Equals("YES", StringComparison.OrdinalIgnoreCase),
                    IsPrimaryKey = !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)),
                    IsForeignKey = !r.IsDBNull(7) && Convert.ToBoolean(r.GetValue(7)),
                    IsIndexed = !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8))
                });
            }
            return new IpcMessage { Kind = "column_list", Columns = cols };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "column_list", Error = ex.Message }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds DDL for procedures, functions, views and triggers. Any other kind, tables included,
    /// returns an error without querying. Overloaded routine names match several rows, and LIMIT 1
    /// returns only one of them.
    /// </summary>
    public async Task<IpcMessage> GetDefinitionAsync(string kind, string schema, string name, CancellationToken ct = default)
    {
        string s = string.IsNullOrEmpty(schema) ? "public" : schema;
        string sql = kind switch
        {
            "procedures" or "functions" => "SELECT pg_get_functiondef(p.oid) FROM pg_proc p JOIN pg_namespace n ON p.pronamespace=n.oid WHERE n.nspname=@s AND p.proname=@n LIMIT 1",
            "views" => "SELECT 'CREATE OR REPLACE VIEW ' || quote_ident(@s) || '.' || quote_ident(@n) || E' AS\\n' || pg_get_viewdef((quote_ident(@s)||'.'||quote_ident(@n))::regclass, true)",
            "triggers" => "SELECT pg_get_triggerdef(t.oid) FROM pg_trigger t JOIN pg_class c ON t.tgrelid=c.oid JOIN pg_namespace n ON c.relnamespace=n.oid WHERE n.nspname=@s AND t.tgname=@n LIMIT 1",
            _ => ""
        };
        if (sql.Length == 0) return new IpcMessage { Kind = "definition_result", Error = "DDL de tabela não disponível no PostgreSQL." };
        await _gate.WaitAsync(ct);
        try
        {
            using var cmd = new NpgsqlCommand(sql, _conn);
            cmd.Parameters.AddWithValue("@s", s); cmd.Parameters.AddWithValue("@n", name);
            // ExecuteScalarAsync gives null with no rows and DBNull for a null value; neither is a
            // string, so both become "Definição não encontrada."
            return await cmd.ExecuteScalarAsync(ct) is string ddl
                ? new IpcMessage { Kind = "definition_result", Definition = ddl }
                : new IpcMessage { Kind = "definition_result", Error = "Definição não encontrada." };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "definition_result", Error = ex.Message }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Proposes join keys as columns with the same name in both tables, each returned as the pair
    /// {name, name}. Tables are matched by name in any non-system schema, so a name found in
    /// several schemas can repeat a column.
    /// </summary>
    public async Task<IpcMessage> GetJoinKeysAsync(string tableA, string tableB, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            string sql = "SELECT a.column_name FROM information_schema.columns a " +
                "JOIN information_schema.columns b ON a.column_name=b.column_name " +
                "WHERE a.table_name=@a AND b.table_name=@b AND a.table_schema NOT IN ('pg_catalog','information_schema') " +
                "ORDER BY a.ordinal_position";
            using var cmd = new NpgsqlCommand(sql, _conn);
            cmd.Parameters.AddWithValue("@a", tableA); cmd.Parameters.AddWithValue("@b", tableB);
            var rows = new List<string[]>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) { string col = r.GetString(0); rows.Add(new[] { col, col }); }
            return new IpcMessage { Kind = "join_keys_result", Rows = rows };
        }
        catch (Exception ex) { return new IpcMessage { Kind = "join_keys_result", Error = ex.Message }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns "" when the data type name cannot be resolved, rather than failing the whole result.
    /// </summary>
    private static string SafeType(NpgsqlDataReader r, int i) { try { return r.GetDataTypeName(i); } catch { return ""; } }

    private static ColumnInfo ReaderColumn(NpgsqlDataReader reader, IReadOnlyList<DbColumn> schema, int i)
    {
        // An index outside the schema list gives null metadata, leaving size, precision and scale
        // at 0.
        var sc = i >= 0 && i < schema.Count ? schema[i] : null;
        return new ColumnInfo
        {
            Name = reader.GetName(i), TypeName = SafeType(reader, i),
            Size = ToInt(sc?.ColumnSize), Precision = ToInt(sc?.NumericPrecision), Scale = ToInt(sc?.NumericScale)
        };
    }
    /// <summary>
    /// Null, zero or negative becomes 0; for example, a ColumnSize of -1 gives 0.
    /// </summary>
    private static int ToInt(int? value) => value.HasValue && value.Value > 0 ? value.Value : 0;

    /// <summary>
    /// Errors while closing the connection are swallowed so disposal never throws.
    /// </summary>
    public async ValueTask DisposeAsync() { try { await _conn.DisposeAsync(); } catch { } }
}
