/*
 * Stores access tokens in the mnt_access_token table through Dapper, one connection per call.
 * Owners are lowercased on every write and filter, so owner matching ignores case. Roles are kept
 * as a JSON array and timestamps as IsoDate text. A token is inserted once and afterwards only its
 * last-used time changes, through TouchAsync.
 */
using System.Text.Json;
using Mantenedores.Core.Security;
using Dapper;

namespace Mantenedores.Metadata;

public sealed class SqlAccessTokenStore(MetadataDatabase db) : IAccessTokenStore
{
    /// <summary>
    /// The aliases match the Row property names, which is how Dapper maps the snake_case columns.
    /// </summary>
    private const string Columns = "id AS Id, name AS Name, owner AS Owner, roles AS Roles, prefix AS Prefix, "
        + "token_hash AS Hash, created_at AS CreatedAt, expires_at AS ExpiresAt, last_used_at AS LastUsedAt";

    public async Task<IReadOnlyList<AccessToken>> ListAsync(string? owner, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // A null owner lists every token; otherwise the lowercased owner matches the value
        // SaveAsync stored.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            "SELECT " + Columns + " FROM mnt_access_token" + (owner is null ? "" : " WHERE owner = @owner") + " ORDER BY created_at",
            new { owner = owner?.ToLowerInvariant() }, cancellationToken: ct));
        return rows.Select(ToToken).ToList();
    }

    public async Task<AccessToken?> FindByHashAsync(string hash, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // QuerySingleOrDefault throws if more than one row shares the hash, and returns null when
        // none does.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT " + Columns + " FROM mnt_access_token WHERE token_hash = @hash",
            new { hash }, cancellationToken: ct));
        return row is null ? null : ToToken(row);
    }

    public async Task SaveAsync(AccessToken t, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // This is an insert only, so saving an existing id fails on whatever key the table
        // defines. A new token never has a last-used time.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO mnt_access_token (id, name, owner, roles, prefix, token_hash, created_at, expires_at, last_used_at) "
            + "VALUES (@Id, @Name, @Owner, @Roles, @Prefix, @Hash, @CreatedAt, @ExpiresAt, NULL)",
            new
            {
                t.Id,
                t.Name,
                Owner = t.Owner.ToLowerInvariant(),
                Roles = JsonSerializer.Serialize(t.Roles),
                t.Prefix,
                t.Hash,
                CreatedAt = IsoDate.Write(t.CreatedAt),
                ExpiresAt = IsoDate.Write(t.ExpiresAt),
            }, cancellationToken: ct));
    }

    public async Task<bool> DeleteAsync(string id, string? owner, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // The result is true when at least one row was deleted. A non-null owner also restricts
        // the delete to that owner's tokens.
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_access_token WHERE id = @id" + (owner is null ? "" : " AND owner = @owner"),
            new { id, owner = owner?.ToLowerInvariant() }, cancellationToken: ct)) > 0;
    }

    public async Task TouchAsync(string id, DateTimeOffset at, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // An unknown id updates no rows and raises no error.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_access_token SET last_used_at = @at WHERE id = @id",
            new { id, at = IsoDate.Write(at) }, cancellationToken: ct));
    }

    /// <summary>
    /// A null CreatedAt becomes default(DateTimeOffset), and a roles column holding the JSON null
    /// becomes an empty list.
    /// </summary>
    private static AccessToken ToToken(Row r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Owner = r.Owner,
        Prefix = r.Prefix,
        Hash = r.Hash,
        Roles = JsonSerializer.Deserialize<List<string>>(r.Roles) ?? [],
        CreatedAt = IsoDate.Read(r.CreatedAt) ?? default,
        ExpiresAt = IsoDate.Read(r.ExpiresAt),
        LastUsedAt = IsoDate.Read(r.LastUsedAt),
    };

    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Owner { get; set; } = "";
        public string Roles { get; set; } = "[]";
        public string Prefix { get; set; } = "";
        public string Hash { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? ExpiresAt { get; set; }
        public string? LastUsedAt { get; set; }
    }
}
