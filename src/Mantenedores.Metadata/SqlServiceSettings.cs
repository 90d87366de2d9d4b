/*
 * Reads and writes named service preferences as rows of mnt_setting, lowercasing each name so that
 * lookups ignore case. A null value deletes the row. Any other value updates the row, or inserts
 * it when it is missing, within one transaction.
 */
using Dapper;

using Mantenedores.Core.Licensing;

namespace Mantenedores.Metadata;

/// <summary>
/// Preferencias de los servicios guardadas en la tabla <c>mnt_setting</c> de la base de
/// metadatos.
/// </summary>
public sealed class SqlServiceSettings : IServiceSettings
{
    private readonly MetadataDatabase db;

    public SqlServiceSettings(MetadataDatabase db) => this.db = db;

    public async Task<string?> GetAsync(string name, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // Returns null both when no row exists and when the stored value is null.
        return await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT value FROM mnt_setting WHERE name = @name",
            new { name = name.ToLowerInvariant() }, cancellationToken: ct));
    }

    public async Task SetAsync(string name, string? value, CancellationToken ct)
    {
        var args = new { name = name.ToLowerInvariant(), value, at = IsoDate.Write(DateTimeOffset.UtcNow) };

        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // A null value removes the setting, so a later GetAsync returns null for it.
        if (value is null)
            await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM mnt_setting WHERE name = @name", args, tx, cancellationToken: ct));
        else
        {
            // UPDATE y, si no había fila, INSERT: el mismo camino en los tres proveedores.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE mnt_setting SET value = @value, updated_at = @at WHERE name = @name",
                args, tx, cancellationToken: ct));
            // No row updated means the name is new, so it is inserted with the same arguments.
            if (n == 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO mnt_setting (name, value, updated_at) VALUES (@name, @value, @at)",
                    args, tx, cancellationToken: ct));
            }
        }

        await tx.CommitAsync(ct);
    }
}
