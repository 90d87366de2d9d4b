/*
 * Stores dashboards in the mnt_dashboard table through Dapper, opening a new connection for each
 * call. A dashboard is written as its full JSON definition plus name, owner and timestamp columns.
 * Reads rebuild each dashboard from the definition alone, apart from its creation time. A save
 * runs an UPDATE and falls back to an INSERT inside one transaction.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Mantenedores.Core.Dashboards;

namespace Mantenedores.Metadata;

/// <summary>Store de dashboards sobre el MetadataDatabase.</summary>
public sealed class SqlDashboardStore : IDashboardStore
{
    private MetadataDatabase _db;

    public SqlDashboardStore(MetadataDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// The aliases match the property names of Row so Dapper can map the columns. Only the
    /// definition and created_at are needed to rebuild a dashboard.
    /// </summary>
    private const string Columns =
        "id AS Id, definition AS Definition, created_at AS CreatedAt";

    public async Task<IReadOnlyList<Dashboard>> ListAsync(CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        IEnumerable<Row> rows = await conn.QueryAsync<Row>(new CommandDefinition(
            $"SELECT {Columns} FROM mnt_dashboard ORDER BY created_at, id", cancellationToken: ct));
        return rows.Select(ToDashboard).ToList();
    }

    public async Task<Dashboard?> GetAsync(string id, CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        Row? row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            $"SELECT {Columns} FROM mnt_dashboard WHERE id = @id", new { id }, cancellationToken: ct));
        // A missing id gives no row, so the method returns null.
        return row == null ? null : ToDashboard(row);
    }

    public async Task SaveAsync(Dashboard d, CancellationToken ct)
    {
        // The same argument object feeds both the UPDATE and the INSERT. CreatedAt appears only in
        // the INSERT, so a save never changes created_at on an existing row.
        var args = new
        {
            d.Id,
            d.Name,
            d.Owner,
            Definition = JsonSerializer.Serialize(d, DashboardJson.Options),
            CreatedAt = IsoDate.Write(d.CreatedAt),
            UpdatedAt = IsoDate.Write(d.UpdatedAt)
        };

        await using DbConnection conn = await _db.OpenAsync(ct);
        await using DbTransaction tx = await conn.BeginTransactionAsync(ct);
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_dashboard SET name = @Name, owner = @Owner, definition = @Definition, updated_at = @UpdatedAt WHERE id = @Id",
            args, transaction: tx, cancellationToken: ct));
        // Zero updated rows means the id is not stored yet. The row is then inserted within the
        // same transaction.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_dashboard (id, name, owner, definition, created_at, updated_at) VALUES (@Id, @Name, @Owner, @Definition, @CreatedAt, @UpdatedAt)",
                args, transaction: tx, cancellationToken: ct));
        }
        // An exception before this point leaves the transaction uncommitted when it is disposed.
        await tx.CommitAsync(ct);
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_dashboard WHERE id = @id", new { id }, cancellationToken: ct));
        // The result is true when at least one row was removed.
        return affected > 0;
    }

    /// <summary>
    /// The dashboard is rebuilt from the stored definition JSON, using the same options it was
    /// written with; its creation time is the created_at column, which an update keeps.
    /// </summary>
    private static Dashboard ToDashboard(Row r) =>
        JsonSerializer.Deserialize<Dashboard>(r.Definition, DashboardJson.Options)! with
        {
            // When IsoDate.Read returns null, CreatedAt takes the default value of its type.
            CreatedAt = IsoDate.Read(r.CreatedAt) ?? default,
        };

    /// <summary>
    /// Holds one query row. Each property starts as an empty string.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Definition { get; set; } = "";
        public string CreatedAt { get; set; } = "";
    }
}
