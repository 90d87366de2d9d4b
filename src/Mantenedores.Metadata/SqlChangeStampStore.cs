/*
 * Keeps one version counter per scope in mnt_change_stamp: ListAsync reads every scope into a
 * dictionary, and BumpAsync increments one scope, creating it at version 1 on first use, then
 * returns the stored version.
 */
using Dapper;
using Mantenedores.Core.Services;

namespace Mantenedores.Metadata;

/// <summary>Collaboration stamps stored in the meta database, shared by all nodes.</summary>
public sealed class SqlChangeStampStore(MetadataDatabase db) : IChangeStampStore
{
    public async Task<IReadOnlyDictionary<string, long>> ListAsync(CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var rows = await conn.QueryAsync<(string Scope, long Version)>(new CommandDefinition(
            "SELECT scope, version FROM mnt_change_stamp", cancellationToken: ct));
        // Scope keys compare ordinally, so they are case-sensitive; ToDictionary throws if the
        // table returns the same scope twice.
        return rows.ToDictionary(r => r.Scope, r => r.Version, StringComparer.Ordinal);
    }

    public async Task<long> BumpAsync(string scope, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The update runs first; only when it matched no row does the insert in the same
        // transaction create the scope at version 1.
        if (await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE mnt_change_stamp SET version = version + 1, updated_at = @now WHERE scope = @scope",
                new { scope, now = DateTimeOffset.UtcNow }, tx)) == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_change_stamp (scope, version, updated_at) VALUES (@scope, 1, @now)",
                new { scope, now = DateTimeOffset.UtcNow }, tx));
        }
        await tx.CommitAsync(ct);
        // The version is read after the commit, outside the transaction.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT version FROM mnt_change_stamp WHERE scope = @scope", new { scope }, cancellationToken: ct));
    }
}
