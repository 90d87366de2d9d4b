/*
 * Stores embedded apps in the mnt_embed_app table through Dapper, opening a new connection for
 * each call. Each app is written as its serialized JSON along with name and timestamp columns.
 * Reads use only the JSON. A save tries an UPDATE and inserts the row when nothing matched, both
 * inside one transaction.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Mantenedores.Core.Embed;

namespace Mantenedores.Metadata;

/// <summary>Store de apps embebidas sobre el MetadataDatabase</summary>
public sealed class SqlEmbedAppStore : IEmbedAppStore
{
    private MetadataDatabase _db;

    public SqlEmbedAppStore(MetadataDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// These options are used both to write the definition and to read it back, so the two
    /// directions stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<EmbedApp>> ListAsync(CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        // Only the definition is selected, so every field of the app, including CreatedAt, comes
        // from the JSON and not from the columns.
        IEnumerable<string> rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT definition FROM mnt_embed_app ORDER BY created_at, id", cancellationToken: ct));
        return rows.Select(r => JsonSerializer.Deserialize<EmbedApp>(r, Json)!).ToList();
    }

    public async Task SaveAsync(EmbedApp a, CancellationToken ct)
    {
        // One argument object serves both statements. CreatedAt is bound only by the INSERT, so an
        // existing row keeps its created_at column.
        var args = new
        {
            a.Id,
            a.Name,
            Definition = JsonSerializer.Serialize(a, Json),
            CreatedAt = IsoDate.Write(a.CreatedAt),
            UpdatedAt = IsoDate.Write(a.UpdatedAt)
        };

        await using DbConnection conn = await _db.OpenAsync(ct);
        await using DbTransaction tx = await conn.BeginTransactionAsync(ct);
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_embed_app SET name = @Name, definition = @Definition, updated_at = @UpdatedAt WHERE id = @Id",
            args, transaction: tx, cancellationToken: ct));
        // When no row had this id, the app is inserted in the same transaction before the commit.
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_embed_app (id, name, definition, created_at, updated_at) VALUES (@Id, @Name, @Definition, @CreatedAt, @UpdatedAt)",
                args, transaction: tx, cancellationToken: ct));
        }
        await tx.CommitAsync(ct);
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        await using DbConnection conn = await _db.OpenAsync(ct);
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_embed_app WHERE id = @id", new { id }, cancellationToken: ct));
        // The result is false when no row had this id.
        return affected > 0;
    }
}
