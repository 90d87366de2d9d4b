/*
 * Keeps override proposals in mnt_override_proposal, one Dapper connection per call. Each proposal
 * belongs to a lowercased connection id. Its TableOverride value is stored as OverrideJson text,
 * and timestamps use IsoDate. SaveAsync acts as an upsert: later saves may change only the mutable
 * review fields, while the identity and creation fields keep their first values.
 */
using Mantenedores.Core.Overrides;
using Dapper;

namespace Mantenedores.Metadata;

public sealed class SqlProposalStore(MetadataDatabase db) : IProposalStore
{
    private const string Columns = "id AS Id, connection_id AS Connection, schema_name AS SchemaName, "
        + "table_name AS TableName, settings AS Settings, reason AS Reason, created_by AS CreatedBy, "
        + "created_at AS CreatedAt, status AS Status, resolved_by AS ResolvedBy, resolved_at AS ResolvedAt";

    public async Task<IReadOnlyList<OverrideProposal>> ListAsync(string connection, string? status, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // The connection filter is always applied and lowercased. Status is compared exactly,
        // without case folding, and only when given.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            "SELECT " + Columns + " FROM mnt_override_proposal WHERE connection_id = @connection"
                + (status is null ? "" : " AND status = @status") + " ORDER BY created_at",
            new { connection = connection.ToLowerInvariant(), status }, cancellationToken: ct));
        return rows.Select(ToProposal).ToList();
    }

    public async Task<OverrideProposal?> GetAsync(string id, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT " + Columns + " FROM mnt_override_proposal WHERE id = @id",
            new { id }, cancellationToken: ct));
        return row is null ? null : ToProposal(row);
    }

    public async Task SaveAsync(OverrideProposal p, CancellationToken ct)
    {
        // One argument object serves both statements, and each statement binds only the names it
        // uses. The Schema and Table property names match the INSERT parameters, not the column
        // aliases.
        var args = new
        {
            p.Id,
            Connection = p.Connection.ToLowerInvariant(),
            Schema = p.Schema,
            Table = p.Table,
            Settings = OverrideJson.Serialize(p.Value),
            p.Reason,
            p.CreatedBy,
            CreatedAt = IsoDate.Write(p.CreatedAt),
            p.Status,
            p.ResolvedBy,
            ResolvedAt = IsoDate.Write(p.ResolvedAt),
        };

        await using var conn = await db.OpenAsync(ct);
        // The update and the conditional insert run in one transaction, so either both apply or
        // neither does.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The update leaves connection, schema, table, creator and creation time untouched.
        // Changing those in a later save has no effect on a proposal already stored.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_override_proposal SET settings = @Settings, reason = @Reason, status = @Status, "
            + "resolved_by = @ResolvedBy, resolved_at = @ResolvedAt WHERE id = @Id",
            args, transaction: tx, cancellationToken: ct));

        // Zero updated rows means the id is new, so the full row is inserted.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_override_proposal (id, connection_id, schema_name, table_name, settings, reason, created_by, created_at, status, resolved_by, resolved_at) "
                + "VALUES (@Id, @Connection, @Schema, @Table, @Settings, @Reason, @CreatedBy, @CreatedAt, @Status, @ResolvedBy, @ResolvedAt)",
                args, transaction: tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
    }

    public async Task DeleteAllAsync(string connection, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // This removes every proposal for the connection, whatever its status.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_override_proposal WHERE connection_id = @connection",
            new { connection = connection.ToLowerInvariant() }, cancellationToken: ct));
    }

    /// <summary>
    /// A settings column holding the JSON null yields an empty TableOverride, and a null CreatedAt
    /// becomes default(DateTimeOffset).
    /// </summary>
    private static OverrideProposal ToProposal(Row r) => new()
    {
        Id = r.Id,
        Connection = r.Connection,
        Schema = r.SchemaName,
        Table = r.TableName,
        Value = OverrideJson.Deserialize(r.Settings),
        Reason = r.Reason,
        CreatedBy = r.CreatedBy,
        CreatedAt = IsoDate.Read(r.CreatedAt) ?? default,
        Status = r.Status,
        ResolvedBy = r.ResolvedBy,
        ResolvedAt = IsoDate.Read(r.ResolvedAt),
    };

    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Connection { get; set; } = "";
        public string SchemaName { get; set; } = "";
        public string TableName { get; set; } = "";
        public string Settings { get; set; } = "{}";
        public string? Reason { get; set; }
        public string? CreatedBy { get; set; }
        public string CreatedAt { get; set; } = "";
        public string Status { get; set; } = "";
        public string? ResolvedBy { get; set; }
        public string? ResolvedAt { get; set; }
    }
}
