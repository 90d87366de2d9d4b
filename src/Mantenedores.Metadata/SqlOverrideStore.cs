/*
 * Stores per-table overrides in mnt_table_override, keyed by connection id, schema name and table
 * name. Each method first normalizes the connection id, so ids that differ only in case or
 * surrounding spaces share their rows. Schema and table names are used as given. The settings pass
 * through OverrideJson as JSON text, and a save updates the matching row or inserts one inside a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Mantenedores.Core.Overrides;

namespace Mantenedores.Metadata;

/// <summary>
/// <see cref="IOverrideStore"/> sobre el MetadataDatabase, con SQL portable y patrón
/// update-or-insert. El JSON del override viaja opaco.
/// </summary>
public sealed class SqlOverrideStore : IOverrideStore
{
    private MetadataDatabase _db;

    public SqlOverrideStore(MetadataDatabase db)
    {
        _db = db;
    }

    public async Task<IReadOnlyDictionary<(string Schema, string Table), TableOverride>> ListAsync(string connectionId, CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        IEnumerable<Row> rows = await conn.QueryAsync<Row>(new CommandDefinition(
            "SELECT schema_name AS SchemaName, table_name AS TableName, settings AS Settings FROM mnt_table_override WHERE connection_id = @id",
            new { id = Normalize(connectionId) }, cancellationToken: ct));
        // ToDictionary throws if two rows share the same schema and table pair for this
        // connection.
        return rows.ToDictionary(
            r => (r.SchemaName, r.TableName),
            r => OverrideJson.Deserialize(r.Settings));
    }

    public async Task SaveAsync(string connectionId, string schema, string table, TableOverride value, string? user, CancellationToken ct)
    {
        // now is taken at call time and written as a DateTimeOffset, not through IsoDate, and user
        // may be null.
        var args = new
        {
            id = Normalize(connectionId),
            schema,
            table,
            settings = OverrideJson.Serialize(value),
            now = DateTimeOffset.UtcNow,
            user
        };

        await using DbConnection conn = await _db.OpenAsync(ct);
        await using DbTransaction tx = await conn.BeginTransactionAsync(ct);
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_table_override SET settings = @settings, updated_at = @now, updated_by = @user WHERE connection_id = @id AND schema_name = @schema AND table_name = @table",
            args, transaction: tx, cancellationToken: ct));
        // No matching row for this connection, schema and table means the override is new, so it
        // is inserted in the same transaction.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_table_override (connection_id, schema_name, table_name, settings, updated_at, updated_by) VALUES (@id, @schema, @table, @settings, @now, @user)",
                args, transaction: tx, cancellationToken: ct));
        }
        await tx.CommitAsync(ct);
    }

    public async Task<bool> DeleteAsync(string connectionId, string schema, string table, CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_table_override WHERE connection_id = @id AND schema_name = @schema AND table_name = @table",
            new { id = Normalize(connectionId), schema, table }, cancellationToken: ct));
        return affected > 0;
    }

    public async Task DeleteAllAsync(string connectionId, CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        // Removes every override of the connection. Unlike DeleteAsync, it reports no count.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_table_override WHERE connection_id = @id",
            new { id = Normalize(connectionId) }, cancellationToken: ct));
    }

    /// <summary>
    /// For example, " Prod " becomes "prod". A null id throws here before any query runs.
    /// </summary>
    private static string Normalize(string id) => id.Trim().ToLowerInvariant();

    private sealed class Row
    {
        public string SchemaName { get; set; } = "";
        public string TableName { get; set; } = "";
        /// <summary>
        /// Defaults to an empty JSON object.
        /// </summary>
        public string Settings { get; set; } = "{}";
    }
}
