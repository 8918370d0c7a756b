/*
 * Wraps one open MySQL connection and runs ad hoc SQL, object listings, column metadata, object
 * definitions and shared-column lookups over it. The static OpenAsync opens the connection before
 * the private constructor runs, while ListDatabasesAsync uses its own short-lived connection.
 * Every instance method that touches the connection first waits on a single-permit semaphore, so
 * these calls run one at a time. CancelAsync skips that semaphore and cancels whatever command
 * ExecuteAsync has stored in _current. Errors raised after a call holds the semaphore are returned
 * as error outcomes or messages rather than thrown.
 */
using System.Data.Common;
using System.Diagnostics;
using AlviFen.Core.Ipc;
using MySqlConnector;

namespace AlviFen.App;

/// <summary>
/// MySQL session over MySqlConnector.
/// </summary>
public sealed class MySqlSession : IDbSession, IAsyncDisposable
{
    /// <summary>
    /// The single connection owned by this session, opened before construction and disposed in
    /// DisposeAsync.
    /// </summary>
    private readonly MySqlConnection _conn;
    /// <summary>
    /// One permit, so at most one command uses _conn at any moment.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Default schema for listings and for callers that pass an empty schema.
    /// </summary>
    private readonly string _database;
    /// <summary>
    /// The command ExecuteAsync is running, read by CancelAsync without the gate; null whenever no
    /// ExecuteAsync is in flight.
    /// </summary>
    private MySqlCommand? _current;

    private MySqlSession(MySqlConnection conn, string database)
    {
        _conn = conn;
        _database = database;
    }

    public SqlDialect Dialect => SqlDialect.MySql;

    public string ServerVersion => _conn.ServerVersion;

    /// <summary>
    /// A null password or database becomes an empty string, which is how ListDatabasesAsync
    /// connects without a default schema; DefaultCommandTimeout 0 lets commands run without a time
    /// limit.
    /// </summary>
    private static string ConnString(string host, int port, string user, string password, string? database)
    {
        var b = new MySqlConnectionStringBuilder
        {
            Server = host, Port = (uint)port, UserID = user, Password = password ?? "",
            Database = database ?? "", ConnectionTimeout = 8, DefaultCommandTimeout = 0
        };
        return b.ConnectionString;
    }

    /// <summary>
    /// Uses its own connection rather than a session's, so it needs no gate and can run before any
    /// session exists; the connection is disposed on return.
    /// </summary>
    public static async Task<List<string>> ListDatabasesAsync(string host, int port, string user, string password, CancellationToken ct = default)
    {
        var list = new List<string>();
        await using var conn = new MySqlConnection(ConnString(host, port, user, password, null));
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand("SHOW DATABASES", conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    public static async Task<MySqlSession> OpenAsync(string host, int port, string user, string password, string database, CancellationToken ct = default)
    {
        var conn = new MySqlConnection(ConnString(host, port, user, password, database));
        // A failed or cancelled open disposes the connection before rethrowing, so callers never
        // receive an unopened one.
        try { await conn.OpenAsync(ct); }
        catch { conn.Dispose(); throw; }
        return new MySqlSession(conn, database);
    }

    /// <summary>
    /// Runs sql, which may hold several statements, and yields one outcome per result set; maxRows
    /// of zero or less means no row cap.
    /// </summary>
    public async Task<List<QueryOutcome>> ExecuteAsync(string sql, int maxRows, CancellationToken ct = default)
    {
        var outcomes = new List<QueryOutcome>();
        // The wait sits outside the try, so cancellation while waiting throws instead of becoming
        // an error outcome, and the finally never releases a permit it did not take.
        await _gate.WaitAsync(ct);
        // Started after the gate is acquired, so ElapsedMs excludes waiting; each outcome records
        // time since this start, not per result set.
        var sw = Stopwatch.StartNew();
        MySqlCommand? cmd = null;
        try
        {
            cmd = new MySqlCommand(sql, _conn) { CommandTimeout = 0 };
            // Published so CancelAsync can reach the running command.
            _current = cmd;
            var cap = maxRows > 0 ? maxRows : int.MaxValue;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            do
            {
                // No columns means a statement such as an UPDATE; RecordsAffected can be -1, which
                // is clamped to 0.
                if (reader.FieldCount == 0)
                {
                    var affected = Math.Max(0, reader.RecordsAffected);
                    outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.NonQuery, AffectedRows = affected, ElapsedMs = sw.ElapsedMilliseconds });
                    // In a do-while, continue jumps to the NextResultAsync condition, so later
                    // result sets are still read.
                    continue;
                }
                var schema = reader.GetColumnSchema();
                var cols = new List<ColumnInfo>(reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++) cols.Add(ReaderColumn(reader, schema, i));
                var rows = new List<string?[]>();
                long total = 0;
                var truncated = false;
                while (await reader.ReadAsync(ct))
                {
                    // The cap is tested after a successful read, so truncated is set only when an
                    // extra row exists. With cap 2 and three rows, two are kept and the third read
                    // sets truncated; with exactly two rows it stays false.
                    if (total >= cap) { truncated = true; break; }
                    var rec = new string?[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                        rec[i] = reader.IsDBNull(i) ? null : reader.GetValue(i)?.ToString();
                    rows.Add(rec);
                    total++;
                }
                outcomes.Add(new QueryOutcome
                {
                    Kind = QueryOutcome.ResultKind.Rows, Columns = cols, Rows = rows,
                    RowCount = total, Truncated = truncated, ElapsedMs = sw.ElapsedMilliseconds
                });
            } while (await reader.NextResultAsync(ct));
        }
        catch (OperationCanceledException)
        {
            // Outcomes already collected for earlier result sets are kept, and the error is
            // appended after them.
            outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Error, Error = "Consulta cancelada.", SqlState = "HY008", ElapsedMs = sw.ElapsedMilliseconds });
        }
        catch (MySqlException ex)
        {
            outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Error, Error = ex.Message, SqlState = ex.SqlState, ElapsedMs = sw.ElapsedMilliseconds });
        }
        catch (Exception ex)
        {
            outcomes.Add(new QueryOutcome { Kind = QueryOutcome.ResultKind.Error, Error = ex.Message, ElapsedMs = sw.ElapsedMilliseconds });
        }
        finally
        {
            // _current is cleared before the command is disposed and the gate released, so a later
            // CancelAsync finds nothing to cancel.
            _current = null;
            cmd?.Dispose();
            _gate.Release();
        }
        return outcomes;
    }

    /// <summary>
    /// Does not wait on the gate, since a running ExecuteAsync holds it; does nothing when no
    /// ExecuteAsync is running, and any exception from Cancel is dropped.
    /// </summary>
    public Task CancelAsync(CancellationToken ct = default)
    {
        try { _current?.Cancel(); } catch { }
        return Task.CompletedTask;
    }

    public async Task<IpcMessage> ListObjectsAsync(string kind, CancellationToken ct = default)
    {
        // SHOW statements take identifiers, not parameters, so the database name is
        // backtick-quoted; the STATUS queries filter through @db instead.
        var q = Q(_database);
        string sql; int nameCol; string? typeFilter = null;
        switch (kind)
        {
            // Tables and views share one statement; column 1 holds the table type, which
            // typeFilter matches.
            case "tables": sql = $"SHOW FULL TABLES FROM {q}"; nameCol = 0; typeFilter = "BASE TABLE"; break;
            case "views": sql = $"SHOW FULL TABLES FROM {q}"; nameCol = 0; typeFilter = "VIEW"; break;
            // Column 0 of the STATUS output is the database, so the name is read from column 1.
            case "procedures": sql = "SHOW PROCEDURE STATUS WHERE Db = @db"; nameCol = 1; break;
            case "functions": sql = "SHOW FUNCTION STATUS WHERE Db = @db"; nameCol = 1; break;
            case "triggers": sql = $"SHOW TRIGGERS FROM {q}"; nameCol = 0; break;
            // Unknown kinds return an empty list without taking the gate or touching the
            // connection.
            default: return new IpcMessage { Kind = IpcMessage.KindObjectList, Objects = new List<DbObject>() };
        }
        await _gate.WaitAsync(ct);
        try
        {
            var list = new List<DbObject>();
            await using var cmd = new MySqlCommand(sql, _conn);
            // Added even when the statement has no @db placeholder.
            cmd.Parameters.AddWithValue("@db", _database);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (typeFilter != null)
                {
                    var t = r.IsDBNull(1) ? "" : r.GetString(1);
                    if (!t.Equals(typeFilter, StringComparison.OrdinalIgnoreCase)) continue;
                }
                list.Add(new DbObject { Schema = _database, Name = r.GetString(nameCol) });
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return new IpcMessage { Kind = IpcMessage.KindObjectList, Objects = list };
        }
        catch (Exception ex)
        {
            // On error Objects is still an empty list, with Error set.
            return new IpcMessage { Kind = IpcMessage.KindObjectList, Objects = new List<DbObject>(), Error = ex.Message };
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An empty schema falls back to the session database; rows come back in ordinal column order.
    /// </summary>
    public async Task<IpcMessage> ListColumnsAsync(string schema, string table, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // is_fk is true when any key_column_usage row for the column references a table;
            // is_indexed is true for any index other than PRIMARY.
            const string sql = @"SELECT c.column_name, c.data_type, c.character_maximum_length, c.numeric_precision, c.numeric_scale,
       c.is_nullable,
       c.column_key = 'PRI' AS is_pk,
       EXISTS (SELECT 1 FROM information_schema.key_column_usage k WHERE k.table_schema=c.table_schema AND k.table_name=c.table_name AND k.column_name=c.column_name AND k.referenced_table_name IS NOT NULL) AS is_fk,
       EXISTS (SELECT 1 FROM information_schema.statistics s WHERE s.table_schema=c.table_schema AND s.table_name=c.table_name AND s.column_name=c.column_name AND s.index_name <> 'PRIMARY') AS is_indexed
FROM information_schema.columns c
WHERE c.table_schema=@db AND c.table_name=@t
ORDER BY c.ordinal_position";
            await using var cmd = new MySqlCommand(sql, _conn);
            cmd.Parameters.AddWithValue("@db", string.IsNullOrEmpty(schema) ? _database : schema);
            cmd.Parameters.AddWithValue("@t", table);
            var cols = new List<ColumnInfo>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                cols.Add(new ColumnInfo
                {
                    Name = r.GetString(0), TypeName = r.GetString(1),
                    Size = r.IsDBNull(2) ? 0 : (int)Math.Min(int.MaxValue, r.GetInt64(2)),
                    Precision = r.IsDBNull(3) ? 0 : (int)Math.Min(int.MaxValue, r.GetInt64(3)),
                    Scale = r.IsDBNull(4) ? 0 : (int)Math.Min(int.MaxValue, r.GetInt64(4)),
                    Nullable = !r.IsDBNull(5) && r.GetString(5).Equals("YES", StringComparison.OrdinalIgnoreCase),
                    IsPrimaryKey = !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)),
                    IsForeignKey = !r.IsDBNull(7) && Convert.ToBoolean(r.GetValue(7)),
                    IsIndexed = !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8))
                });
            }
            return new IpcMessage { Kind = IpcMessage.KindColumnList, Columns = cols };
        }
        catch (Exception ex)
        {
            // Unlike ListObjectsAsync, the error reply leaves Columns unset.
            return new IpcMessage { Kind = IpcMessage.KindColumnList, Error = ex.Message };
        }
        finally { _gate.Release(); }
    }

    public async Task<IpcMessage> GetDefinitionAsync(string kind, string schema, string name, CancellationToken ct = default)
    {
        // Any kind not listed, including "tables", maps to TABLE.
        var type = kind switch { "views" => "VIEW", "procedures" => "PROCEDURE", "functions" => "FUNCTION", "triggers" => "TRIGGER", _ => "TABLE" };
        var db = string.IsNullOrEmpty(schema) ? _database : schema;
        await _gate.WaitAsync(ct);
        try
        {
            // Both parts are quoted with Q because SHOW CREATE does not take parameters.
            await using var cmd = new MySqlCommand($"SHOW CREATE {type} {Q(db)}.{Q(name)}", _conn);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                // the definition is the first non-null column whose name suggests a body
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var n = r.GetName(i);
                    // A matching column holding null is skipped and the search continues with
                    // later columns.
                    if (n.StartsWith("Create", StringComparison.OrdinalIgnoreCase) || n.Contains("Statement", StringComparison.OrdinalIgnoreCase))
                        if (!r.IsDBNull(i)) return new IpcMessage { Kind = IpcMessage.KindDefinitionResult, Definition = r.GetString(i) };
                }
            }
            // Reached when the statement returns no row or no matching non-null column.
            return new IpcMessage { Kind = IpcMessage.KindDefinitionResult, Error = "Definição não encontrada." };
        }
        catch (Exception ex) { return new IpcMessage { Kind = IpcMessage.KindDefinitionResult, Error = ex.Message }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Self-joins column metadata on equal names within the session database; each shared name
    /// becomes a pair [name, name] in tableA's column order, and no shared columns gives an empty
    /// list.
    /// </summary>
    public async Task<IpcMessage> GetJoinKeysAsync(string tableA, string tableB, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            const string sql = @"SELECT a.column_name FROM information_schema.columns a JOIN information_schema.columns b ON a.column_name=b.column_name
WHERE a.table_schema=@db AND a.table_name=@a AND b.table_schema=@db AND b.table_name=@b ORDER BY a.ordinal_position";
            await using var cmd = new MySqlCommand(sql, _conn);
            cmd.Parameters.AddWithValue("@db", _database);
            cmd.Parameters.AddWithValue("@a", tableA);
            cmd.Parameters.AddWithValue("@b", tableB);
            var rows = new List<string?[]>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) { var c = r.GetString(0); rows.Add(new[] { c, c }); }
            return new IpcMessage { Kind = IpcMessage.KindJoinKeysResult, Rows = rows };
        }
        catch (Exception ex) { return new IpcMessage { Kind = IpcMessage.KindJoinKeysResult, Error = ex.Message }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns an empty string instead of throwing when the driver cannot report a type name.
    /// </summary>
    private static string SafeType(MySqlDataReader r, int i)
    {
        try { return r.GetDataTypeName(i); } catch { return ""; }
    }

    private static ColumnInfo ReaderColumn(MySqlDataReader reader, IReadOnlyList<DbColumn> schema, int i)
    {
        // An index outside the schema list yields null, so size, precision and scale fall to 0.
        var sc = (i >= 0 && i < schema.Count) ? schema[i] : null;
        return new ColumnInfo
        {
            Name = reader.GetName(i),
            TypeName = SafeType(reader, i),
            Size = ToInt(sc?.ColumnSize),
            Precision = ToInt(sc?.NumericPrecision),
            Scale = ToInt(sc?.NumericScale)
        };
    }

    /// <summary>
    /// Null and non-positive values become 0, e.g. -1 gives 0.
    /// </summary>
    private static int ToInt(int? value)
    {
        if (value is null || value <= 0) return 0;
        return value.Value;
    }

    /// <summary>
    /// Embedded backticks are doubled, e.g. a`b becomes `a``b`.
    /// </summary>
    private static string Q(string id) => "`" + id.Replace("`", "``") + "`";

    public async ValueTask DisposeAsync()
    {
        // Disposes only the connection; any exception from it is ignored.
        try { await _conn.DisposeAsync(); } catch { }
    }
}
