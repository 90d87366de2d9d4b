/*
 * Records and reads audit entries in the mnt_audit table of the meta database, adapting timestamps
 * and paging SQL to whether the provider is SQLite. WriteAsync inserts a batch inside one
 * transaction. QueryAsync builds one parameterised WHERE clause from optional filters and an
 * optional allow-list, then runs an optional count and a paged select over that same clause and
 * arguments. Timestamps go in through At and come back through ParseDate, and row keys are cut to
 * MaxRowKeyLength both when written and when filtered, so a long key still matches its stored
 * prefix.
 */
using System.Data.Common;
using System.Text;
using Dapper;
using Mantenedores.Core.Audit;

namespace Mantenedores.Metadata;

/// <summary>Write-ahead audit store backed by the meta database.</summary>
public sealed class SqlAuditStore(MetadataDatabase db) : IAuditStore
{
    /// <summary>
    /// Row keys longer than this are stored, and matched, by their first 400 characters only.
    /// </summary>
    private const int MaxRowKeyLength = 400;

    private bool Sqlite => db.Provider == MetadataProvider.Sqlite;

    /// <summary>
    /// On SQLite the value is fixed-width UTC text with seven fractional digits, so the text
    /// comparisons in the at filters and the purge order like instants; 14:30 at +02:00 becomes
    /// "...T12:30:00.0000000Z". Other providers receive the UTC DateTimeOffset itself.
    /// </summary>
    private object At(DateTimeOffset at) => Sqlite
        ? at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture)
        : at.ToUniversalTime();

    public async Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        // An empty batch returns before any connection is opened.
        if (entries.Count == 0) return;
        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Dapper runs the insert once per element of the sequence; because every insert shares tx,
        // either all entries are committed or, if one fails or is cancelled, none are.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO mnt_audit (at, username, connection_id, schema_name, table_name, operation, row_key, old_values, new_values) " +
            "VALUES (@At, @User, @Connection, @Schema, @Table, @Operation, @RowKey, @OldValues, @NewValues)",
            entries.Select(e => new
            {
                At = At(e.At),
                e.User,
                e.Connection,
                e.Schema,
                e.Table,
                Operation = e.Operation.ToString(),
                RowKey = Truncate(e.RowKey),
                e.OldValues,
                e.NewValues
            }),
            transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    public async Task<AuditPage> QueryAsync(AuditQuery q, CancellationToken ct)
    {
        // Starting from "1 = 1" lets every filter append the same " AND ..." form whether or not
        // earlier filters applied.
        var where = new StringBuilder(" WHERE 1 = 1");
        var args = new DynamicParameters();

        void Eq(string column, string name, object? value)
        {
            // A null value leaves that criterion out, so unset filters do not restrict results;
            // only literal column and parameter names are spliced into the SQL, values are bound.
            if (value is null) return;
            where.Append($" AND {column} = @{name}");
            args.Add(name, value);
        }
        Eq("connection_id", "conn", q.Connection);
        Eq("schema_name", "schema", q.Schema);
        Eq("table_name", "tbl", q.Table);
        // Truncated the same way as on write, so a key over 400 characters matches its stored
        // prefix.
        Eq("row_key", "rowKey", Truncate(q.RowKey));
        Eq("username", "usr", q.User);
        Eq("operation", "op", q.Operation?.ToString());
        if (q.From is { } from) { where.Append(" AND at >= @from"); args.Add("from", At(from)); }
        if (q.To is { } to) { where.Append(" AND at < @to"); args.Add("to", At(to)); }

        // When both allow-lists are null there is no restriction; otherwise a row passes if its
        // connection is allowed or it matches an allowed table triple, and if both lists are empty
        // the clause becomes "1 = 0" and nothing is returned.
        if (q.AllowedConnections is not null || q.AllowedTables is not null)
        {
            var clauses = new List<string>();
            var connections = q.AllowedConnections ?? [];
            if (connections.Count > 0)
            {
                // Each allowed connection gets its own parameter, @ac0, @ac1 and so on.
                clauses.Add("connection_id IN (" + string.Join(", ",
                    connections.Select((_, i) => $"@ac{i}")) + ")");
                for (var i = 0; i < connections.Count; i++) args.Add($"ac{i}", connections[i]);
            }
            var tables = q.AllowedTables ?? [];
            for (var i = 0; i < tables.Count; i++)
            {
                // Each allowed table must match on all three of connection, schema and table.
                clauses.Add($"(connection_id = @tc{i} AND schema_name = @ts{i} AND table_name = @tt{i})");
                args.Add($"tc{i}", tables[i].Connection);
                args.Add($"ts{i}", tables[i].Schema);
                args.Add($"tt{i}", tables[i].Table);
            }
            where.Append(clauses.Count == 0 ? " AND 1 = 0" : " AND (" + string.Join(" OR ", clauses) + ")");
        }

        // PageSize is clamped to 1..200 and Page raised to at least 1; PageSize 500 with Page 3
        // gives take 200 and skip 400.
        var size = Math.Clamp(q.PageSize, 1, 200);
        var page = Math.Max(q.Page, 1);
        args.Add("skip", (page - 1) * size);
        args.Add("take", size);
        // Both forms return newest id first; SQLite uses LIMIT/OFFSET, other providers the OFFSET
        // ... FETCH syntax.
        var paging = Sqlite
            ? " ORDER BY id DESC LIMIT @take OFFSET @skip"
            : " ORDER BY id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";

        await using var conn = await db.OpenAsync(ct);
        // When CountTotal is false the count query is skipped and total is reported as -1.
        var total = q.CountTotal
            ? await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM mnt_audit" + where, args, cancellationToken: ct))
            : -1L;

        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            "SELECT id AS Id, at AS At, username AS Username, connection_id AS ConnectionId, schema_name AS SchemaName, " +
            "table_name AS TableName, operation AS Operation, row_key AS RowKey, old_values AS OldValues, new_values AS NewValues FROM mnt_audit" +
            where + paging, args, cancellationToken: ct));

        // Operation text that does not parse as an AuditOperation is read as Update.
        var entries = rows.Select(r => new AuditEntry
        {
            Id = r.Id,
            At = ParseDate(r.At),
            User = r.Username,
            Connection = r.ConnectionId,
            Schema = r.SchemaName,
            Table = r.TableName,
            Operation = Enum.TryParse<AuditOperation>(r.Operation, out var op) ? op : AuditOperation.Update,
            RowKey = r.RowKey,
            OldValues = r.OldValues,
            NewValues = r.NewValues
        }).ToList();

        return new AuditPage(entries, total, page, size);
    }

    /// <summary>
    /// Returns each distinct connection, schema and table triple that has audit rows, in no
    /// specified order.
    /// </summary>
    public async Task<IReadOnlyList<AuditTable>> TablesAsync(CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var rows = await conn.QueryAsync<(string, string, string)>(new CommandDefinition(
            "SELECT DISTINCT connection_id, schema_name, table_name FROM mnt_audit", cancellationToken: ct));
        return rows.Select(r => new AuditTable(r.Item1, r.Item2, r.Item3)).ToList();
    }

    public async Task<int> PurgeAsync(DateTimeOffset before, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // Deletes rows strictly older than before, with the bound converted by At to match the
        // stored format; the timeout is 300 seconds and the deleted row count is returned.
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_audit WHERE at < @before", new { before = At(before) },
            commandTimeout: 300, cancellationToken: ct));
    }

    private static string? Truncate(string? key)
        => key is null || key.Length <= MaxRowKeyLength ? key : key[..MaxRowKeyLength];

    // Dates come back as DateTime, DateTimeOffset or text depending on the
    // provider and column type; normalise them all to DateTimeOffset.
    private static DateTimeOffset ParseDate(object? value) => value switch
    {
        DateTimeOffset dto => dto,
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string text => DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal),
        _ => throw new InvalidOperationException($"Fecha inesperada: {value}")
    };

    /// <summary>
    /// At is typed object because the provider may hand back DateTime, DateTimeOffset or text,
    /// which ParseDate resolves.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; set; }
        public object At { get; set; } = "";
        public string Username { get; set; } = null!;
        public string ConnectionId { get; set; } = "";
        public string SchemaName { get; set; } = "";
        public string TableName { get; set; } = "";
        public string Operation { get; set; } = "";
        public string? RowKey { get; set; }
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
    }
}
